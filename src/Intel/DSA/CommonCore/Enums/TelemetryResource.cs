namespace Intel.DSA.CommonCore.Enums
{
    /// <summary>
    /// The resource segment of an installation telemetry request.
    /// </summary>
    public enum TelemetryResource
    {
        [InstallationTelemetryDescription("force-upgrade")]
        ForceUpgrade
    }
}
