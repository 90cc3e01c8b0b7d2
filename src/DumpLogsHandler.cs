using System;
using System.Collections.Concurrent;
using System.Threading;
using NLog;
using TelmetryInfra;
using TransportsCommon;

namespace SensorsTransportCommon
{
    /// <summary>
    /// Handles logging of dumped buffers.
    /// </summary>
    public class DumpLogsHandler :IDisposable
    {
        /// <summary>
        /// Indicates whether logging buffers to file is finished or not.
        /// </summary>
        public bool IsFinishedSendingLogs { get; set; }

        /// <summary>
        /// Indicates whether the logs are currently buffered and written to file.
        /// </summary>
        public bool IsLogging { get; private set; }

        /// <summary>
        /// Path to dumped logs file.
        /// </summary>
        private string _dumpPath;

        /// <summary>
        /// Path to dumped logs file.
        /// </summary>
        public virtual string DumpPath
        {
            get => _dumpPath;
            set
            {
                // Closes any previous dump file before switching, so at most one DumpHandler is
                // open per handler.
                if (!string.IsNullOrEmpty(_dumpPath))
                {
                    // Waits for a buffer that the worker is writing, so none goes to a closed file.
                    lock (_dumpHandlerLock)
                    {
                        _dumpHandler?.Close();
                        _dumpHandler = null;
                    }
                    _dumpPath = string.Empty;
                }

                // An empty string only closes the current file; a null value is not empty and
                // still creates a new DumpHandler.
                if (value != string.Empty)
                {
                    _dumpPath = value;
                    _dumpHandler = new DumpHandler(_dumpPath);
                }
            }
        }

        /// <summary>
        /// Handler used for dumping to file.
        /// </summary>
        private DumpHandler _dumpHandler;
        private readonly object _dumpHandlerLock = new object();

        /// <summary>
        /// Blocking collection used to dump buffers.
        /// </summary>
        private readonly BlockingCollection<(byte[] buffer, DumpBufferType bufferType, int headerLength)> mBuffersToLogQueue =
            new BlockingCollection<(byte[], DumpBufferType, int)>();
        private readonly CancellationTokenSource mLogBuffersThreadCancellationToken = new CancellationTokenSource();

        /// <summary>
        /// The internal telemetry client that defines to which AI the telemetery data would be sent.
        /// </summary>
        private readonly HostTelemetryClient TelemetryClient;

        /// <summary>
        /// Thread used for dumping to file.
        /// </summary>
        private Thread _logBuffersThread;
        private const int LOG_BUFFERS_THREAD_TIMEOUT_MS = 10000;
        private const int TIMEOUT_WAIT_FOR_LOG_TO_DUMP = 500;
        private static readonly Logger _dumpLog = DumpLogger.GetLogger();

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="telemetryClient"></param>
        public DumpLogsHandler(HostTelemetryClient telemetryClient = null)
        {
            TelemetryClient = telemetryClient;
            _dumpPath = string.Empty;
            _dumpHandler = null;
        }

        /// <summary>
        /// Starts logging buffers to file.
        /// </summary>
        public void StartLogging()
        {
            // Each call starts a new thread without checking IsLogging; callers rely on that flag
            // to avoid a second worker.
            _logBuffersThread = new Thread(LogDumpBuffersThread);
            _logBuffersThread.Start();
            IsLogging = true;
        }

        /// <summary>
        /// Adds buffer to internal buffers collection, which would be dumped to file.
        /// This method is callable from multiple threads at the same time, and is thread safe.
        /// </summary>
        /// <param name="buffer">The buffer itself.</param>
        /// <param name="bufferType">The buffer's type (input/output).</param>
        /// <param name="headerLength">The buffer's actual length.</param>
        public void LogDumpBuffer(byte[] buffer, DumpBufferType bufferType, int headerLength)
        {
            // Never blocks, since the collection has no bound; buffers queued after the worker
            // exits stay in the queue.
            mBuffersToLogQueue.Add((buffer, bufferType, headerLength));
        }

