using Intel.DSA.CommonCore.Enums;
using System;
using System.ComponentModel;
using System.Reflection;

namespace Intel.DSA.CommonCore.Helpers
{
    /// <summary>
    /// Reads the texts that enum members carry in their attributes.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// The member's Description text, or its name where it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            return GetAttribute<DescriptionAttribute>(value)?.Description ?? value.ToString();
        }

        /// <summary>
        /// The member's installation telemetry text, or null where it has none.
        /// </summary>
        public static string GetInstallationTelemetryDescription(this Enum value)
        {
            return GetAttribute<InstallationTelemetryDescriptionAttribute>(value)?.Description;
        }

        private static T GetAttribute<T>(Enum value) where T : Attribute
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<T>();
        }
    }
}
