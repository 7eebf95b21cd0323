/*
 * Carries what telemetry initialization settles on: the installation id, the chosen source
 * environment, and the run's telemetry details.
 */
using Intel.DSA.CommonCore.Enums;

namespace Intel.DSA.CommonCore.Models.Telemetry
{
    /// <summary>
    /// What InstallationTelemetryController.InitializeTelemetry settled on.
    /// </summary>
    public class InitializedInstallationTelemetryResult
    {
        public string InstallationId { get; set; }

        public SourceEnvironment SourceEnvironment { get; set; }

        public InstallationTelemetryDetails InstallationTelemetryDetails { get; set; }
    }
}
