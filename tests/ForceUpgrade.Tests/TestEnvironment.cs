/*
 * Shared base for the tests that touch the registry, processes or files. Its static constructor
 * runs once, before any test uses the type, and its instance constructor runs before every test,
 * so each test starts from an empty registry and seeds only the keys it needs through SetValue or
 * SeedInstalls. Helpers create unique folders, shell scripts and named sleep processes under
 * TempRoot.
 */
using DSAUninstaller;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share one registry and one log file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForceUpgrade.Tests
{
    /// <summary>
    /// Points Mono's registry and event log at fresh temporary folders before any test touches
    /// them, puts the msiexec stand-in on PATH, and empties the registry before each test.
    /// </summary>
    public abstract class TestEnvironment
    {
        public const string DSA_KEY = @"SOFTWARE\Intel\Driver and Support Assistant";
        public const string UNINSTALL = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        public const string PRODUCTS = @"SOFTWARE\Classes\Installer\Products\";
        public const string SERVICES = @"SYSTEM\CurrentControlSet\Services\";
        public const string BUNDLE_CODE = "{0B1C2D3E-4F50-6172-8394-A5B6C7D8E9F0}";
        public const string UNCACHED_BUNDLE_CODE = "{5E6F7A8B-9C0D-1E2F-3A4B-5C6D7E8F9A0B}";
        public const string MSI_PRODUCT_CODE = "{11111111-2222-3333-4444-555555555555}";
        /// <summary>
        /// Packed by the rule RulesTests checks; every group here reads the same when reversed or
        /// swapped, so the packed form is just the digits without hyphens.
        /// </summary>
        public const string MSI_PRODUCT_CODE_PACKED = "11111111222233334444555555555555";
        public const string DISPLAY_NAME_CODE = "{22222222-3333-4444-5555-666666666666}";
        public const string OLD_DISPLAY_NAME_CODE = "{77777777-8888-9999-AAAA-BBBBBBBBBBBB}";
        public const string ORPHANED_PRODUCT_CODE = "{A1B2C3D4-E5F6-0718-293A-4B5C6D7E8F90}";
        /// <summary>
        /// Trace: A1B2C3D4 reverses to 4D3C2B1A, E5F6 to 6F5E, 0718 to 8170, 293A to 92A3, and
        /// 4B5C6D7E8F90 swaps pairwise to B4C5D6E7F809.
        /// </summary>
        public const string ORPHANED_PRODUCT_CODE_PACKED = "4D3C2B1A6F5E817092A3B4C5D6E7F809";
        public const string DEPENDENCY_KEY = "{44444444-5555-6666-7777-888888888888}";
        /// <summary>
        /// A new GUID for each test run keeps that run's registry, event log and folders apart.
        /// </summary>
        protected static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "ForceUpgrade.Tests." + Guid.NewGuid().ToString("N"));
        protected static readonly string RegistryPath = Path.Combine(TempRoot, "registry");
        protected static readonly string EventLogPath = Path.Combine(TempRoot, "eventlog");
        protected static readonly string LogFilePath;

        static TestEnvironment()
        {
            // These must be set before Mono first opens its registry or event log, hence the
            // static constructor; PATH also reaches every child process the tests start.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogPath);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs/msiexec") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // SetLogFile returns the timestamped path it actually uses, which tests read back.
            LogFilePath = HelperMethods.SetLogFile("ForceUpgrade.Tests.log");
        }

        protected TestEnvironment()
        {
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // Every top-level key under the 64-bit local machine view is deleted, so each test
                // starts from an empty hive.
                foreach (var subKeyName in localMachine.GetSubKeyNames())
                {
                    localMachine.DeleteSubKeyTree(subKeyName);
                }
            }
        }

        protected static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up from the test binaries until a folder holds the solution file, which
                // must exist in some ancestor.
                while (!File.Exists(Path.Combine(dir.FullName, "ForceUpgrade.slnx")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        protected static void SetValue(string keyPath, string valueName, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = localMachine.CreateSubKey(keyPath))
            {
                // CreateSubKey also creates missing parent keys; kind lets callers write string
                // arrays and DWORDs as well as strings.
                key.SetValue(valueName, value, kind);
            }
        }

        /// <summary>
        /// Records installs of the product the way Windows does: two bundles, an MSI product,
        /// Uninstall entries under each display name, orphaned Products and Dependencies keys, an
        /// installer component, and the two services.
        /// </summary>
        protected static void SeedInstalls(string bundleCachePath)
        {
            // Of the two upgrade codes, the second is the one whose packed form keys the
            // UpgradeCodes entry below.
            SetValue(UNINSTALL + BUNDLE_CODE, "BundleUpgradeCode", new[] { "{5F6A7B8C-0000-0000-0000-000000000000}", "{E220B4DB-8AE5-49E2-90EA-BF47D7E813D0}" }, RegistryValueKind.MultiString);
            SetValue(UNINSTALL + BUNDLE_CODE, "BundleCachePath", bundleCachePath);
            SetValue(UNINSTALL + BUNDLE_CODE, "BundleVersion", "3.1.0");
            // This bundle matches by upgrade code but has no cache path or version, so the lists
            // built from those values come out shorter than the code list.
            SetValue(UNINSTALL + UNCACHED_BUNDLE_CODE, "BundleUpgradeCode", new[] { "{E220B4DB-8AE5-49E2-90EA-BF47D7E813D0}" }, RegistryValueKind.MultiString);
            SetValue(@"SOFTWARE\Classes\Installer\UpgradeCodes\BD4B022E5EA82E9409AEFB747D8E310D", MSI_PRODUCT_CODE_PACKED, "");
            // A value name that is not a packed GUID, which product code lookup has to skip.
            SetValue(@"SOFTWARE\Classes\Installer\UpgradeCodes\BD4B022E5EA82E9409AEFB747D8E310D", "NotAPackedGuid", "");
            SetValue(PRODUCTS + MSI_PRODUCT_CODE_PACKED, "ProductName", "Intel Driver && Support Assistant");
            SetValue(PRODUCTS + MSI_PRODUCT_CODE_PACKED + @"\SourceList", "PackageName", "Intel Driver and Support Assistant Installer.msi");
            SetValue(UNINSTALL + MSI_PRODUCT_CODE, "DisplayName", "Intel Driver && Support Assistant");
            SetValue(UNINSTALL + MSI_PRODUCT_CODE, "DisplayVersion", "3.1.0.7");
            SetValue(UNINSTALL + DISPLAY_NAME_CODE, "DisplayName", "Intel® Driver & Support Assistant");
            // Entries named this way are expected back from the display-name and orphaned-product
            // searches in UninstallControllerTests.
            SetValue(UNINSTALL + OLD_DISPLAY_NAME_CODE, "DisplayName", ". . .");
            SetValue(PRODUCTS + ORPHANED_PRODUCT_CODE_PACKED, "ProductName", ". . .");
            SetValue(PRODUCTS + ORPHANED_PRODUCT_CODE_PACKED + @"\SourceList\Net", "1", $@"C:\ProgramData\Package Cache\{ORPHANED_PRODUCT_CODE}v2.0\");
            SetValue(@"SOFTWARE\Classes\Installer\Dependencies\" + DEPENDENCY_KEY, "DisplayName", "Intel® Driver & Support Assistant");
            SetValue(@"SOFTWARE\Classes\Installer\Dependencies\" + DEPENDENCY_KEY, "Version", "2.0.0");
            // Start 2 as a DWORD is the value Windows uses for automatic services.
            SetValue(SERVICES + "DSAService", "Start", 2, RegistryValueKind.DWord);
            SetValue(SERVICES + "DSAUpdateService", "Start", 2, RegistryValueKind.DWord);
        }

        protected static bool KeyExists(string keyPath)
        {
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = localMachine.OpenSubKey(keyPath))
            {
                // OpenSubKey returns null for a missing key.
                return key != null;
            }
        }

        protected static string NewFolder()
        {
            // Each folder is a new GUID-named directory under TempRoot, so tests never share
            // files.
            return Directory.CreateDirectory(Path.Combine(TempRoot, Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Writes an executable shell script that runs body.
        /// </summary>
        protected static string WriteScript(string name, string body)
        {
            var path = Path.Combine(NewFolder(), name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Waiting for chmod makes the script executable before its path is returned.
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
            return path;
        }

        /// <summary>
        /// Starts a long sleep under the given process name.
        /// </summary>
        protected static Process StartProcessNamed(string name)
        {
            var path = Path.Combine(NewFolder(), name);
            // The copy gives the process the chosen file name, so name-based process lookups see
            // it under that name; 120 seconds outlasts any test.
            File.Copy("/bin/sleep", path);
            return Process.Start(new ProcessStartInfo(path, "120") { UseShellExecute = false });
        }
    }
}
