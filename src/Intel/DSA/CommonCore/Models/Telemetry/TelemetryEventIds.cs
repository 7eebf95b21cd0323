namespace Intel.DSA.CommonCore.Models.Telemetry
{
    /// <summary>
    /// The event IDs that telemetry records are written under.
    /// </summary>
    public enum TelemetryEventIds
    {
        Exception = 1
    }
}
