namespace Intel.DSA.CommonCore.Enums
{
    /// <summary>
    /// The program that was invoked, as sent in the user agent.
    /// </summary>
    public enum TelemetryInvokedProgramName
    {
        [InstallationTelemetryDescription("force-upgrade")]
        ForceUpgrade
    }
}
