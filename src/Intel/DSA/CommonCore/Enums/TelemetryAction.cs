namespace Intel.DSA.CommonCore.Enums
{
    /// <summary>
    /// The outcome segment of an installation telemetry request.
    /// </summary>
    public enum TelemetryAction
    {
        [InstallationTelemetryDescription("success")]
        Success,
        [InstallationTelemetryDescription("error")]
        Error,
        [InstallationTelemetryDescription("system-error")]
        SystemError
    }
}
