using System.ComponentModel;

namespace Intel.DSA.CommonCore.Enums
{
    /// <summary>
    /// The telemetry args read from the command line; the description is the name looked up there.
    /// </summary>
    public enum TelemetryCommandLineArg
    {
        [Description("dsaSourceEnvironment")]
        DsaSourceEnvironment,
        [Description("dsaInvokedProgramName")]
        DsaInvokedProgramName,
        [Description("dsaRequestInitiator")]
        DsaRequestInitiator
    }
}
