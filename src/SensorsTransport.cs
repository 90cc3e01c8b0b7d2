using System;
using NLog;
using TelmetryInfra;
using TransportsCommon;

namespace SensorsTransportCommon
{
    public enum PlatformType
    {
        Sam,
        WindowsHid
    }

    public class SensorsTransportErrorException : Exception
    {
        public SensorsTransportErrorException(string message) : base(message)
        {
        }
    }

    public class SensorsTransportFwReturnErrorCodeException : SensorsTransportErrorException
    {
        public SensorsTransportFwReturnErrorCodeException(string message,int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
    

    public abstract class SensorsTransport : IDisposable
    {
        /// <summary>
        /// Passed as sensorName when a command is not aimed at one sensor.
        /// </summary>
        public const string NO_SPECIFIC_SENSOR = "";
        protected static readonly Logger _log = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// The time limit to any operation in ms
        /// </summary>
        public static uint Timeout;
        
        protected bool _isCustomerMode;
        
        /// <summary>
        /// The internal telemetry client that defines to which AI the telemetery data would be sent
        /// </summary>
        protected readonly HostTelemetryClient TelemetryClient;

        /// <summary>
        /// Static, so every transport shares one handler and the last constructed transport
        /// replaces it for all.
        /// </summary>
        protected static DumpLogsHandler DumpLogsHandler;
        
        private static readonly object _lockIsTransportOpen = new object();
        private bool _isTransportOpen;


        public abstract PlatformType GetPlatformType();
        public abstract string GetPlatformVersion();
        public abstract void OpenTransport();
        public abstract void CloseTransport();

        public abstract byte[] Send(byte commandId, string sensorName = NO_SPECIFIC_SENSOR, byte[] payload = null,
            bool isSynchronous = true,
            bool isCheckReturnCode = true);

        /// <summary>
        /// Reads and writes the shared static handler, so changing the path on one transport
        /// changes it for all.
        /// </summary>
        public virtual string DumpPath
        {
            get => DumpLogsHandler.DumpPath;
            set => DumpLogsHandler.DumpPath = value;
        }

        public bool IsTransportOpen
        {
            get
            {
                // The lock is static, so all transport instances serialize on it even though the
                // flag is per instance.
                lock (_lockIsTransportOpen)
                {
                    return _isTransportOpen;
                }
            }
            protected set
            {
                lock (_lockIsTransportOpen)
                {
                    _isTransportOpen = value;
                    // Starts the shared logging worker on the first open; later opens see
                    // IsLogging true and reuse it.
                    if (_isTransportOpen && !DumpLogsHandler.IsLogging)
                    {
                        DumpLogsHandler.StartLogging();
                    }
                }
            }
        }

        protected SensorsTransport(HostTelemetryClient telemetryClient = null)
        {
            IsTransportOpen = false;
            TelemetryClient = telemetryClient;
            // The previous handler's worker drains its queue and stops, and its dump file is closed,
            // before the new handler replaces it.
            if (DumpLogsHandler != null)
            {
                DumpLogsHandler.IsFinishedSendingLogs = true;
                DumpLogsHandler.Dispose();
            }

            // Assigned after IsTransportOpen is set to false, which is safe only because false
            // never touches DumpLogsHandler.
            DumpLogsHandler = new DumpLogsHandler(telemetryClient);
        }
        
        /// <summary>
        /// Adds buffer to internal buffers collection, which would be dumped to file.
        /// This method is callable from multiple threads at the same time, and is thread safe.
        /// </summary>
        /// <param name="buffer">The buffer itself.</param>
        /// <param name="bufferType">The buffer's type (input/output).</param>
        /// <param name="headerLength">The buffer's actual length.</param>
        protected void LogDumpBuffer(byte[] buffer, DumpBufferType bufferType, int headerLength)
        {
            DumpLogsHandler.LogDumpBuffer(buffer, bufferType, headerLength);
        }
        
        /// <summary>
        /// Is current transport configured to Customer mode
        /// </summary>
        public virtual bool IsCustomerMode
        {
            get => _isCustomerMode;
            set => _isCustomerMode = value;
        }

        public void Dispose()
        {
            // Closes only an open transport; the dump handler is disposed either way.
            if (IsTransportOpen)
            {
                CloseTransport();
            }

            // Disposes the shared static handler, which stops logging for every other transport
            // too.
            DumpLogsHandler?.Dispose();
        }
    }
}
