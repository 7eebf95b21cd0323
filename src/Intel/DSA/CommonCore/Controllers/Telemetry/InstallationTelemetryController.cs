/*
 * Handles installation telemetry: it reads optional settings from command-line switches, keeps a
 * GUID installation ID in the local machine registry, builds the user agent handed to
 * TelemetryNetworkController, and sends events as GET requests whose path carries the event data.
 * InitializeTelemetry runs the setup in order: get or create the ID, parse the arguments, fill in
 * a missing environment and initiator, then build and set the user agent. RecordEvent then formats
 * each event into a URI on the base for the chosen environment. Methods such as RecordEvent and
 * SetInstallationId log failures through ILogging and return a fallback, while GetInstallationId
 * throws.
 */
using Intel.DSA.CommonCore.Controllers.Computer;
using Intel.DSA.CommonCore.Controllers.Network;
using Intel.DSA.CommonCore.Enums;
using Intel.DSA.CommonCore.Helpers;
using Intel.DSA.CommonCore.Interfaces;
using Intel.DSA.CommonCore.Models.Network;
using Intel.DSA.CommonCore.Models.Telemetry;
using Intel.DSA.CrossCommonCore.Helpers;
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Intel.DSA.CommonCore.Controllers.Telemetry
{
    public class InstallationTelemetryController
    {
        private readonly ILogging _logging;
        /// <summary>
        /// Not readonly because SetRegistryController can replace it; every installation ID read
        /// and write in this class goes through the current value.
        /// </summary>
        private IRegistry _registryController;
        private readonly TelemetryNetworkController _networkController;

        public InstallationTelemetryController(ILogging logging)
        {
            _logging = logging ?? throw new ArgumentNullException(nameof(logging));
            _registryController = new RegistryController();
            _networkController = new TelemetryNetworkController(logging);
        }

        public InstallationTelemetryDetails GetDetailsFromCommandLine(string commandLine)
        {
            var telemetryDetails = new InstallationTelemetryDetails();
            try
            {
                // Splitting on single spaces means a quoted value containing spaces arrives in
                // pieces, and runs of spaces give empty entries; a null command line throws here
                // and the empty details are returned.
                telemetryDetails = GetDetailsFromArgs(commandLine.Split(' '));
            }
            catch (Exception e)
            {
                _logging.TraceError("Failed to acquire telemetry detail args", e, GetType(), nameof(GetDetailsFromCommandLine));
            }
            return telemetryDetails;
        }

        public InstallationTelemetryDetails GetDetailsFromArgs(string[] args)
        {
            var telemetryDetails = new InstallationTelemetryDetails();
            try
            {
                // The description of each TelemetryCommandLineArg member is the switch text looked
                // up in args. An absent switch leaves its property unset, and a value that fails
                // to parse is logged without stopping the other switches.
                foreach (TelemetryCommandLineArg telemetryArg in Enum.GetValues(typeof(TelemetryCommandLineArg)))
                {
                    try
                    {
                        var searchArg = telemetryArg.GetDescription();
                        var argContent = InstallationHelpers.GetArgValue(searchArg, args);

                        if (argContent == null)
                        {
                            continue;
                        }

                        PopulateDetail(telemetryArg, argContent, telemetryDetails);
                    }
                    catch (Exception e)
                    {
                        _logging.TraceError($"Error telemetry detail arg {telemetryArg}", e, GetType(), nameof(GetDetailsFromArgs));
                    }
                }
            }
            catch (Exception e)
            {
                _logging.TraceError("Failed to acquire telemetry detail args", e, GetType(), nameof(GetDetailsFromArgs));
            }
            return telemetryDetails;
        }

        /// <summary>
        /// Gets the installation ID. Throws an exception if the ID could not be determined or is invalid
        /// </summary>
        public string GetInstallationId()
        {
            // Throws when the key or string value is missing or the text is not a hyphenated GUID;
            // GetOrGenerateInstallationId relies on that throw to create a new ID.
            if (!_registryController.DoesKeyExist(RegistryHive.LocalMachine, "Software\\Intel\\Driver and Support Assistant"))
            {
                throw new Exception("Software\\Intel\\Driver and Support Assistant registry key does not exist");
            }

            var valueExists = _registryController.DoesValueExist(RegistryHive.LocalMachine, "Software\\Intel\\Driver and Support Assistant", "InstallationId", RegistryValueKind.String, out object rawValue);

            if (!valueExists)
            {
                throw new Exception("InstallationId registry value does not exist");
            }
            var installationId = _registryController.GetStringValue(RegistryHive.LocalMachine, "Software\\Intel\\Driver and Support Assistant", "InstallationId");
            if (string.IsNullOrEmpty(installationId) || !IsValidInstallationId(installationId))
            {
                throw new Exception($"{installationId} is not a valid installation ID");
            }

            // Reformatting normalises the stored text: an upper-case stored ID comes back in lower
            // case, since the D format parses either case and ToString writes lower case.
            return FormatGuid(new Guid(installationId));
        }

        public string GetOrGenerateInstallationId()
        {
            Guid? newId = null;
            string installationId;
            try
            {
                installationId = GetInstallationId();
            }
            catch (Exception e)
            {
                // Any failure to read a valid ID, including a missing key, leads here. The new ID
                // is returned whether or not SetInstallationIdInternal managed to store it, since
                // that method logs and swallows its errors.
                _logging.TraceError(e, GetType(), nameof(GetOrGenerateInstallationId));
                newId = Guid.NewGuid();
                SetInstallationIdInternal(newId.Value);
                installationId = FormatGuid(newId.Value);
            }

            return installationId;
        }

        public UserAgent GetUserAgent()
        {
            return _networkController.GetUserAgent();
        }

        /// <summary>
        /// Records an installation telemetry event. Fails silently
        /// </summary>
        public async Task RecordEvent(TelemetryResource resource, TelemetryAction action, SourceEnvironment? sourceEnvironment, string toVersion = null, string result = null, string resultDetail = null)
        {
            try
            {
                var requestUri = GetRequest(resource, action, sourceEnvironment, toVersion, result, resultDetail);
                // A false result from the network controller is only logged; neither it nor an
                // exception from building or sending the request reaches the caller.
                if (!await _networkController.SendGetRequest(requestUri))
                {
                    _logging.TraceError("Failed to record event", GetType(), nameof(RecordEvent));
                }
            }
            catch (Exception e)
            {
                _logging.TraceError("Failed to record event", e, GetType(), nameof(RecordEvent));
            }
        }

        /// <summary>
        /// Enum values become their description strings; invokedProgram and requestInitiator stay
        /// null when not given, as does an omitted installedDsaVersion.
        /// </summary>
        public static UserAgent CreateUserAgent(TelemetryProgramName programName, string programVersion, string installationId, TelemetryInvokedProgramName? invokedProgram = null, TelemetryRequestInitiator? requestInitiator = null, string installedDsaVersion = null)
        {
            var userAgent = new UserAgent
            {
                ProgramName = programName.GetDescription(),
                ProgramVersion = programVersion,
                InvokedProgram = invokedProgram?.GetInstallationTelemetryDescription(),
                RequestInitiator = requestInitiator?.GetInstallationTelemetryDescription(),
                InstalledDsaVersion = installedDsaVersion,
                InstallationId = installationId
            };

            return userAgent;
        }

        /// <summary>
        /// Attempts to set the user agent. Fails silently and will not overwrite an existing user agent
        /// </summary>
        /// <returns>True if the user agent was successfully set, false otherwise</returns>
        public bool SetUserAgent(UserAgent userAgent)
        {
            var succeeded = false;
            try
            {
                // A false result is logged as a warning and returned; an exception is logged and
                // also gives false.
                succeeded = _networkController.SetUserAgent(userAgent);
                if (!succeeded)
                {
                    _logging.TraceWarning("Failed to set user agent, already set previously", GetType(), nameof(SetUserAgent));
                }
            }
            catch (Exception e)
            {
                _logging.TraceError("Failed to set user agent", e, GetType(), nameof(SetUserAgent));
            }

            return succeeded;
        }


        /// <summary>
        /// Attempts to set the installation id. Fails silently
        /// </summary>
        /// <returns>True if the id was successfully set, false otherwise</returns>
        public bool SetInstallationId(string installationId)
        {
            try
            {
                // A missing key or value reads as null, so the first ID is written too.
                var currentInstallationId = _registryController.GetStringValue(RegistryHive.LocalMachine, "Software\\Intel\\Driver and Support Assistant", "InstallationId");
                // The comparison ignores case because stored IDs may differ in case from the
                // caller's. An equal ID skips the registry write.
                bool equal = string.Compare(currentInstallationId, installationId, StringComparison.OrdinalIgnoreCase) == 0;

                if (equal)
                {
                    return true;
                }

                // SetInstallationIdInternal catches its own errors, so true here means the call
                // finished, not that the value was stored; false comes only from the read above
                // throwing.
                SetInstallationIdInternal(installationId);
                return true;
            }
            catch (Exception e)
            {
                _logging.TraceError("Failed to set installation id", e, GetType(), nameof(SetInstallationId));
            }

            return false;
        }

        public static string FormatGuid(Guid guid)
        {
            // The D format gives 36 characters: 32 lower-case hex digits in 8-4-4-4-12 groups
            // joined by hyphens, with no braces.
            return guid.ToString("D");
        }

        public static string GetInstalledDsaVersion()
        {
            try
            {
                // Reads the product version of an executable at a fixed path under
                // CommonConstants.ProgramFilesDir; null means the file is missing, the version is
                // unset or reading failed.
                var filepath = Path.Combine(CommonConstants.ProgramFilesDir, "Intel\\Driver and Support Assistant", "DSATray.exe");

                if (!File.Exists(filepath))
                {
                    return null;
                }

                var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filepath);
                return versionInfo.ProductVersion;
            }
            catch
            {
                // block ignore
            }
            return null;
        }

        /// <summary>
        /// Initializes the installation telemetry. If fields are unable to be determined, will log an error and update parameter
        /// </summary>
        public static InitializedInstallationTelemetryResult InitializeTelemetry(string[] args, TelemetryInvokedProgramName invokedProgramName, TelemetryProgramName telemetryProgramName, string programVersion, string installedDsaVersion, InstallationTelemetryController installationTelemetryController, DSAUninstaller.LoggingHelper loggingHelper)
        {
            var result = new InitializedInstallationTelemetryResult();

            // The ID comes first so that the user agent below can include it; this call may create
            // and store a new ID.
            result.InstallationId = installationTelemetryController.GetOrGenerateInstallationId();

            var telemetryDetails = installationTelemetryController.GetDetailsFromArgs(args);

            if (!telemetryDetails.SourceEnvironment.HasValue)
            {
                // Falls back to the registry settings only when no environment switch was given;
                // this uses a fresh RegistryController, so one set through SetRegistryController
                // does not apply here.
                var settingsReadController = new TelemetrySettingsReadController(loggingHelper, new RegistryController());
                telemetryDetails.SourceEnvironment = settingsReadController.GetSourceEnvironment();
            }
            // .Value cannot fail here, because GetSourceEnvironment always returns a value and
            // defaults to Production.
            result.SourceEnvironment = telemetryDetails.SourceEnvironment.Value;

            if (!telemetryDetails.RequestInitiator.HasValue)
            {
                telemetryDetails.RequestInitiator = TelemetryRequestInitiator.Unknown;
            }

            // The caller's program name replaces any value parsed from the arguments.
            telemetryDetails.InvokedProgramName = invokedProgramName;
            result.InstallationTelemetryDetails = telemetryDetails;

            // Create and set the user agent
            var userAgent = CreateUserAgent(telemetryProgramName, programVersion, result.InstallationId, telemetryDetails.InvokedProgramName,
                telemetryDetails.RequestInitiator, installedDsaVersion);

            // The return value is not checked; failures are only logged inside SetUserAgent.
            installationTelemetryController.SetUserAgent(userAgent);


            return result;
        }

        public async Task SendTelemetryAsync(TelemetryAction telemetryAction, TelemetryResource telemetryResource, string toVersion, ulong actions, string resultDetail, SourceEnvironment sourceEnvironment)
        {
            // actions is sent in decimal as the result segment, so 5 gives /5 after the toVersion
            // segment.
            await RecordEvent(telemetryResource, telemetryAction, sourceEnvironment, toVersion, actions.ToString(), resultDetail);
        }

        internal void SetRegistryController(IRegistry registryController)
        {
            _registryController = registryController;
        }

        internal static bool IsValidInstallationId(string installationId)
        {
            // Only the hyphenated 36-character form passes, in either case; braced, parenthesised
            // and 32-digit forms are rejected.
            return Guid.TryParseExact(installationId, "D", out Guid _);
        }

        /// <summary>
        /// Builds base/resource/action, then an optional /toVersion, then /result and, only when
        /// result is present, /resultDetail. For example toVersion 2.0, result 0 and detail dsa/1.2
        /// give base/resource/action/2.0/0/dsa/1.2, and an empty toVersion moves result into its
        /// place. Segments are appended without escaping, so slashes in resultDetail add path
        /// segments, and text that forms an invalid URI makes new Uri throw.
        /// </summary>
        internal Uri GetRequest(TelemetryResource resource, TelemetryAction action, SourceEnvironment? sourceEnvironment, string toVersion = null, string result = null, string resultDetail = null)
        {
            var uriBuilder = new StringBuilder();

            if (sourceEnvironment == null)
            {
                // A null environment is sent to the production base.
                sourceEnvironment = Enums.SourceEnvironment.Production;
            }

            var resourceStr = resource.GetInstallationTelemetryDescription();
            var actionStr = action.GetInstallationTelemetryDescription();
            uriBuilder.Append($"{GetRequestBase(sourceEnvironment.Value)}/{resourceStr}/{actionStr}");

            if (!string.IsNullOrEmpty(toVersion))
            {
                uriBuilder.Append($"/{toVersion}");
            }

            if (!string.IsNullOrEmpty(result))
            {
                uriBuilder.Append($"/{result}");

                if (!string.IsNullOrEmpty(resultDetail))
                {
                    uriBuilder.Append($"/{resultDetail}");
                }
            }

            return new Uri(uriBuilder.ToString());
        }

        private void SetInstallationIdInternal(Guid installationId)
        {
            SetInstallationIdInternal(FormatGuid(installationId));
        }

        /// <summary>
        /// Validates the ID, creates the key if needed and writes the value; any failure, including
        /// an invalid ID, is logged and not thrown, so callers cannot tell whether the write
        /// happened.
        /// </summary>
        private void SetInstallationIdInternal(string installationId)
        {
            try
            {
                if (!IsValidInstallationId(installationId))
                {
                    throw new Exception($"The provided installation ID {installationId} is invalid");
                }

                _registryController.CreateKeyIfNotExist(RegistryHive.LocalMachine, "Software\\Intel\\Driver and Support Assistant");

                _registryController.SetStringValue(RegistryHive.LocalMachine, "Software\\Intel\\Driver and Support Assistant", "InstallationId", installationId);
            }
            catch (Exception e)
            {
                _logging.TraceError("Failed to set installation ID in registry", e, GetType(), nameof(SetInstallationIdInternal));
            }
        }

        private string GetRequestBase(SourceEnvironment sourceEnvironment)
        {
            // Dev, Qa and Staging each have their own base; Production and any other value use the
            // default base.
            switch (sourceEnvironment)
            {
                case SourceEnvironment.Dev:
                    return "https://telemetry-dev.example/v2";
                case SourceEnvironment.Qa:
                    return "https://telemetry-qa.example/v2";
                case SourceEnvironment.Staging:
                    return "https://telemetry-preprod.example/v2";
                default:
                    return "https://telemetry.example/v2";
            }
        }

        private void PopulateDetail(TelemetryCommandLineArg telemetryArg, string argContent, InstallationTelemetryDetails telemetryDetails)
        {
            // Each value is parsed by name ignoring case; Enum.Parse also accepts a numeric
            // string, even one that matches no defined member. The default case throws, and
            // GetDetailsFromArgs logs that for this switch only.
            switch (telemetryArg)
            {
                case TelemetryCommandLineArg.DsaSourceEnvironment:
                    telemetryDetails.SourceEnvironment = (SourceEnvironment)Enum.Parse(typeof(SourceEnvironment), argContent, true);
                    break;
                case TelemetryCommandLineArg.DsaInvokedProgramName:
                    telemetryDetails.InvokedProgramName = (TelemetryInvokedProgramName)Enum.Parse(typeof(TelemetryInvokedProgramName), argContent, true);
                    break;
                case TelemetryCommandLineArg.DsaRequestInitiator:
                    telemetryDetails.RequestInitiator = (TelemetryRequestInitiator)Enum.Parse(typeof(TelemetryRequestInitiator), argContent, true);
                    break;
                default:
                    throw new Exception($"Unsupported arg {telemetryArg}");
            }
        }
    }
}
