namespace SensorsTransportCommon
{
    /// <summary>
    /// These prefixes match the text written by the DumpLogsHandler worker, so keep both in step.
    /// </summary>
    public static class SensorsDumpLoggerConstants
    {
        public const string LOG_OUTPUT_BUFFER_PREFIX = "Send Buffer:         ";
        public const string LOG_INPUT_BUFFER_PREFIX =  "Response buffer:     ";
    }
}
