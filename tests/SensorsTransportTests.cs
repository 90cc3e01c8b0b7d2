/*
 * Tests how SensorsTransport logs dumped buffers, through a minimal subclass whose open and close
 * only set flags. Each test collects NLog output in a memory target and keeps the lines of the
 * dump logger. The tests check that opening starts the dump worker and disposing stops it after
 * draining queued buffers. They check that only response buffers reach the file at the current
 * DumpPath and that changing the path closes the previous file. They also check that a newly built
 * transport replaces the shared handler, and that a failing buffer is reported while the worker
 * goes on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;
using TelmetryInfra;
using TransportsCommon;
using Xunit;

namespace SensorsTransportCommon.Tests
{
    /// <summary>
    /// Stands for a caller's transport: opening and closing only set the flags the base class reads.
    /// </summary>
    public class TestTransport : SensorsTransport
    {
        /// <summary>
        /// Counts CloseTransport calls, so a test can see whether Dispose closed the transport.
        /// </summary>
        public int CloseCount;

        /// <summary>
        /// With a telemetry client, the base class's tracked exceptions show up as log lines that
        /// the failure test can match.
        /// </summary>
        public TestTransport(HostTelemetryClient telemetryClient = null) : base(telemetryClient)
        {
        }

        /// <summary>
        /// Exposes the protected handler so tests can read IsLogging and call LogError.
        /// </summary>
        public DumpLogsHandler Handler => DumpLogsHandler;

        public override PlatformType GetPlatformType() => PlatformType.Sam;
        public override string GetPlatformVersion() => "test";
        /// <summary>
        /// Setting IsTransportOpen alone is expected to start the dump worker, as the first test
        /// asserts.
        /// </summary>
        public override void OpenTransport() => IsTransportOpen = true;

        public override void CloseTransport()
        {
            CloseCount++;
            DumpLogsHandler.IsFinishedSendingLogs = true;
            IsTransportOpen = false;
        }

        /// <summary>
        /// Tests never send; they feed buffers through Log instead.
        /// </summary>
        public override byte[] Send(byte commandId, string sensorName = NO_SPECIFIC_SENSOR, byte[] payload = null,
            bool isSynchronous = true, bool isCheckReturnCode = true) => throw new NotSupportedException();

        public void Log(byte[] buffer, DumpBufferType bufferType, int headerLength) =>
            LogDumpBuffer(buffer, bufferType, headerLength);
    }

    // One class, so xunit runs these one at a time around the shared static dump handler.
    public class SensorsTransportTests
    {
        private const string SEND = SensorsDumpLoggerConstants.LOG_OUTPUT_BUFFER_PREFIX + " ";
        private const string RESPONSE = SensorsDumpLoggerConstants.LOG_INPUT_BUFFER_PREFIX + " ";
        /// <summary>
        /// Matches the "${logger}|" start of the memory target's layout, which DumpLines strips.
        /// </summary>
        private static readonly string DumpLogPrefix = DumpLogger.DUMP_LOGGER_NAME + "|";

        /// <summary>
        /// An exception adds its type after a third bar, e.g. "...|Tracked
        /// exception|System.ArgumentException".
        /// </summary>
        private readonly MemoryTarget _memory =
            new MemoryTarget { Layout = "${logger}|${message}${onexception:|${exception:format=Type}}" };

        public SensorsTransportTests()
        {
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(_memory);
            // xunit builds a new instance for each test, so every test starts with an empty memory
            // target and a fresh configuration.
            LogManager.Configuration = config;
        }

        private string[] DumpLines() => _memory.Logs.Where(l => l.StartsWith(DumpLogPrefix))
            .Select(l => l.Substring(DumpLogPrefix.Length)).ToArray();

        /// <summary>
        /// The worker thread logs asynchronously, so this polls every 10 ms for up to five seconds.
        /// The exact-count assert also fails on extra lines.
        /// </summary>
        private void WaitForDumpLines(int count)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (DumpLines().Length < count && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(10);
            }
            Assert.Equal(count, DumpLines().Length);
        }

        // Throws while a DumpHandler still holds the file open.
        private static void AssertClosed(string path) =>
            new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

        [Fact]
        public void OpenStartsWorkerThatLogsSentAndResponseBuffers()
        {
            var transport = new TestTransport();
            Assert.False(transport.Handler.IsLogging);
            transport.OpenTransport();
            Assert.True(transport.Handler.IsLogging);

            // The third argument is how many leading bytes to log: three of four drops the FF, and
            // zero leaves only the prefix and space.
            transport.Log(new byte[] { 0x01, 0xA5, 0x5A, 0xFF }, DumpBufferType.SendBuffer, 3);
            transport.Log(new byte[] { 0x00, 0x10 }, DumpBufferType.ResponseBuffer, 2);
            transport.Log(new byte[] { 0x07 }, DumpBufferType.SendBuffer, 0);
            // DumpLines is read without waiting, so Dispose must finish the queue before
            // returning.
            transport.Dispose();

            Assert.Equal(new[] { SEND + "01 A5 5A", RESPONSE + "00 10", SEND }, DumpLines());
            Assert.False(transport.Handler.IsLogging);
        }

        [Fact]
        public void DumpFileTakesResponseBuffersOfTheCurrentPathOnly()
        {
            var first = Path.GetTempFileName();
            var second = Path.GetTempFileName();
            using (var transport = new TestTransport())
            {
                transport.OpenTransport();
                // The worker handles buffers in order, so a sent buffer's log line shows the
                // response before it is in the file.
                transport.DumpPath = first;
                transport.Log(new byte[] { 0x02 }, DumpBufferType.ResponseBuffer, 1);
                transport.Log(new byte[] { 0x01 }, DumpBufferType.SendBuffer, 1);
                WaitForDumpLines(2);

                // Switching the path is expected to close the first file right away.
                transport.DumpPath = second;
                AssertClosed(first);
                transport.Log(new byte[] { 0x03 }, DumpBufferType.ResponseBuffer, 1);
                transport.Log(new byte[] { 0x01 }, DumpBufferType.SendBuffer, 1);
                WaitForDumpLines(4);

                // An empty path closes the second file; later responses are still logged but go to
                // no file.
                transport.DumpPath = "";
                AssertClosed(second);
                transport.Log(new byte[] { 0x04 }, DumpBufferType.ResponseBuffer, 1);
            }

            // Send buffers never reach the file, and lines take the form "bufferType: hex".
            Assert.Equal(new[] { "ResponseBuffer: 02" }, File.ReadAllLines(first));
            Assert.Equal(new[] { "ResponseBuffer: 03" }, File.ReadAllLines(second));
            Assert.Equal(RESPONSE + "04", DumpLines().Last());
        }

        [Fact]
        public void DisposeClosesOnlyAnOpenTransportAndDrainsTheQueue()
        {
            var replaced = new TestTransport();
            replaced.OpenTransport();
            var replacedHandler = replaced.Handler;
            var replacedPath = Path.GetTempFileName();
            replaced.DumpPath = replacedPath;
            // A new transport replaces the shared handler, stopping the old worker and closing its file.
            var idle = new TestTransport();
            Assert.False(replacedHandler.IsLogging);
            AssertClosed(replacedPath);
            // The idle transport was never opened, so Dispose must not call CloseTransport.
            idle.Dispose();
            Assert.Equal(0, idle.CloseCount);

            var path = Path.GetTempFileName();
            var transport = new TestTransport();
            transport.OpenTransport();
            transport.DumpPath = path;
            // A hundred queued buffers must all reach both the log and the file before Dispose
            // returns.
            for (var i = 0; i < 100; i++)
            {
                transport.Log(new[] { (byte)i }, DumpBufferType.ResponseBuffer, 1);
            }
            transport.Dispose();

            Assert.Equal(1, transport.CloseCount);
            Assert.False(transport.IsTransportOpen);
            Assert.Equal(100, DumpLines().Length);
            AssertClosed(path);
            Assert.Equal(100, File.ReadAllLines(path).Length);
        }

        [Fact]
        public void FailedBufferIsReportedAndTheWorkerGoesOn()
        {
            using (var transport = new TestTransport(new HostTelemetryClient()))
            {
                transport.OpenTransport();
                // A header length of 2 on a one-byte buffer makes the hex conversion throw
                // ArgumentException inside the worker, which is logged and tracked.
                transport.Log(new byte[] { 0x01 }, DumpBufferType.SendBuffer, 2);
                // This buffer still being logged shows the worker survived the failure.
                transport.Log(new byte[] { 0x02 }, DumpBufferType.SendBuffer, 1);
                transport.Handler.LogError("sensor not answering");
            }

            var lines = DumpLines();
            Assert.Contains(lines, l => l.StartsWith("Exception thrown in LogDumpBuffers thread"));
            Assert.Contains(SEND + "02", lines);
            Assert.Contains("sensor not answering", lines);
            Assert.Contains(typeof(HostTelemetryClient).FullName + "|Tracked exception|System.ArgumentException",
                _memory.Logs);
        }
    }
}
