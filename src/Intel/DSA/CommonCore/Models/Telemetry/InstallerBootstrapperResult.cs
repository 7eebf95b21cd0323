using Intel.DSA.CommonCore.Enums;
using System;

namespace Intel.DSA.CommonCore.Models.Telemetry
{
    /// <summary>
    /// The outcome of a bootstrapper run: its exit code and what telemetry reports of it.
    /// </summary>
    public class InstallerBootstrapperResult
    {
        public int ExitCode { get; set; }

        public string ResultDetail { get; set; }

        public Exception Exception { get; set; }

        public string ExceptionMessage { get; set; }

        public TelemetryAction TelemetryAction { get; set; }
    }
}
