// Stand-in for the maker's TransportsCommon library, which can't be had here: only the members
// that SensorsTransportCommon calls.
using System;
using System.IO;
using NLog;

namespace TransportsCommon
{
    public enum DumpBufferType
    {
        SendBuffer,
        ResponseBuffer
    }

    /// <summary>
    /// The dump log and the text form of dumped buffers.
    /// </summary>
    public static class DumpLogger
    {
        /// <summary>
        /// Name of the dump log's NLog logger, for routing it in an NLog configuration.
        /// </summary>
        public const string DUMP_LOGGER_NAME = "DumpLog";

        public static Logger GetLogger() => LogManager.GetLogger(DUMP_LOGGER_NAME);

        /// <summary>
        /// Bytes buffer[0..lastIndex] as upper-case hex separated by spaces, e.g. "01 A5 5A".
        /// </summary>
        public static string DumpBufferToString(byte[] buffer, int lastIndex) =>
            BitConverter.ToString(buffer, 0, lastIndex + 1).Replace('-', ' ');
    }

    /// <summary>
    /// Appends dumped buffers to a file, one line each.
    /// </summary>
    public class DumpHandler
    {
        private readonly StreamWriter _writer;

        public DumpHandler(string dumpPath)
        {
            _writer = new StreamWriter(dumpPath, true) { AutoFlush = true };
        }

        public void DumpBuffer(string buffer, DumpBufferType bufferType) =>
            _writer.WriteLine($"{bufferType}: {buffer}");

        public void Close() => _writer.Dispose();
    }
}
