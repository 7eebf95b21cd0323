using Intel.DSA.CommonCore.Interfaces;
using Intel.DSA.CommonCore.Models.Telemetry;
using System;

namespace Intel.DSA.CommonCore.Controllers.Telemetry
{
    /// <summary>
    /// Records exceptions as telemetry events through the given writer.
    /// </summary>
    public class TelemetryController
    {
        private readonly ITelemetryWriter _telemetryWriter;
        private readonly string _programVersion;

        public TelemetryController(ITelemetryWriter telemetryWriter, string programVersion)
        {
            _telemetryWriter = telemetryWriter;
            _programVersion = programVersion;
        }

        /// <summary>
        /// Writes one event naming the program version, the reporting type and the exception's
        /// type and message.
        /// </summary>
        public void RecordException(Exception exception, Type type)
        {
            var eventData = $"Version: {_programVersion}; Type: {type.FullName}; Exception: {exception.GetType()}: {exception.Message}";
            _telemetryWriter.WriteEvent(eventData, TelemetryEventIds.Exception);
        }
    }
}
