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
    /// them, and empties the registry before each test.
    /// </summary>
    public abstract class TestEnvironment
    {
        public const string DSA_KEY = @"SOFTWARE\Intel\Driver and Support Assistant";
        protected static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "ForceUpgrade.Tests." + Guid.NewGuid().ToString("N"));
        protected static readonly string RegistryPath = Path.Combine(TempRoot, "registry");
        protected static readonly string EventLogPath = Path.Combine(TempRoot, "eventlog");
        protected static readonly string LogFilePath;

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogPath);
            LogFilePath = HelperMethods.SetLogFile("ForceUpgrade.Tests.log");
        }

        protected TestEnvironment()
        {
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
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
                key.SetValue(valueName, value, kind);
            }
        }

        protected static bool KeyExists(string keyPath)
        {
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = localMachine.OpenSubKey(keyPath))
            {
                return key != null;
            }
        }

        protected static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(TempRoot, Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Writes an executable shell script that runs body.
        /// </summary>
        protected static string WriteScript(string name, string body)
        {
            var path = Path.Combine(NewFolder(), name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
            return path;
        }

        /// <summary>
        /// Starts a long sleep under the given process name.
        /// </summary>
        protected static Process StartProcessNamed(string name)
        {
            var path = Path.Combine(NewFolder(), name);
            File.Copy("/bin/sleep", path);
            return Process.Start(new ProcessStartInfo(path, "120") { UseShellExecute = false });
        }
    }
}