        public void LogError(string errorMessage)
        {
            _dumpLog?.Error(errorMessage);
        }

        /// <summary>
        /// Thread that handles the dumping of buffers that insert to internal buffers collection.
        /// </summary>
        private void LogDumpBuffersThread()
        {
            try
            {
                var isTakenInTime = false;
                var bufferToLog = (buffer: (byte[])null, bufferType: default(DumpBufferType), headerLength: 0);
                // The loop runs until IsFinishedSendingLogs is set, then keeps draining only while
                // the last take succeeded and no cancellation was requested, so one empty 500 ms
                // wait after the flag ends it.
                while (!IsFinishedSendingLogs || (isTakenInTime && !mLogBuffersThreadCancellationToken.IsCancellationRequested))
                {
                    try
                    {
                        // Clears the previous item so a failed or timed-out take never reprocesses
                        // the last buffer.
                        bufferToLog.buffer = null;
                        bufferToLog.bufferType = default;
                        bufferToLog.headerLength = 0;

                        try
                        {
                            // Waits at most TIMEOUT_WAIT_FOR_LOG_TO_DUMP ms so the exit condition
                            // is rechecked even when nothing is queued; cancelling the token from
                            // Dispose ends the wait at once.
                            isTakenInTime = mBuffersToLogQueue.TryTake(
                                out bufferToLog,
                                TIMEOUT_WAIT_FOR_LOG_TO_DUMP,
                                mLogBuffersThreadCancellationToken.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }

                        if (isTakenInTime)
                        {
                            // Passes headerLength minus one; a headerLength of 0 therefore reaches
                            // DumpBufferToString as -1.
                            var buff = DumpLogger.DumpBufferToString(bufferToLog.buffer,
                                bufferToLog.headerLength - 1);
                            var bufferTypeStr = bufferToLog.bufferType == DumpBufferType.ResponseBuffer
                                ? SensorsDumpLoggerConstants.LOG_INPUT_BUFFER_PREFIX
                                : SensorsDumpLoggerConstants.LOG_OUTPUT_BUFFER_PREFIX;
                            _dumpLog?.Debug($"{bufferTypeStr} {buff}");
                            // Only response buffers go to the dump file; sent buffers reach the
                            // debug log alone.
                            if (bufferToLog.bufferType == DumpBufferType.ResponseBuffer)
                            {
                                lock (_dumpHandlerLock)
                                {
                                    _dumpHandler?.DumpBuffer(buff, bufferToLog.bufferType);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _dumpLog?.Error($"Exception thrown in LogDumpBuffers thread: {e}");
                        TelemetryClient?.TrackException(e);
                    }
                }
            }
            catch (Exception e)
            {
                _dumpLog?.Error($"LogDumpBuffers thread failed to start: {e}");
                TelemetryClient?.TrackException(e);
            }
            
            if (mLogBuffersThreadCancellationToken.IsCancellationRequested)
            {
                _dumpLog?.Warn("LogNcpBuffersThread was canceled");
            }
            
            // Cleared on every exit path so the owner can start a new thread through
            // IsTransportOpen.
            IsLogging = false;
        }
        /// <summary>
        /// Dispose of the resources used for logging.
        /// </summary>
        public void Dispose()
        {
            // stop logging thread
            var isLoggedBeforeTimeout = _logBuffersThread?.Join(LOG_BUFFERS_THREAD_TIMEOUT_MS);
            // Join returns null when StartLogging was never called, which is treated as nothing to
            // stop.
            if (isLoggedBeforeTimeout != null && isLoggedBeforeTimeout.Value == false)
            {
                _dumpLog?.Warn($"Some logs might be missing because thread buffer's timeout {LOG_BUFFERS_THREAD_TIMEOUT_MS}ms to join elapsed. ");
                // Cancels only after the 10 s join timeout, abandoning whatever is still queued.
                mLogBuffersThreadCancellationToken.Cancel();
            }

            // close NCP dump file
            _dumpHandler?.Close();
        }
    }
}
