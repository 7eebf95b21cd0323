namespace DSAUninstaller
{
    using Intel.DSA.CommonCore.Helpers;
    using Intel.DSA.CommonCore.Models.Exceptions;
    using Intel.DSA.CommonCore.Models.Telemetry;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Holds methods for logging, running installers with a single process per machine, and deleting installers.
    /// </summary>
    public static class HelperMethods
    {
        /// <summary>
        /// Stays null until SetLogFile is called; while it is null, LogMessage writes to the
        /// console instead of a file.
        /// </summary>
        private static string _logFilePath;

        /// <summary>
        /// Sets the log file path, adding a timestamp and a random string to the file name.
        /// </summary>
        /// <param name="fileName">The file name of the log file to use.</param>
        /// <returns>The updated log file path and name.</returns>
        public static string SetLogFile(string fileName)
        {
            // GetRandomFileName gives a name like "abcdefgh.xyz", so this keeps an 8-character
            // suffix. Two runs that start in the same second still get separate files.
            string randomString = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
            // For example, "install.log" becomes "install_<yyyyMMddHHmmss>_<random>.log". The
            // original extension is kept at the end.
            fileName = string.Format("{0}_{1:yyyyMMddHHmmss}_{2}{3}", Path.GetFileNameWithoutExtension(fileName), DateTime.Now, randomString, Path.GetExtension(fileName));
            // The file goes next to the executable (the base directory), not in the current
            // working directory.
            _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            return _logFilePath;
        }

        /// <summary>
        /// Logs the message to the log file if one is set; otherwise writes it to the console.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void LogMessage(string message)
        {
            try
            {
                var now = DateTime.Now;

                // K appends the local UTC offset, so log lines stay comparable across time zones.
                // A tab separates the timestamp from the text.
                var updatedMessage = $"{now:MM/dd/yyyy HH:mm:ss K}\t{message}";

                if (_logFilePath != null)
                {
                    // Each call opens, appends to and closes the file, and creates it if it is
                    // missing. No handle is held between messages.
                    File.AppendAllText(_logFilePath, updatedMessage + Environment.NewLine);
                    TraceWriteLineWrapper(updatedMessage);
                }
                else
                {
                    TraceWriteLineWrapper(updatedMessage);
                    Console.WriteLine(updatedMessage);
                }
            }
            catch (Exception ex)
            {
                // If the formatted write fails, the raw message and the error both go to the
                // console without a timestamp.
                TraceWriteLineWrapper(message);
                TraceWriteLineWrapper($"Trying to write the previous message failed with {ex}");
                Console.WriteLine(message);
                Console.WriteLine($"Trying to write the previous message failed with {ex}");
            }
        }

        /// <summary>
        /// Placeholder for trace output; currently does nothing.
        /// </summary>
        /// <param name="message">The message to trace.</param>
        private static void TraceWriteLineWrapper(string message)
        {
        }

        /// <summary>
        /// Deletes the installer after it has run.
        /// </summary>
        /// <param name="installerFilepath">The path and name of the installer EXE file to delete.</param>
        /// <returns>Returns true if the file is deleted or the file no longer exists; returns false if not.</returns>
        public static bool DeleteInstaller(string installerFilepath)
        {
            // A null path is treated as nothing to delete, which counts as success.
            if (installerFilepath == null)
            {
                return true;
            }

            // Any failure, such as a locked file or denied access, is reported as false rather
            // than thrown.
            try
            {
                if (InstallerExists(installerFilepath))
                {
                    File.Delete(installerFilepath);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs only one process on a computer at a time.
        /// </summary>
        /// <param name="installationTelemetryDetails">The telemetry actions/details to track.</param>
        /// <param name="main">The main method of the calling EXE, where the actions are performed.</param>
        /// <returns>The InstallerBootstrapperResult returned by the main method.</returns>
        public static InstallerBootstrapperResult RunOnlyOneProcessOnComputer(InstallationTelemetryDetails installationTelemetryDetails, Func<InstallationTelemetryDetails, InstallerBootstrapperResult> main)
        {
            // The lock name comes from the GuidAttribute of the assembly that contains this class.
            // That attribute must be present, or GetValue(0) throws.
            GuidAttribute attribute = (GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0);
            string uniqueId = attribute.Value;
            // The "Global\" prefix makes the mutex visible across all logon sessions, so the lock
            // is per machine, not per user session. The result looks like "Global\{<guid>}".
            string appMutexName = $"Global\\{{{uniqueId}}}";
            // Everyone gets full control, so processes running under other accounts can open the
            // existing mutex instead of failing with access denied.
            var mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexAccessRule);

            // The mutex is not owned at creation; ownership is taken only through WaitOne.
            // createdNew records whether this process created it.
            using (Mutex mutex = new Mutex(false, appMutexName, out bool createdNew, mutexSecurity))
            {
                bool gotMutex = false;
                try
                {
                    try
                    {
                        // Waits at most 10 seconds (10,000 ms) for another instance to finish.
                        gotMutex = mutex.WaitOne(10_000, false);
                        if (!gotMutex)
                        {
                            // This throws a separate exception type when this process created the
                            // mutex yet still timed out. Otherwise another running instance holds
                            // it.
                            if (createdNew)
                            {
                                throw new NewMutexTimeoutException();
                            }

                            throw new TimeoutException();
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // The mutex was abandoned, but processing continues - we now own the mutex
                        gotMutex = true;
                    }

                    // main runs while the mutex is held. Exceptions from main propagate to the
                    // caller after the finally block releases the mutex.
                    InstallerBootstrapperResult installerResult = main(installationTelemetryDetails);
                    return installerResult;
                }
                finally
                {
                    // Release happens only when the mutex is owned, because ReleaseMutex throws
                    // when the caller does not own it.
                    if (gotMutex)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Determines if the EXE file exists, which does not mean it will be valid to install.
        /// </summary>
        /// <param name="installerFilepath">The EXE file to check if it exists.</param>
        /// <returns>True if the file exists; False if not.</returns>
        private static bool InstallerExists(string installerFilepath)
        {
            return File.Exists(installerFilepath);
        }

        /// <summary>
        /// Runs the downloaded file as a process and gets the exit code.
        /// </summary>
        /// <param name="installerPath">The path to the downloaded EXE.</param>
        /// <param name="installationTelemetryDetails">The telemetry actions/details to track.</param>
        /// <returns>An integer of the exit code from the RunInstaller process.</returns>
        public static int RunInstaller(string installerPath, InstallationTelemetryDetails installationTelemetryDetails)
        {
            return RunInstallerInternal(installerPath, installationTelemetryDetails);
        }

        /// <summary>
        /// Runs the downloaded file as a process and gets the exit code.
        /// </summary>
        /// <param name="installerPath">The path to the downloaded EXE.</param>
        /// <param name="installationTelemetryDetails">The telemetry actions/details to track.</param>
        /// <param name="currentProcessId">The process ID of the bootstrapper EXE.</param>
        /// <returns>An integer of the exit code from the RunInstaller process.</returns>
        public static int RunInstaller(string installerPath, InstallationTelemetryDetails installationTelemetryDetails, int currentProcessId)
        {
            // This changes the caller's telemetry object before the run. Unlike the other
            // overload, it needs a non-null installationTelemetryDetails.
            installationTelemetryDetails.CallingProcessIdFilters.Add(currentProcessId);
            return RunInstallerInternal(installerPath, installationTelemetryDetails);
        }

        /// <summary>
        /// Runs the downloaded file as a process and gets the exit code.
        /// </summary>
        /// <param name="installerPath">The path to the downloaded EXE.</param>
        /// <param name="installationTelemetryDetails">The telemetry actions/details to track.</param>
        /// <returns>An integer of the exit code from the RunInstaller process, or -2 if the process did not start.</returns>
        private static int RunInstallerInternal(string installerPath, InstallationTelemetryDetails installationTelemetryDetails)
        {
            // The silent, no-restart switches always come first. Any caller arguments follow,
            // separated by one space.
            StringBuilder installerProcessArgs = new StringBuilder("-install -q -norestart");
            if (installationTelemetryDetails != null && !string.IsNullOrEmpty(installationTelemetryDetails.CommandLineArgs))
            {
                installerProcessArgs.Append(" " + installationTelemetryDetails.CommandLineArgs);
            }

            try
            {
                using (Process installerProcess = new Process())
                {
                    installerProcess.StartInfo.FileName = installerPath;
                    installerProcess.StartInfo.Arguments = installerProcessArgs.ToString();

                    // A false return from Start means no new process was started; this is reported
                    // as -2, not as an exception.
                    if (!installerProcess.Start())
                    {
                        return -2;
                    }

                    // This blocks with no timeout until the installer exits.
                    installerProcess.WaitForExit();
                    return installerProcess.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // Any failure to start or wait, such as a missing file, reaches the caller as
                // RunInstallException with the cause inside.
                throw new RunInstallException(ex);
            }
        }
    }
}
