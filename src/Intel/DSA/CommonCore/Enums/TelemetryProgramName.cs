using System.ComponentModel;

namespace Intel.DSA.CommonCore.Enums
{
    /// <summary>
    /// The program name at the start of the user agent.
    /// </summary>
    public enum TelemetryProgramName
    {
        [Description("DSAForceUpgrade")]
        DSAForceUpgrade
    }
}
