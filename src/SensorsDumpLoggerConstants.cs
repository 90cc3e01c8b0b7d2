namespace SensorsTransportCommon
{
    /// <summary>
    /// Prefixes of the buffer lines that the DumpLogsHandler worker writes to the dump log.
    /// </summary>
    public static class SensorsDumpLoggerConstants
    {
        public const string LOG_OUTPUT_BUFFER_PREFIX = "Send Buffer:         ";
        public const string LOG_INPUT_BUFFER_PREFIX =  "Response buffer:     ";
    }
}
