using System;

namespace Intel.DSA.CommonCore.Enums
{
    /// <summary>
    /// The text an enum member stands for in installation telemetry, such as a URL segment.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class InstallationTelemetryDescriptionAttribute : Attribute
    {
        public InstallationTelemetryDescriptionAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
