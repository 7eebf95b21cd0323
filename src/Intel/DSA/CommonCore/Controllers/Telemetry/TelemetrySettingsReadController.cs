/*
 * Reads telemetry settings under CommonConstants.IDSA_SETTINGS_KEY in the local machine registry.
 * A string DataEnvironment value, by its presence alone, turns on the reading of
 * SourceEnvironment, an integer stored as a string. Every missing, unparsable or undefined value
 * and every exception ends in Production.
 */
using Intel.DSA.CommonCore.Enums;
using Intel.DSA.CommonCore.Helpers;
using Intel.DSA.CommonCore.Interfaces;
using Microsoft.Win32;
using System;

namespace Intel.DSA.CommonCore.Controllers.Telemetry
{
    public partial class TelemetrySettingsReadController : ISettingsRead
    {
        private readonly IRegistry _registryController;
        private readonly ILogging _logging;

        public const string SOURCE_ENVIRONMENT_SETTING_NAME = "SourceEnvironment";
        public const string DATA_ENVIRONMENT_SETTING_NAME = "DataEnvironment";

        public TelemetrySettingsReadController(ILogging logging, IRegistry registryController)
        {
            _logging = logging ?? throw new ArgumentNullException(nameof(logging));
            _registryController = registryController;
        }

        /// <summary>
        /// Only the existence of a string-kind value counts, not its content; an exception is
        /// logged and read as false.
        /// </summary>
        public bool GetDataEnvironmentFlag()
        {
            try
            {
                return _registryController.DoesValueExist(RegistryHive.LocalMachine, CommonConstants.IDSA_SETTINGS_KEY, DATA_ENVIRONMENT_SETTING_NAME, RegistryValueKind.String, out _);
            }
            catch (Exception e)
            {
                _logging.TraceError("Unable to get DataEnvironment setting", e, GetType(), nameof(GetDataEnvironmentFlag));
            }

            return false;
        }

        /// <summary>
        /// With the flag present, a stored 2 returns that member if 2 is defined. A stored abc
        /// throws and is caught, and 99 with no matching member is logged; both give Production, as
        /// does an absent value.
        /// </summary>
        public SourceEnvironment GetSourceEnvironment()
        {
            if (!GetDataEnvironmentFlag())
            {
                return SourceEnvironment.Production;
            }

            try
            {
                var sourceEnvRaw = _registryController.GetStringValue(RegistryHive.LocalMachine, CommonConstants.IDSA_SETTINGS_KEY, SOURCE_ENVIRONMENT_SETTING_NAME);
                if (sourceEnvRaw == null)
                {
                    // These throws only lead to the shared catch below, which logs and returns
                    // Production.
                    throw new ArgumentOutOfRangeException("No value for SourceEnvironment in registry");
                }

                if (!int.TryParse(sourceEnvRaw, out int sourceEnvValue))
                {
                    throw new ArgumentOutOfRangeException("Failed to parse an int from SourceEnvironment");
                }
                if (!Enum.IsDefined(typeof(SourceEnvironment), sourceEnvValue))
                {
                    _logging.TraceError($"{sourceEnvValue} is not a valid {SOURCE_ENVIRONMENT_SETTING_NAME} setting", GetType(), nameof(GetSourceEnvironment));
                    return SourceEnvironment.Production;
                }
                return (SourceEnvironment)sourceEnvValue;
            }
            catch (Exception e)
            {
                _logging.TraceError("Unable to get SourceEnvironment setting", e, GetType(), nameof(GetSourceEnvironment));
            }
            return SourceEnvironment.Production;
        }
    }
}
