using Intel.DSA.CommonCore.Enums;
using System.Collections.Generic;

namespace Intel.DSA.CommonCore.Models.Telemetry
{
    /// <summary>
    /// What the command line says about the run, and the processes it must not kill.
    /// </summary>
    public class InstallationTelemetryDetails
    {
        public SourceEnvironment? SourceEnvironment { get; set; }

        public TelemetryInvokedProgramName? InvokedProgramName { get; set; }

        public TelemetryRequestInitiator? RequestInitiator { get; set; }

        /// <summary>
        /// Passed on to the installer after its own switches.
        /// </summary>
        public string CommandLineArgs { get; set; }

        public List<int> CallingProcessIdFilters { get; set; } = new List<int>();
    }
}
