/*
 * Finds self-update installers: it builds random temp file names for saved installer and
 * update-service executables, lists matching files in the temp folder by wildcard, and finds
 * running installer processes. The running-process lists can leave out the current process, given
 * caller IDs, and the current process's parent and direct children, which are found through WMI
 * Win32_Process queries. The result of that search can be turned into a short detail string for
 * telemetry. Nearly every method catches its own exceptions and returns an empty list, null or
 * false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;

namespace Intel.DSA.CommonCore.Controllers.SelfUpdate
{
    public class SelfUpdateController
    {
        /// <summary>
        /// Returns a random file path to save as an installer
        /// </summary>
        public static string GetSavedInstallerRandomFilepath()
        {
            // Path.GetRandomFileName gives an 8.3 name such as k3j2x9ab.q1w; dropping the
            // extension leaves eight characters, so the path becomes e.g.
            // IDSAInstallerk3j2x9ab.exe in the temp folder, which GetDownloadedInstallerFiles
            // matches by pattern and GetRunningIdsaInstallers matches by process name prefix.
            var randomFileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
            var installerFilename = "IDSAInstaller*.exe".Replace("*", randomFileName);

            return Path.Combine(Path.GetTempPath(), installerFilename);
        }

        public static string GetUpdateServiceInstallerRandomFilepath()
        {
            // Same scheme with the IDSAUpdate prefix, so GetUpdateServiceInstallerFiles finds the
            // file later.
            var randomFileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
            var installerFilename = "IDSAUpdate*.exe".Replace("*", randomFileName);

            return Path.Combine(Path.GetTempPath(), installerFilename);
        }

        /// <summary>
        /// Returns the downloaded installer files found in the temp directory
        /// </summary>
        public static FileInfo[] GetDownloadedInstallerFiles()
        {
            var downloadedInstallerDir = GetDownloadedInstallerDir();
            var d = new DirectoryInfo(downloadedInstallerDir);

            // Only the top level of the temp folder is searched, and nothing here catches, so a
            // GetFiles failure reaches the caller.
            return d.GetFiles(GetDownloadedInstallerFilenamePattern());
        }

        public static FileInfo[] GetUpdateServiceInstallerFiles()
        {
            var downloadedInstallerDir = GetDownloadedInstallerDir();
            var d = new DirectoryInfo(downloadedInstallerDir);

            return d.GetFiles(GetUpdateServiceInstallerFilenamePattern());
        }


        public static List<Process> GetRunningIdsaInstallers()
        {
            var installerProcesses = new List<Process>();

            try
            {
                // A process matches by exact name ignoring case, or by the IDSAInstaller prefix
                // that the random saved file names carry; ProcessName has no .exe suffix. Any
                // failure while listing yields the empty list.
                installerProcesses = Process.GetProcesses()
                    .Where(p => p.ProcessName.Equals("Intel-Driver-and-Support-Assistant-Installer", StringComparison.OrdinalIgnoreCase) ||
                    p.ProcessName.StartsWith("IDSAInstaller", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch
            {

            }

            return installerProcesses;
        }

        /// <summary>
        /// Removes only processes whose ID equals the filter, so passing the current process ID
        /// leaves this process out.
        /// </summary>
        public static List<Process> GetFilteredRunningIdsaInstallers(int currentProcessIdFilter)
        {
            var filteredInstallers = new List<Process>();

            try
            {
                filteredInstallers = GetRunningIdsaInstallers()
                    .Where(p => currentProcessIdFilter != p.Id)
                    .ToList();
            }
            catch { }

            return filteredInstallers;
        }

        /// <summary>
        /// Also drops the listed caller IDs and any process that is the parent or a direct child of
        /// currentProcessIdFilter. Each remaining candidate costs up to two WMI queries through
        /// IsRelatedProcess. A null caller list makes the query throw, and the empty list is
        /// returned.
        /// </summary>
        public static List<Process> GetFilteredRunningIdsaInstallers(int currentProcessIdFilter, List<int> callingProcessIdFilters)
        {
            var filteredInstallers = new List<Process>();

            try
            {
                filteredInstallers = GetRunningIdsaInstallers()
                    .Where(p => p.Id != currentProcessIdFilter &&
                                !callingProcessIdFilters.Contains(p.Id) &&
                                !IsRelatedProcess(currentProcessIdFilter, p.Id))
                    .ToList();
            }
            catch { }

            return filteredInstallers;
        }

        /// <summary>
        /// Builds dsa plus one /version segment per process whose main module version can be read,
        /// e.g. two installers at 1.2 and 3.4 give dsa/1.2/3.4. An unreadable process adds nothing,
        /// an empty list gives other, and an exception, such as from a null list, gives ex/ plus
        /// its type name.
        /// </summary>
        public static string GetResultDetailsFromRunningIdsaInstallerProcesses(List<Process> runningIdsaInstallerProcesses)
        {
            try
            {
                if (runningIdsaInstallerProcesses.Count > 0)
                {
                    var resultDetails = new StringBuilder("dsa");
                    foreach (var idsaProcess in runningIdsaInstallerProcesses)
                    {
                        try
                        {
                            var version = idsaProcess.MainModule?.FileVersionInfo?.FileVersion;
                            if (version != null)
                            {
                                resultDetails.Append($"/{version}");
                            }
                        }
                        catch
                        {
                            // block ignore
                        }
                    }

                    return resultDetails.ToString();
                }
                return "other";
            }
            catch (Exception e)
            {
                return $"ex/{e.GetType()}";
            }
        }

        private static string GetDownloadedInstallerDir()
        {
            return Path.GetTempPath();
        }

        private static string GetDownloadedInstallerFilenamePattern()
        {
            return "IDSAInstaller*.exe";
        }

        private static string GetUpdateServiceInstallerFilenamePattern()
        {
            return "IDSAUpdate*.exe";
        }

        /// <summary>
        /// True when potentialRelatedId is the parent of currentProcessId or one of its direct
        /// children; grandchildren are not checked, and any error counts as unrelated.
        /// </summary>
        private static bool IsRelatedProcess(int currentProcessId, int potentialRelatedId)
        {
            try
            {
                return IsProcessParent(currentProcessId, potentialRelatedId) || IsProcessChild(currentProcessId, potentialRelatedId);
            }
            catch
            {
                // block ignore
            }
            return false;
        }

        private static bool IsProcessParent(int currentProcessId, int potentialParentId)
        {
            var actualParent = GetParentProcessId(currentProcessId);

            if (!actualParent.HasValue)
            {
                return false;
            }

            return actualParent.Value == potentialParentId;
        }

        /// <summary>
        /// Reads the ParentProcessId column from WMI and confirms that the parent still runs
        /// through Process.GetProcessById. A missing process, a parent that has exited or any query
        /// error gives null.
        /// </summary>
        public static int? GetParentProcessId(int processId)
        {
            try
            {
                using (var query = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId={processId}"))
                {
                    // WMI returns the ID boxed as uint, so it is unboxed as uint before the cast
                    // to int.
                    var parent = query.Get().OfType<ManagementObject>().Select(p => Process.GetProcessById((int)(uint)p["ParentProcessId"])).FirstOrDefault();

                    return parent?.Id;
                }
            }
            catch
            {
                // block ignore
            }
            return null;
        }

        private static bool IsProcessChild(int currentProcessId, int potentialChildId)
        {
            var children = GetChildProcesses(currentProcessId);

            if (children.Count == 0)
            {
                return false;
            }

            return children.Any(x => x.Id == potentialChildId);
        }

        /// <summary>
        /// Lists the direct children whose parent ID column equals processId. A child that is gone
        /// before GetProcessById is skipped, and a query failure returns what was collected so far.
        /// </summary>
        public static List<Process> GetChildProcesses(int processId)
        {
            var childProcesses = new List<Process>();

            try
            {
                using (ManagementObjectSearcher query = new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessID={processId}"))
                using (ManagementObjectCollection items = query.Get())
                {
                    foreach (ManagementObject item in items)
                    {
                        try
                        {
                            // Convert.ToInt32 accepts the boxed uint.
                            childProcesses.Add(Process.GetProcessById(Convert.ToInt32(item["ProcessID"])));
                        }
                        catch (ArgumentException)
                        {
                            // The child exited meanwhile; the others are still listed.
                        }
                    }
                }
            }
            catch
            {
                // block ignore
            }

            return childProcesses;
        }
    }
}
