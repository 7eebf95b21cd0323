/*
 * Forcibly removes every existing installation the uninstall controller can find and then installs
 * a fresh copy from an installer embedded in this executable, reporting the outcome to telemetry.
 * Main hardens DLL loading, sets up logging and installation telemetry, and hands ForceUpgradeMain
 * to HelperMethods.RunOnlyOneProcessOnComputer. The result that comes back supplies the process
 * exit code and the final telemetry event. ForceUpgradeMain kills running installers, stops the
 * tray and services, and runs five uninstall passes that merge product codes into
 * _allProductCodes. It then kills installers again, removes services and program directories, and
 * extracts and runs the embedded installer, notifying the user through PowerShell unless it
 * succeeded. Every step ORs bits into the shared static _actions, which is sent as one number at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DSAUninstaller;
using ForceUpgrade.Telemetry;
using Intel.DSA.CommonCore.Controllers.SelfUpdate;
using Intel.DSA.CommonCore.Controllers.Telemetry;
using Intel.DSA.CommonCore.Enums;
using Intel.DSA.CommonCore.Helpers;
using Intel.DSA.CommonCore.Models.Exceptions;
using Intel.DSA.CommonCore.Models.Telemetry;

namespace ForceUpgrade
{
    /// <summary>
    /// All state is static, so one run of Main per process is assumed; the instance constructor
    /// creates nothing that the code below uses.
    /// </summary>
    class ForceUpgrade
    {
        public ForceUpgrade()
        {
        }

        /// <summary>
        /// Bit flags gathered from every step with |=, never cleared, and sent as a ulong by
        /// SendTelemetry or as a decimal string by the unhandled-exception handler.
        /// </summary>
        static private TelemetryForceUpgradeInstallerActions _actions = TelemetryForceUpgradeInstallerActions.None;
        /// <summary>
        /// Null until ForceUpgradeMain creates it. Most methods below call RecordException on it
        /// without a null check, so they only work once that creation has run.
        /// </summary>
        static private TelemetryController _telemetryController = null;
        /// <summary>
        /// Created in Main before telemetry initialization; used for the final send and, through
        /// the null-conditional operator, by the unhandled-exception handler.
        /// </summary>
        static private InstallationTelemetryController _installationTelemetryController = null;
        /// <summary>
        /// Product version read from the extracted installer; stays null until extraction, or when
        /// reading the version fails, and is included in every telemetry send.
        /// </summary>
        static private string _toVersion = null;
        /// <summary>
        /// Starts as Production and is overwritten from the telemetry initialization result in
        /// Main; only the unhandled-exception handler reads this field.
        /// </summary>
        static private SourceEnvironment _sourceEnvironment = SourceEnvironment.Production;
        /// <summary>
        /// Version of this executable taken from assembly metadata in Main and handed to both
        /// telemetry controllers.
        /// </summary>
        static private string _forceUpgradeInstallerVersion = null;
        static private LoggingHelper _loggingHelper = null;

        /// <summary>
        /// Set in Main; left null when the lookup throws, and passed as-is to telemetry
        /// initialization.
        /// </summary>
        private static string _installedDsaVersion = null;
        /// <summary>
        /// One controller shared by every stop, uninstall, registry and directory step, created
        /// when the type is first initialized.
        /// </summary>
        static readonly UninstallController _uninstallController = new UninstallController();
        /// <summary>
        /// Matched as a substring against Get-StartApps output in IsDsaRegistered, and used as the
        /// notification app id when that match succeeds.
        /// </summary>
        private const string APP_ID = "Intel.Dsa.Tray";
        /// <summary>
        /// Token replaced with the chosen app id in both notify scripts before they run.
        /// </summary>
        private const string SCRIPT_ID_PLACEHOLDER = "{APP_ID}";
        // This is an override because multiple versions of IDSA were registered with different
        // AppUserModelIds and we don't know which is the correct one
        private const string NOTIFICATION_ID_OVERRIDE = "Intel Driver & Support Assistant";
        /// <summary>
        /// File name for the button script, written next to the executable by NotifyWithButton and
        /// deleted in its finally block.
        /// </summary>
        private const string LOADED_NOTIFY_SCRIPT_NAME = "Intel-Driver-and-Support-Assistant-Notify.ps1";
        /// <summary>
        /// Manifest resource holding the button script; GetManifestResourceStream matches the name
        /// exactly, so it must equal the embedded resource's full name.
        /// </summary>
        private const string NOTIFY_SCRIPT_RESOURCE_NAME = "ForceUpgrade.Resources.Intel-Driver-and-Support-Assistant-Notify.ps1";
        /// <summary>
        /// Manifest resource holding the fallback script, whose whole text is passed to PowerShell
        /// as arguments instead of being saved to a file.
        /// </summary>
        private const string NOTIFY_FALLBACK_SCRIPT_RESOURCE_NAME = "ForceUpgrade.Resources.Intel-Driver-and-Support-Assistant-Notify-Fallback.ps1";
        /// <summary>
        /// Unlike the script names, this resource name has no namespace prefix; the exact name is
        /// what ExtractEmbeddedInstaller looks up.
        /// </summary>
        private const string EMBEDDED_INSTALLER_RESOURCE_NAME = "Intel-Driver-and-Support-Assistant-Embedded-Installer.exe";
        /// <summary>
        /// Compared with IOException.HResult in ForceUpgradeMain so that a disk-full error is
        /// reported as SystemError rather than Error.
        /// </summary>
        private const int ERROR_DISK_FULL_HRESULT = unchecked((int)0x80070070);
        /// <summary>
        /// Absolute path under the system directory, so powershell.exe is never resolved through
        /// PATH or the current directory.
        /// </summary>
        private static readonly string _powerShellFilepath = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");

        /// <summary>
        /// Replaced with an empty list at the start of ForceUpgradeMain and rebuilt by each
        /// MergeProductCodes call; the registry-key check reads it after all uninstall passes.
        /// </summary>
        private static List<string> _allProductCodes;

        /// <summary>
        /// Returns -1 when DLL search hardening failed, -9 when exclusive access could not be
        /// obtained, and otherwise the exit code chosen by ForceUpgradeMain. Telemetry is sent on
        /// every path except the -1 one.
        /// </summary>
        private static int Main(string[] args)
        {
            // Called before anything else loads; the result is only inspected further down, after
            // logging and telemetry are ready to record a failure.
            Win32Exception setDllSearchResult = InstallationHelpers.SetDefaultDllDirectoriesToSystem32Search();

            // Catch any unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Logging must be configured here because every later step, including the exception
            // handler registered above, writes through HelperMethods.LogMessage.
            HelperMethods.SetLogFile("Intel®_Driver_&_Support_Assistant_Force_Upgrade.log");
            _loggingHelper = new LoggingHelper();

            _forceUpgradeInstallerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            HelperMethods.LogMessage("Starting version " + _forceUpgradeInstallerVersion);

            // Get installed IDSA version
            _installedDsaVersion = null;
            // A failed version lookup is only logged; telemetry initialization below still runs,
            // with a null installed version.
            try
            {
                _installedDsaVersion = InstallationTelemetryController.GetInstalledDsaVersion();
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage($"Failed to get installed DSA version {e}");
            }
            _installationTelemetryController = new InstallationTelemetryController(_loggingHelper);

            // The returned details carry the source environment and the calling process filters
            // that ForceUpgradeMain later uses when killing installers.
            var telemetryResult = InstallationTelemetryController.InitializeTelemetry(
                args,
                TelemetryInvokedProgramName.ForceUpgrade,
                TelemetryProgramName.DSAForceUpgrade,
                _forceUpgradeInstallerVersion,
                _installedDsaVersion,
                _installationTelemetryController,
                _loggingHelper
                );
            _sourceEnvironment = telemetryResult.SourceEnvironment;
            HelperMethods.LogMessage($"Source environment: {telemetryResult.InstallationTelemetryDetails.SourceEnvironment}");
            HelperMethods.LogMessage($"Invoked program: {telemetryResult.InstallationTelemetryDetails.InvokedProgramName}");
            HelperMethods.LogMessage($"Request initiator: {telemetryResult.InstallationTelemetryDetails.RequestInitiator}");

            // Record the current process ID so we exclude killing idsa.exe, if running
            telemetryResult.InstallationTelemetryDetails.CallingProcessIdFilters = GetProcessIdFilters(args);

            // Check for known DLL injection paths
            if (setDllSearchResult != null)
            {
                // This should never happen
                HelperMethods.LogMessage($"Setting Default DLL directories failed: {setDllSearchResult}");
                HelperMethods.LogMessage("Exiting since system DLL integrity cannot be enforced.");
                // Exits before SendTelemetry, so no installation telemetry is sent on this path.
                return -1;
            }

            InstallerBootstrapperResult installerBootstrapperResult = null;
            try
            {
                // ForceUpgradeMain runs as the callback here; the InstallerBootstrapperResult it
                // returns is what gets reported and returned from Main.
                installerBootstrapperResult = 
                    HelperMethods.RunOnlyOneProcessOnComputer(telemetryResult.InstallationTelemetryDetails, ForceUpgradeMain);
                // Reached only when the call above returns without throwing, so MutexAcquired is
                // never set together with any of the AlreadyRunning flags below.
                AddAction(TelemetryForceUpgradeInstallerActions.MutexAcquired);
            }
            catch (TimeoutException)
            {
                HelperMethods.LogMessage("Timeout trying to get exclusive access}");
                HelperMethods.LogMessage("Exiting because there's another ForceUpgrade process running");
                AddAction(TelemetryForceUpgradeInstallerActions.ForceUpgradeAlreadyRunningTimeout);
                // Both timeout types map to the same flag and exit code -9, differing only in
                // ResultDetail.
                installerBootstrapperResult = new InstallerBootstrapperResult()
                {
                    TelemetryAction = TelemetryAction.Error,
                    ResultDetail = "TimeoutException",
                    ExitCode = -9
                };
            }
            catch (NewMutexTimeoutException)
            {
                HelperMethods.LogMessage("NewMutexTimeout trying to get exclusive access}");
                AddAction(TelemetryForceUpgradeInstallerActions.ForceUpgradeAlreadyRunningTimeout);
                installerBootstrapperResult = new InstallerBootstrapperResult()
                {
                    TelemetryAction = TelemetryAction.Error,
                    ResultDetail = "NewMutexTimeoutException",
                    ExitCode = -9
                };
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage($"Error trying to get exclusive access: {e}");
                HelperMethods.LogMessage("Exiting because there's another ForceUpgrade process running");
                AddAction(TelemetryForceUpgradeInstallerActions.ForceUpgradeAlreadyRunningException);
                // Any other exception escaping the call above also ends with -9, with the
                // exception itself attached for telemetry.
                installerBootstrapperResult = new InstallerBootstrapperResult()
                {
                    TelemetryAction = TelemetryAction.Error,
                    Exception = e,
                    ExitCode = -9
                };
            }

            // Runs on every path past the DLL check, using whatever flags have accumulated in
            // _actions by this point.
            SendTelemetry(installerBootstrapperResult, telemetryResult.InstallationTelemetryDetails.SourceEnvironment.Value);

            HelperMethods.LogMessage($"Exited {installerBootstrapperResult.ExitCode}");
            return installerBootstrapperResult.ExitCode;
        }

        /// <summary>
        /// Each failure kind maps to a fixed exit code: -8 for installers that could not be killed
        /// or for an IOException, -4 for RunInstallException, and -6 for anything else. On success
        /// the embedded installer's own exit code is returned. Every branch assigns exitCode and
        /// telemetryAction, while resultDetail is set only when the installer actually ran.
        /// </summary>
        private static InstallerBootstrapperResult ForceUpgradeMain(InstallationTelemetryDetails installationTelemetryDetails)
        {
            int exitCode;
            TelemetryAction telemetryAction;
            string resultDetail = null;
            Exception exception = null;
            string exceptionMessage = null;
            string installerFilepath = null;

            try
            {
                // Both controllers are created inside the try, so a failure here is handled by the
                // catch blocks below instead of escaping to Main.
                _uninstallController.InitializeDsaEventLog();
                _telemetryController = new TelemetryController(new DcaTelemetry(), _forceUpgradeInstallerVersion);

                // Exit if there are other IDSA installer already running
                var currentProcessId = Process.GetCurrentProcess().Id;
                // before: true selects the Before variants of the kill flags. A false return means
                // at least one running installer survived.
                var exit = KillRunningInstallers(before: true, currentProcessId,
                    installationTelemetryDetails.CallingProcessIdFilters);
                if (!exit)
                {
                    // Thrown only to jump to its catch block, which turns it into exit code -8 and
                    // keeps its message for telemetry.
                    throw new RunningInstallersException();
                }

                // Tell tray and services to gracefully stop
                StopTrayAndServices();

                // Must exist before the passes below, because MergeProductCodes unions into it.
                _allProductCodes = new List<string>();

                // Call functions that discover product codes and if found, uninstall via MsiExec
                UninstallViaUpgradeCode();
                // Each pass catches and records its own exceptions, so a failure in one pass never
                // stops the later ones from running.
                UninstallViaUpgradeAndProductCode();
                UninstallViaDisplayNames();
                UninstallViaOrphanedProductCodes();
                UninstallViaOrphanedDependencies();

                // Exit if there are other IDSA installer already running
                exit = KillRunningInstallers(before: false, currentProcessId,
                    installationTelemetryDetails.CallingProcessIdFilters);
                if (!exit)
                {
                    throw new RunningInstallersException();
                }

                // Remove remaining IDSA MSI 3.0 registration keys
                if (_uninstallController.InstallerRegistryKeysExist(_allProductCodes,
                    _uninstallController.GetEncodedProductCodes(_allProductCodes)))
                {
                    // A true result only adds InstallCleanupFailure to the telemetry flags; the
                    // run continues either way.
                    _actions |= TelemetryForceUpgradeInstallerActions.InstallCleanupFailure;
                }

                // Uninstall services
                UninstallServices();

                // Delete program files directories
                DeleteProgramFilesDirs();

                // UninstallServices and DeleteProgramFilesDirs above are not wrapped in their own
                // try, so their exceptions end the run through the catch blocks below.
                HelperMethods.LogMessage("Extracting embedded installer...");
                // A fresh random path for each run. The file is deleted after the installer exits,
                // or in the finally block when extracting or running it throws, and a failed
                // delete is only logged.
                installerFilepath = SelfUpdateController.GetSavedInstallerRandomFilepath();
                // If extraction throws, installerFilepath is already set, so the finally block can
                // delete a partial file.
                ExtractEmbeddedInstaller(installerFilepath);
                _toVersion = GetExtractedInstallerVersion(installerFilepath);

                // Run embedded installer
                HelperMethods.LogMessage("Running extracted installer...");
                // Set before running, so the flag appears in telemetry even when RunInstaller
                // throws.
                _actions |= TelemetryForceUpgradeInstallerActions.RunEmbeddedInstaller;
                exitCode = HelperMethods.RunInstaller(installerFilepath, installationTelemetryDetails, currentProcessId);

                // Example: an exit code for which IsInstallerSuccessExitCode is false but
                // IsDiskFullExitCode is true is reported as SystemError instead of Error; the raw
                // code is still returned as the process exit code.
                if (InstallationHelpers.IsInstallerSuccessExitCode(exitCode))
                {
                    telemetryAction = TelemetryAction.Success;
                }
                else if (InstallationHelpers.IsDiskFullExitCode(exitCode))
                {
                    telemetryAction = TelemetryAction.SystemError;
                }
                else
                {
                    telemetryAction = TelemetryAction.Error;
                }
                resultDetail = exitCode.ToString();

                HelperMethods.LogMessage($"Extracted installer exited with {exitCode}");

                // Delete installer
                var deleted = HelperMethods.DeleteInstaller(installerFilepath);
                if (deleted)
                {
                    HelperMethods.LogMessage("Deleted extracted installer " + installerFilepath);
                }
                else
                {
                    HelperMethods.LogMessage("Failed to delete extracted installer " + installerFilepath);
                }
            }
            catch (RunInstallException e)
            {
                // Only the inner exception is kept for telemetry, and no exception message is set
                // on this path.
                HelperMethods.LogMessage($"Error {e.InnerException}");
                telemetryAction = TelemetryAction.Error;
                exitCode = -4;
                exception = e.InnerException;
            }
            catch (RunningInstallersException e)
            {
                HelperMethods.LogMessage($"Error {e}");
                telemetryAction = TelemetryAction.Error;
                exitCode = -8;
                exception = e;
                exceptionMessage = e.Message;
            }
            catch (IOException e)
            {
                HelperMethods.LogMessage($"Error {e}");
                // Only the disk-full HRESULT becomes SystemError; every other IOException is an
                // Error. Both cases exit with -8.
                if (e.HResult == ERROR_DISK_FULL_HRESULT)
                {
                    telemetryAction = TelemetryAction.SystemError;
                }
                else
                {
                    telemetryAction = TelemetryAction.Error;
                }
                exitCode = -8;
                exception = e;
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage($"Error: Uncaught Exception {e}");
                // Only this catch records a telemetry exception itself; the type and message are
                // packed into one string.
                _telemetryController.RecordException(
                    new ForceUpgradeFatalUncaughtException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
                telemetryAction = TelemetryAction.Error;
                exitCode = -6;
                exception = e;
            }
            finally
            {
                // Already deleted on the normal path; a missing file counts as deleted.
                HelperMethods.DeleteInstaller(installerFilepath);
            }

            // Recorded on every path that reaches this point, whether the upgrade succeeded or
            // failed.
            _telemetryController.RecordException(new ForceUpgradeInitiated(), typeof(ForceUpgrade));

            // The user is notified for both Error and SystemError outcomes.
            if (telemetryAction != TelemetryAction.Success)
            {
                NotifyUser();
            }

            HelperMethods.LogMessage("Exited");
            return new InstallerBootstrapperResult()
            {
                ExitCode = exitCode,
                ResultDetail = resultDetail,
                Exception = exception,
                ExceptionMessage = exceptionMessage,
                TelemetryAction = telemetryAction
            };
        }

        /// <summary>
        /// Uses the registered app id when Get-StartApps lists APP_ID, and the fixed override name
        /// otherwise. The button script is tried first, and the fallback runs only when that
        /// attempt returns false. NotifyFallback's own result is ignored here.
        /// </summary>
        private static void NotifyUser()
        {
            try
            {
                // Only display notification for Windows 10, since Action Center isn't present in Win8
                if (Environment.OSVersion.Version.Major != 10)
                {
                    // Any major version other than 10 skips notification entirely and records no
                    // telemetry.
                    HelperMethods.LogMessage("Skipped notifying user, not Win10");
                    return;
                }

                var appId = NOTIFICATION_ID_OVERRIDE;
                if (IsDsaRegistered())
                {
                    appId = APP_ID;
                    HelperMethods.LogMessage("IDSA is registered");
                }

                if (!NotifyWithButton(appId))
                {
                    NotifyFallback(appId);
                }
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage($"Failed to notify user {e}");
                _telemetryController.RecordException(new ForceUpgradeFailedToNotifyException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
            }
        }

        /// <summary>
        /// Returns true only when PowerShell wrote nothing to standard error; the process exit code
        /// is not checked.
        /// </summary>
        private static bool NotifyWithButton(string appId)
        {
            // Save notify script with App ID and run it
            string notificationScriptFilepath = string.Empty;
            try
            {
                // BaseDirectory ends with a separator, so GetDirectoryName yields the directory
                // itself; for example "C:\App\" becomes "C:\App".
                notificationScriptFilepath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), LOADED_NOTIFY_SCRIPT_NAME);
                var assembly = Assembly.GetExecutingAssembly();
                var script = string.Empty;
                using (var stream = assembly.GetManifestResourceStream(NOTIFY_SCRIPT_RESOURCE_NAME))
                using (var reader = new StreamReader(stream, Encoding.Default))
                {
                    script = reader.ReadToEnd();
                    script = script.Replace(SCRIPT_ID_PLACEHOLDER, appId);
                    // Written inside the using block from the placeholder-substituted text; an
                    // existing file of the same name is overwritten.
                    File.WriteAllText(notificationScriptFilepath, script);
                }

                var startInfo = new ProcessStartInfo()
                {
                    FileName = _powerShellFilepath,
                    Arguments = $"-File \"{notificationScriptFilepath}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };

                var proc = Process.Start(startInfo);
                // Standard error is read to the end before WaitForExit, so the child cannot block
                // on a full pipe while this process waits for it.
                var output = proc.StandardError.ReadToEnd();
                proc.WaitForExit();

                if (string.IsNullOrEmpty(output))
                {
                    HelperMethods.LogMessage($"Notified user with button");
                    return true;
                }

                HelperMethods.LogMessage($"Failed to notify user {output}");
                _telemetryController.RecordException(new ForceUpgradeFailedToNotifyWithButtonException(), typeof(ForceUpgrade));
                return false;
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage($"Failed to notify user with button {e}");
                _telemetryController.RecordException(new ForceUpgradeFailedToNotifyWithButtonException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
                return false;
            }
            finally
            {
                // Delete notify script
                try
                {
                    // The path stays empty if Path.Combine threw, which is why it is checked
                    // before deleting. Delete errors are swallowed so that cleanup cannot change
                    // the return value.
                    if (!string.IsNullOrEmpty(notificationScriptFilepath) && File.Exists(notificationScriptFilepath))
                    {
                        File.Delete(notificationScriptFilepath);
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Needs no temporary file, because the substituted script text itself becomes the
        /// PowerShell command line.
        /// </summary>
        private static bool NotifyFallback(string appId)
        {
            try
            {
                // Save notify script with App ID and run it
                var assembly = Assembly.GetExecutingAssembly();
                var script = string.Empty;
                using (var stream = assembly.GetManifestResourceStream(NOTIFY_FALLBACK_SCRIPT_RESOURCE_NAME))
                using (var reader = new StreamReader(stream, Encoding.Default))
                {
                    script = reader.ReadToEnd();
                }

                // After substitution the script is the full argument string, so its length is
                // bounded by the command-line limit for process creation.
                script = script.Replace(SCRIPT_ID_PLACEHOLDER, appId);
                var startInfo = new ProcessStartInfo()
                {
                    FileName = _powerShellFilepath,
                    Arguments = script,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };

                var proc = Process.Start(startInfo);
                var output = proc.StandardError.ReadToEnd();
                proc.WaitForExit();

                // The same rule as NotifyWithButton applies: empty standard error means success,
                // whatever the exit code.
                if (string.IsNullOrEmpty(output))
                {
                    HelperMethods.LogMessage($"Notified user via fallback");
                    return true;
                }

                HelperMethods.LogMessage($"Failed to notify user via fallback {output}");
                _telemetryController.RecordException(new ForceUpgradeFailedToNotifyFallbackException(), typeof(ForceUpgrade));
                return false;
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage($"Failed to notify user with fallback {e}");
                _telemetryController.RecordException(new ForceUpgradeFailedToNotifyFallbackException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
                return false;
            }
        }

        /// <summary>
        /// Any failure, including PowerShell not starting, yields false, so the caller falls back
        /// to NOTIFICATION_ID_OVERRIDE.
        /// </summary>
        private static bool IsDsaRegistered()
        {
            try
            {
                var output = string.Empty;
                var StartApps = new Process();
                StartApps.StartInfo.UseShellExecute = false;
                StartApps.StartInfo.CreateNoWindow = true;
                StartApps.StartInfo.RedirectStandardOutput = true;
                StartApps.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                StartApps.StartInfo.FileName = _powerShellFilepath;
                StartApps.StartInfo.Arguments = "Get-StartApps";
                StartApps.Start();

                // Standard output is read fully before waiting, for the same pipe reason as in
                // NotifyWithButton.
                output = StartApps.StandardOutput.ReadToEnd();
                StartApps.WaitForExit();

                // An ordinal, case-sensitive substring test over the whole listing, so any line
                // containing APP_ID counts as registered.
                return output.Contains(APP_ID);
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage($"Failed to determine if app is registered {e}");
                _telemetryController.RecordException(new ForceUpgradeFailedToDetermineAppRegistrationException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
                return false;
            }
        }

        /// <summary>
        /// These calls are not wrapped in a try, so a throw here goes to ForceUpgradeMain's catch
        /// blocks and skips the remaining stops and all uninstall passes.
        /// </summary>
        private static void StopTrayAndServices()
        {
            HelperMethods.LogMessage("Stopping Tray");
            _uninstallController.StopTray();

            HelperMethods.LogMessage("Stopping DSAService");
            _uninstallController.StopDsaService();
            HelperMethods.LogMessage("Stopping DSAUpdateService");
            _uninstallController.StopDsaUpdateService();
        }

        /// <summary>
        /// Product codes are merged even when no cached installer is found, so they still feed the
        /// later registry check. The uninstall branch depends on installerCachePaths, not on the
        /// codes.
        /// </summary>
        private static void UninstallViaUpgradeCode()
        {
            try
            {
                HelperMethods.LogMessage("Searching for product codes via upgrade code lookup");
                var productCodes = _uninstallController.GetProductCodesFromUpgradeCode();
                // Guid.ToString("B") gives the braced form, for example
                // {00000000-0000-0000-0000-000000000000}, matching the string codes the other
                // passes merge.
                MergeProductCodes(new List<string>(productCodes.Select(pc => pc.ToString("B"))));
                var installerCachePaths = _uninstallController.GetInstallerCachePaths(productCodes, out var dsaVersions);
                if (installerCachePaths.Any())
                {
                    _actions |= TelemetryForceUpgradeInstallerActions.UpgradeCodeLookupUninstall;
                    HelperMethods.LogMessage("Uninstalling software found via upgrade code lookup");
                    if (!_uninstallController.RunUninstallers(installerCachePaths, dsaVersions, out var failedUninstallers))
                    {
                        _actions |= TelemetryForceUpgradeInstallerActions.UpgradeCodeLookupUninstallFailed;
                        // A partial result sets both Failed and Succeeded. Example: three cache
                        // paths with one failed gives Failed plus Succeeded, while three of three
                        // failed gives Failed alone.
                        if (installerCachePaths.Count != failedUninstallers.Count)
                        {
                            _actions |= TelemetryForceUpgradeInstallerActions.UpgradeCodeLookupUninstallSucceeded;
                        }
                        foreach (var uninstaller in failedUninstallers)
                        {
                            _telemetryController.RecordException(new UninstallViaUpgradeCodeFailedException(uninstaller), typeof(ForceUpgrade));
                        }
                    }
                    else
                    {
                        _actions |= TelemetryForceUpgradeInstallerActions.UpgradeCodeLookupUninstallSucceeded;
                    }
                }
                else
                {
                    HelperMethods.LogMessage("No DSA install(s) found via upgrade code lookup");
                }
            }
            catch (Exception e)
            {
                // Swallowed after recording, so ForceUpgradeMain moves on to the next pass.
                _telemetryController.RecordException(
                    new UninstallViaUpgradeCodeFailedException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
            }
        }

        /// <summary>
        /// Here the branch depends on the searched product codes, but the uninstallers run from the
        /// burn cache paths that the same search returns.
        /// </summary>
        private static void UninstallViaUpgradeAndProductCode()
        {
            try
            {
                HelperMethods.LogMessage("Searching for product codes via upgrade code search");
                var searchedProductCodes = _uninstallController.GetDsaProductCodesViaUpgradeCodeSearch(out var burnInstallerCachePaths,
                    out var dsaVersions);
                MergeProductCodes(searchedProductCodes);

                if (searchedProductCodes.Any())
                {
                    _actions |= TelemetryForceUpgradeInstallerActions.UpgradeCodeSearchUninstall;
                    HelperMethods.LogMessage("Uninstalling software found via upgrade code search");
                    if (!_uninstallController.RunUninstallers(burnInstallerCachePaths, dsaVersions, out var failedUninstallers))
                    {
                        _actions |= TelemetryForceUpgradeInstallerActions.UpgradeCodeSearchUninstallFailed;
                        // Compared against the number of cache paths, not product codes; unequal
                        // counts mean at least one uninstaller succeeded.
                        if (burnInstallerCachePaths.Count != failedUninstallers.Count)
                        {
                            _actions |= TelemetryForceUpgradeInstallerActions.UpgradeCodeSearchUninstallSucceeded;
                        }
                        foreach (var uninstaller in failedUninstallers)
                        {
                            _telemetryController.RecordException(new UninstallViaUpgradeAndProductCodeFailedException(uninstaller), typeof(ForceUpgrade));
                        }
                    }
                    else
                    {
                        _actions |= TelemetryForceUpgradeInstallerActions.UpgradeCodeSearchUninstallSucceeded;
                    }
                }
                else
                {
                    HelperMethods.LogMessage("No DSA install(s) found via upgrade code search");
                }
            }
            catch (Exception e)
            {
                _telemetryController.RecordException(
                    new UninstallViaUpgradeAndProductCodeFailedException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
            }
        }

        /// <summary>
        /// These uninstalls go through MsiExec by product code rather than through cached installer
        /// executables.
        /// </summary>
        private static void UninstallViaDisplayNames()
        {
            try
            {
                HelperMethods.LogMessage("Searching for product codes with known DisplayNames");
                var productCodes = _uninstallController.SearchForProductCodesByDisplayName(out var dsaVersions);
                MergeProductCodes(productCodes);

                if (productCodes.Any())
                {
                    _actions |= TelemetryForceUpgradeInstallerActions.DisplayNameSearchUninstall;
                    HelperMethods.LogMessage("Uninstalling software with known DisplayNames");
                    if (!_uninstallController.UninstallProductCodesViaMsiExec(productCodes, dsaVersions, out var failedUninstalls))
                    {
                        _actions |= TelemetryForceUpgradeInstallerActions.DisplayNameSearchUninstallFailed;
                        // Same partial rule: Failed and Succeeded are both set when only some
                        // codes failed.
                        if (productCodes.Count != failedUninstalls.Count)
                        {
                            _actions |= TelemetryForceUpgradeInstallerActions.DisplayNameSearchUninstallSucceeded;
                        }
                        foreach (var uninstaller in failedUninstalls)
                        {
                            _telemetryController.RecordException(new UninstallViaDisplayNameFailedException(uninstaller), typeof(ForceUpgrade));
                        }
                    }
                    else
                    {
                        _actions |= TelemetryForceUpgradeInstallerActions.DisplayNameSearchUninstallSucceeded;
                    }
                }
                else
                {
                    HelperMethods.LogMessage("No DSA install(s) found via display name search");
                }
            }
            catch (Exception e)
            {
                _telemetryController.RecordException(new UninstallViaDisplayNameFailedException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
            }
        }

        /// <summary>
        /// This pass returns no versions, so an empty version list is passed to the MsiExec
        /// uninstall.
        /// </summary>
        private static void UninstallViaOrphanedProductCodes()
        {
            try
            {
                HelperMethods.LogMessage("Searching for orphaned product codes in SOFTWARE\\Classes\\Installer\\Products\\ by known DisplayNames");
                var orphanedProductCodes = _uninstallController.SearchForOrphanedProductCodes();
                MergeProductCodes(orphanedProductCodes);

                if (orphanedProductCodes.Any())
                {
                    _actions |= TelemetryForceUpgradeInstallerActions.OrphanDisplayNameSearchUninstall;
                    HelperMethods.LogMessage("Uninstalling orphaned product codes from SOFTWARE\\Classes\\Installer\\Products\\");
                    if (!_uninstallController.UninstallProductCodesViaMsiExec(orphanedProductCodes, new List<string>(), out var failedUninstalls))
                    {
                        _actions |= TelemetryForceUpgradeInstallerActions.OrphanDisplayNameSearchUninstallFailed;
                        // Both Failed and Succeeded are set when only some orphaned codes could
                        // not be removed.
                        if (orphanedProductCodes.Count != failedUninstalls.Count)
                        {
                            _actions |= TelemetryForceUpgradeInstallerActions.OrphanDisplayNameSearchUninstallSucceeded;
                        }
                        foreach (var uninstaller in failedUninstalls)
                        {
                            _telemetryController.RecordException(new UninstallViaOrphanedProductCodesFailedException(uninstaller), typeof(ForceUpgrade));
                        }
                    }
                    else
                    {
                        _actions |= TelemetryForceUpgradeInstallerActions.OrphanDisplayNameSearchUninstallSucceeded;
                    }
                }
                else
                {
                    HelperMethods.LogMessage("No DSA install(s) found via orphaned product codes display name search");
                }
            }
            catch (Exception e)
            {
                _telemetryController.RecordException(new UninstallViaOrphanedProductCodesFailedException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
            }
        }

        /// <summary>
        /// Same shape as the display-name pass, but the codes come from dependency entries and
        /// carry their own versions.
        /// </summary>
        private static void UninstallViaOrphanedDependencies()
        {
            try
            {
                HelperMethods.LogMessage("Searching for orphaned product codes in SOFTWARE\\Classes\\Installer\\Dependencies by known DisplayNames");
                var orphanedDependenciesProductCodes = _uninstallController.SearchForOrphanedDependentProductCodes(out var dsaVersions);
                MergeProductCodes(orphanedDependenciesProductCodes);

                if (orphanedDependenciesProductCodes.Any())
                {
                    _actions |= TelemetryForceUpgradeInstallerActions.DependentOrphanDisplayNameSearchUninstall;
                    HelperMethods.LogMessage("Uninstalling orphaned product codes from SOFTWARE\\Classes\\Installer\\Dependencies");
                    if (!_uninstallController.UninstallProductCodesViaMsiExec(orphanedDependenciesProductCodes, dsaVersions, out var failedDependentUninstalls))
                    {
                        _actions |= TelemetryForceUpgradeInstallerActions.DependentOrphanDisplayNameSearchUninstallFailed;
                        // Both Failed and Succeeded are set when only some dependent codes failed.
                        if (orphanedDependenciesProductCodes.Count != failedDependentUninstalls.Count)
                        {
                            _actions |= TelemetryForceUpgradeInstallerActions.DependentOrphanDisplayNameSearchUninstallSucceeded;
                        }
                        foreach (var uninstaller in failedDependentUninstalls)
                        {
                            _telemetryController.RecordException(new UninstallViaOrphanedDependenciesFailedException(uninstaller), typeof(ForceUpgrade));
                        }
                    }
                    else
                    {
                        _actions |= TelemetryForceUpgradeInstallerActions.DependentOrphanDisplayNameSearchUninstallSucceeded;
                    }
                }
                else
                {
                    HelperMethods.LogMessage("No DSA install(s) found via orphaned product codes in dependencies display name search");
                }
            }
            catch (Exception e)
            {
                _telemetryController.RecordException(new UninstallViaOrphanedDependenciesFailedException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
            }
        }

        /// <summary>
        /// Each service is attempted independently, so a throw for DSAService does not skip
        /// DSAUpdateService. A false return sets neither the success nor the failure flag for that
        /// service.
        /// </summary>
        private static void UninstallServices()
        {
            try
            {
                if (_uninstallController.UninstallService("DSAService"))
                {
                    _actions |= TelemetryForceUpgradeInstallerActions.UninstallServiceSuccess;
                }
            }
            catch
            {
                _actions |= TelemetryForceUpgradeInstallerActions.UninstallServiceFailure;
                // Error uninstalling service, logged elsewhere
            }

            try
            {
                if (_uninstallController.UninstallService("DSAUpdateService"))
                {
                    _actions |= TelemetryForceUpgradeInstallerActions.UninstallUpdateServiceSuccess;
                }
            }
            catch
            {
                _actions |= TelemetryForceUpgradeInstallerActions.UninstallUpdateServiceFailure;
                // Error uninstalling service, logged elsewhere
            }

            // Runs outside any try, so a throw from the key check or the deletion reaches
            // ForceUpgradeMain's catch blocks.
            if (_uninstallController.ServiceKeysExist())
            {
                _actions |= TelemetryForceUpgradeInstallerActions.UninstallServicesFailure;
                // Added 1/19/2018 to resolve cases where MSU upgrade to .NET 4.7 caused DSAService to no longer be executable
                _uninstallController.DeleteServiceRegistryKeys();
            }
        }

        /// <summary>
        /// Both directories are probed first so that telemetry records which existed; one delete
        /// call then covers both. Nothing is deleted when neither exists.
        /// </summary>
        private static void DeleteProgramFilesDirs()
        {
            var regularDirExists = Directory.Exists(_uninstallController.GetCurrentDsaProgramFilesDir());
            if (regularDirExists)
            {
                _actions |= TelemetryForceUpgradeInstallerActions.ProgramFilesDirExists;
            }

            var oldProgramFilesDirExists = Directory.Exists(_uninstallController.GetOldDsaProgramFilesDir());
            if (oldProgramFilesDirExists)
            {
                _actions |= TelemetryForceUpgradeInstallerActions.OldProgramFilesDirExists;
            }

            if (regularDirExists || oldProgramFilesDirExists)
            {
                _uninstallController.DeleteDsaProgramFilesDirs();
            }
        }

        // Get already running installers (e.g. msiexec /q is using a temp .msi file from a previous IDSA version).
        // Returns true if either there are no already running installers or they are all killed successfully.
        private static bool KillRunningInstallers(bool before, int currentProcessId, List<int> callingProcessIdFilters)
        {
            try
            {
                // The current process and any calling process ids from the command line are passed
                // as filters.
                var processes = SelfUpdateController.GetFilteredRunningIdsaInstallers(currentProcessId, callingProcessIdFilters);
                if (!processes.Any())
                {
                    // With no matching processes nothing is flagged or recorded.
                    return true;
                }

                HelperMethods.LogMessage($"Found {processes.Count} already running IDSA installers");
                _actions |= (before? TelemetryForceUpgradeInstallerActions.FoundRunningInstallersBefore :
                    TelemetryForceUpgradeInstallerActions.FoundRunningInstallersDuring);
                _telemetryController.RecordException(
                    new ForceUpgradeInstallerAlreadyRunningException(processes.Count.ToString()), typeof(ForceUpgrade));

                var numTerminated = 0;
                HelperMethods.LogMessage("Killing already running IDSA installers");
                foreach (var process in processes)
                {
                    try
                    {
                        process.Kill();
                        HelperMethods.LogMessage("Killed " + process.ProcessName);
                        numTerminated++;
                    }
                    catch (InvalidOperationException)
                    {
                        // A process that exited on its own counts as terminated.
                        HelperMethods.LogMessage(process.ProcessName + " already terminated");
                        numTerminated++;
                    }
                    catch (Win32Exception e)
                    {
                        // Win32Exception and every other exception leave the process uncounted, so
                        // the method will return false.
                        HelperMethods.LogMessage($"{e.GetType()} while killing {process.ProcessName}: {e}");
                        _actions |= (before ? TelemetryForceUpgradeInstallerActions.KillProcessFailedBefore :
                            TelemetryForceUpgradeInstallerActions.KillProcessFailedDuring);
                        _telemetryController.RecordException(
                            new ForceUpgradeKillProcessFailedException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
                    }
                    catch (Exception e)
                    {
                        HelperMethods.LogMessage($"{e.GetType()} while killing {process.ProcessName}: {e}");
                        _actions |= (before ? TelemetryForceUpgradeInstallerActions.KillProcessFailedBeforeOther :
                            TelemetryForceUpgradeInstallerActions.KillProcessFailedDuringOther);
                        _telemetryController.RecordException(
                            new ForceUpgradeKillProcessFailedException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
                    }
                }

                HelperMethods.LogMessage($"Killed {numTerminated} already running IDSA installers");
                // The Partial flag is set only when some, but not all, processes were terminated,
                // and the Complete flag only when all of them were.
                if (numTerminated > 0 && numTerminated < processes.Count)
                {
                    _actions |= (before ? TelemetryForceUpgradeInstallerActions.KillProcessPartialBefore :
                        TelemetryForceUpgradeInstallerActions.KillProcessPartialDuring);
                }
                else if (numTerminated == processes.Count)
                {
                    _actions |= (before ? TelemetryForceUpgradeInstallerActions.KillProcessCompleteBefore :
                        TelemetryForceUpgradeInstallerActions.KillProcessCompleteDuring);
                }

                return numTerminated == processes.Count;
            }
            catch (Exception e)
            {
                _telemetryController.RecordException(
                    new ForceUpgradeKillRunningInstallersFailedException($"{e.GetType()}:{e.Message}"), typeof(ForceUpgrade));
                // A failure to list or process installers is recorded but returns true, so the
                // upgrade continues.
                return true;
            }
        }

        /// <summary>
        /// The SaveEmbeddedInstaller flag is set before the copy, so it appears even if extraction
        /// fails. A missing resource gives a null stream and the Seek throws, which
        /// ForceUpgradeMain reports as -6. File.Create overwrites any existing file at the path.
        /// </summary>
        private static void ExtractEmbeddedInstaller(string installerFilepath)
        {
            _actions |= TelemetryForceUpgradeInstallerActions.SaveEmbeddedInstaller;

            var assembly = Assembly.GetExecutingAssembly();

            using (var stream = assembly.GetManifestResourceStream(EMBEDDED_INSTALLER_RESOURCE_NAME))
            using (var fileStream = File.Create(installerFilepath))
            {
                stream.Seek(0, SeekOrigin.Begin);
                stream.CopyTo(fileStream);
            }
        }

        private static string GetExtractedInstallerVersion(string installerFilepath)
        {
            try
            {
                // ProductVersion comes from the file's version resource and may be null when that
                // resource lacks it.
                return FileVersionInfo.GetVersionInfo(installerFilepath).ProductVersion;
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage($"Failed to get embedded installer version {e}");
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive union that keeps first-seen order. Example: existing ["{A}"] merged
        /// with ["{a}", "{B}", "{B}"] gives ["{A}", "{B}"] and logs "Added 1 new product codes".
        /// </summary>
        private static void MergeProductCodes(List<string> productCodes)
        {
            int oldCount = _allProductCodes.Count;
            _allProductCodes = _allProductCodes.Union(productCodes, StringComparer.OrdinalIgnoreCase).ToList();
            HelperMethods.LogMessage($"Added {_allProductCodes.Count - oldCount} new product codes");
        }

        /// <summary>
        /// Blocks until the send finishes, because Main returns, ending the process, right after
        /// this call.
        /// </summary>
        private static void SendTelemetry(InstallerBootstrapperResult installerBootstrapperResult, SourceEnvironment sourceEnvironment)
        {
            var task = Task.Run(async () =>
            {
                try
                {
                    // _actions is converted to ulong when this call is made, so flags added by the
                    // catch blocks in this method are not part of this payload.
                    await _installationTelemetryController.SendTelemetryAsync(installerBootstrapperResult.TelemetryAction,
                        TelemetryResource.ForceUpgrade, _toVersion, (ulong)_actions,
                        installerBootstrapperResult.ResultDetail, sourceEnvironment);
                }
                catch (Exception ex)
                {
                    AddAction(TelemetryForceUpgradeInstallerActions.SendTelemetryAsyncException);
                    HelperMethods.LogMessage($"Exception from SendTelemetryAsync: {ex}");
                }
            });
            try
            {
                // Exceptions from the send itself are caught inside the lambda, so the catches
                // below cover only failures of the wrapper task.
                task.Wait();
            }
            catch (AggregateException ae)
            {
                AddAction(TelemetryForceUpgradeInstallerActions.SendTelemetryAsyncTaskAggregateException);
                HelperMethods.LogMessage("AggregateException running SendTelemetryAsync wrapper Task");
                foreach (var ex in ae.InnerExceptions)
                {
                    HelperMethods.LogMessage(ex.ToString());
                }
            }
            catch (Exception e)
            {
                AddAction(TelemetryForceUpgradeInstallerActions.SendTelemetryAsyncTaskException);
                HelperMethods.LogMessage($"Exception from SendTelemetryAsync wrapper Task: {e}");
            }
        }

        /// <summary>
        /// Collects every value given for callingProcessId and silently drops those that are not
        /// integers. Example: values "123" and "abc" give [123]; with no such argument the list is
        /// empty.
        /// </summary>
        private static List<int> GetProcessIdFilters(string[] args)
        {
            var processIds = new List<int>();
            var processIdList = InstallationHelpers.GetArgValues("callingProcessId", args);
            foreach (var processIdStr in processIdList)
            {
                if (int.TryParse(processIdStr, out int processId))
                {
                    processIds.Add(processId);
                }
            }

            return processIds;
        }

        /// <summary>
        /// Reports a crash that escaped all other handlers as an Error event with a result detail
        /// of the form "-6/type/code". Example: a Win32Exception with native code 5 gives
        /// "-6/System.ComponentModel.Win32Exception/5".
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // UnhandledExceptionEventHandler is needed for FileNotFoundException when CommandLine referenced Helpers (it's no longer being referenced)
            if (!(args.ExceptionObject is Exception e)) return;

            string resultDetail = null;
            if (e is FileNotFoundException ex)
            {
                try
                {
                    HelperMethods.LogMessage($"Unhandled FileNotFoundException, file: {ex.FileName}");
                    // If _telemetryController is still null this throws before resultDetail is
                    // assigned; the empty catch then leaves resultDetail null for the event below.
                    _telemetryController.RecordException(new ServiceHelperFileNotFoundException("File: " + ex.FileName), typeof(ForceUpgrade));
                    const int serviceExitCode = -6;
                    resultDetail = $"{serviceExitCode}/{e.GetType()}/{e.HResult}";
                }
                catch
                {
                    // ignored
                }
            }
            else
            {
                // Handle non FileNotFoundException exceptions
                try
                {
                    HelperMethods.LogMessage($"Unhandled exception: {e}");
                    // As in the branch above, a null _telemetryController makes this throw, so
                    // resultDetail stays null.
                    _telemetryController.RecordException(e, typeof(ForceUpgrade));
                    const int serviceExitCode = -6;
                    if (e is Win32Exception win32Exception)
                    {
                        // For Win32Exception the native error code is used instead of HResult.
                        resultDetail = $"{serviceExitCode}/{win32Exception.GetType()}/{win32Exception.NativeErrorCode}";
                    }
                    else
                    {
                        resultDetail = $"{serviceExitCode}/{e.GetType()}/{e.HResult}";
                    }
                }
                catch
                {
                    // ignored
                }
            }

            // Send telemetry
            try
            {
                // The null-conditional skips this record when the failure happened before
                // ForceUpgradeMain created the controller.
                _telemetryController?.RecordException(new ForceUpgradeInitiated(), typeof(ForceUpgrade));

                // ReSharper disable AccessToStaticMemberViaDerivedType
                var tasks = new List<Task>
                {
                    _installationTelemetryController?.RecordEvent(TelemetryResource.ForceUpgrade, TelemetryAction.Error,
                        _sourceEnvironment, _toVersion, ((ulong)_actions).ToString(), resultDetail)
                };
                // ReSharper restore AccessToStaticMemberViaDerivedType
                // Wait for telemetry to record
                Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException exc)
            {
                // Each inner exception from the wait is logged separately.
                HelperMethods.LogMessage("The following exceptions have been thrown by WaitAll() in CurrentDomain_UnhandledException:");
                for (var j = 0; j < exc.InnerExceptions.Count; j++)
                {
                    HelperMethods.LogMessage(exc.InnerExceptions[j].ToString());
                }
            }
            catch (Exception handlerException)
            {
                // If _installationTelemetryController is null the task list holds a null entry;
                // Task.WaitAll then throws ArgumentException, which lands here and is logged.
                HelperMethods.LogMessage($"Exception in Unhandled exception handler: {handlerException}");
            }
            // ReSharper disable once RedundantJumpStatement
            return;
        }

        /// <summary>
        /// Same effect as the direct |= used elsewhere; Main and SendTelemetry set their flags
        /// through this method.
        /// </summary>
        private static void AddAction(TelemetryForceUpgradeInstallerActions newAction)
        {
            _actions |= newAction;
        }
    }
}
