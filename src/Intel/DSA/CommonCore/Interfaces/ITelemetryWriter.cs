using Intel.DSA.CommonCore.Models.Telemetry;

namespace Intel.DSA.CommonCore.Interfaces
{
    /// <summary>
    /// Writes one telemetry event under the given ID.
    /// </summary>
    public interface ITelemetryWriter
    {
        void WriteEvent(string eventData, TelemetryEventIds telemetryEventId);
    }
}
