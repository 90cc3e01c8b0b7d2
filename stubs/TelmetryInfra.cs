// Stand-in for the maker's TelmetryInfra library, whose telemetry service can't be reached here:
// tracked exceptions go to an NLog logger of its own instead.
using System;
using NLog;

namespace TelmetryInfra
{
    public class HostTelemetryClient
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public void TrackException(Exception exception) => _log.Error(exception, "Tracked exception");
    }
}
