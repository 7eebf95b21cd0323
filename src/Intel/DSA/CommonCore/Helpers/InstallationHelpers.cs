using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace Intel.DSA.CommonCore.Helpers
{
    /// <summary>
    /// Helpers shared by the installers: DLL search hardening, exit code rules and arg parsing.
    /// </summary>
    public static class InstallationHelpers
    {
        private const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x800;
        private const int ERROR_DISK_FULL = 112;
        private const int ERROR_DISK_FULL_HRESULT = unchecked((int)0x80070070);
        private const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetDefaultDllDirectories(uint directoryFlags);

        /// <summary>
        /// Limits the DLL search of this process to System32.
        /// </summary>
        /// <returns>Null on success, else the Win32 error as an exception.</returns>
        public static Win32Exception SetDefaultDllDirectoriesToSystem32Search()
        {
            if (SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_SYSTEM32))
            {
                return null;
            }

            return new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Success, including the two codes that ask for or start a reboot.
        /// </summary>
        public static bool IsInstallerSuccessExitCode(int exitCode)
        {
            return exitCode == 0 || exitCode == ERROR_SUCCESS_REBOOT_INITIATED || exitCode == ERROR_SUCCESS_REBOOT_REQUIRED;
        }

        /// <summary>
        /// ERROR_DISK_FULL, plain or in HRESULT form.
        /// </summary>
        public static bool IsDiskFullExitCode(int exitCode)
        {
            return exitCode == ERROR_DISK_FULL || exitCode == ERROR_DISK_FULL_HRESULT;
        }

        /// <summary>
        /// The value of the first arg written name=value, the name compared ignoring case; null
        /// when there is none.
        /// </summary>
        public static string GetArgValue(string name, string[] args)
        {
            return GetArgValues(name, args).FirstOrDefault();
        }

        /// <summary>
        /// Every value of the args written name=value, in order.
        /// </summary>
        public static List<string> GetArgValues(string name, string[] args)
        {
            var prefix = name + "=";
            return args.Where(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(arg => arg.Substring(prefix.Length))
                .ToList();
        }
    }
}
