/*
 * Runs a loopback sensor transport from the command line. Main sends NLog output at Debug and
 * above to the console, sets the transport's dump file to the first argument, and opens the
 * transport. Each further argument is parsed as a hex command id and sent with a fixed two-byte
 * payload. Send logs the command as a sent buffer, then logs a response made of a zero return code
 * followed by the echoed command. It returns that response without the code, so every reply equals
 * the command it answers.
 */
using System;
using System.Linq;
using NLog;
using SensorsTransportCommon;
using TransportsCommon;

namespace Example
{
    /// <summary>
    /// A loopback transport, as a caller would build one: the sensor echoes every command.
    /// </summary>
    public class LoopbackTransport : SensorsTransport
    {
        public override PlatformType GetPlatformType() => PlatformType.WindowsHid;
        public override string GetPlatformVersion() => "loopback 1.0";

        public override void OpenTransport()
        {
            // Opening clears the finished-sending flag before marking the transport open, and
            // closing sets the flag again before marking it closed.
            DumpLogsHandler.IsFinishedSendingLogs = false;
            IsTransportOpen = true;
        }

        public override void CloseTransport()
        {
            DumpLogsHandler.IsFinishedSendingLogs = true;
            IsTransportOpen = false;
        }

        public override byte[] Send(byte commandId, string sensorName = NO_SPECIFIC_SENSOR, byte[] payload = null,
            bool isSynchronous = true, bool isCheckReturnCode = true)
        {
            // The command is the id followed by the payload: id 0x0A with payload {0x10, 0x20}
            // gives {0x0A, 0x10, 0x20}, and a null payload leaves just the id.
            var command = new[] { commandId }.Concat(payload ?? new byte[0]).ToArray();
            LogDumpBuffer(command, DumpBufferType.SendBuffer, command.Length);
            // The sensor's answer: return code 0, then the command echoed.
            var response = new byte[] { 0 }.Concat(command).ToArray();
            LogDumpBuffer(response, DumpBufferType.ResponseBuffer, response.Length);
            // Skipping the return code makes the reply byte-for-byte the command.
            return response.Skip(1).ToArray();
        }
    }

    public static class Program
    {
        /// <summary>
        /// Usage: Example DUMP_FILE [HEX_COMMAND_ID ...]
        /// </summary>
        public static void Main(string[] args)
        {
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(LogLevel.Debug).WriteToConsole());
            using (var transport = new LoopbackTransport())
            {
                // With no arguments at all, args[0] throws IndexOutOfRangeException before
                // anything is opened.
                transport.DumpPath = args[0];
                transport.OpenTransport();
                foreach (var command in args.Skip(1))
                {
                    // Base 16 parsing accepts "0a" or "A5"; a value above FF throws
                    // OverflowException and non-hex text throws FormatException.
                    var reply = transport.Send(Convert.ToByte(command, 16), payload: new byte[] { 0x10, 0x20 });
                    // Passing Length - 1 as the last index prints every byte of the reply.
                    Console.WriteLine($"Reply to {command}: {DumpLogger.DumpBufferToString(reply, reply.Length - 1)}");
                }
            }
        }
    }
}
