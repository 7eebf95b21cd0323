/*
 * Writes telemetry event text as an Information entry to the Windows event log under the fixed
 * DSAService source, with the TelemetryEventIds value as event ID; null text is skipped and every
 * failure is swallowed.
 */
using Intel.DSA.CommonCore.Interfaces;
using Intel.DSA.CommonCore.Models.Telemetry;
using System.Diagnostics;

namespace Intel.DSA.CommonCore.Controllers.Telemetry
{
    public class DcaTelemetry : ITelemetryWriter
    {
        public void WriteEvent(string eventData, TelemetryEventIds telemetryEventId)
        {
            if (eventData == null)
            {
                return;
            }

            try
            {
                using (var eventLog = new EventLog())
                {
                    eventLog.Source = "DSAService";
                    eventLog.WriteEntry(eventData, EventLogEntryType.Information, (int)telemetryEventId);
                }
            }
            catch
            {
                // block ignore, no logging available
            }
        }
    }
}
