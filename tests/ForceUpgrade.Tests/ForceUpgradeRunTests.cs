using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ForceUpgrade.Tests
{
    public class ForceUpgradeRunTests : TestEnvironment
    {
        private const string UNINSTALL = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string BUNDLE_CODE = "{0B1C2D3E-4F50-6172-8394-A5B6C7D8E9F0}";
        private const string MSI_PRODUCT_CODE = "{11111111-2222-3333-4444-555555555555}";
        private const string DISPLAY_NAME_CODE = "{22222222-3333-4444-5555-666666666666}";
        private const string ORPHANED_PRODUCT_CODE = "{A1B2C3D4-E5F6-0718-293A-4B5C6D7E8F90}";
        private const string DEPENDENCY_KEY = "{44444444-5555-6666-7777-888888888888}";

        /// <summary>
        /// The run as the README starts it, against a machine holding every kind of install.
        /// </summary>
        [Fact]
        public void RemovesEveryInstallThenRunsTheEmbeddedInstaller()
        {
            var programDir = NewFolder();
            File.Copy(Path.Combine(RepoRoot, "src/ForceUpgrade/bin/Debug/net48/ForceUpgrade.exe"), Path.Combine(programDir, "ForceUpgrade.exe"));
            var bundlePath = Path.Combine(NewFolder(), "Intel-Driver-and-Support-Assistant-Bundle.exe");
            File.Copy(Path.Combine(RepoRoot, "stubs/EmbeddedInstaller/bin/Debug/net48/EmbeddedInstaller.exe"), bundlePath);
            var workingDir = NewFolder();
            Directory.CreateDirectory(Path.Combine(workingDir, "Intel", "Driver and Support Assistant"));
            Directory.CreateDirectory(Path.Combine(workingDir, "Intel Driver and Support Assistant"));

            SetValue(UNINSTALL + BUNDLE_CODE, "BundleUpgradeCode", new[] { "{E220B4DB-8AE5-49E2-90EA-BF47D7E813D0}" }, RegistryValueKind.MultiString);
            SetValue(UNINSTALL + BUNDLE_CODE, "BundleCachePath", bundlePath);
            SetValue(@"SOFTWARE\Classes\Installer\UpgradeCodes\BD4B022E5EA82E9409AEFB747D8E310D", "11111111222233334444555555555555", "");
            SetValue(@"SOFTWARE\Classes\Installer\Products\11111111222233334444555555555555", "ProductName", "Intel Driver && Support Assistant");
            SetValue(UNINSTALL + DISPLAY_NAME_CODE, "DisplayName", "Intel® Driver & Support Assistant");
            SetValue(@"SOFTWARE\Classes\Installer\Products\4D3C2B1A6F5E817092A3B4C5D6E7F809", "ProductName", ". . .");
            SetValue(@"SOFTWARE\Classes\Installer\Dependencies\" + DEPENDENCY_KEY, "DisplayName", ". . .");
            SetValue(@"SYSTEM\CurrentControlSet\Services\DSAService", "Start", 2, RegistryValueKind.DWord);
            SetValue(@"SYSTEM\CurrentControlSet\Services\DSAUpdateService", "Start", 2, RegistryValueKind.DWord);
            var runningInstaller = StartProcessNamed("IDSAInstallerOld");

            var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(programDir, "ForceUpgrade.exe")}\" callingProcessId=abc")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDir
            };
            startInfo.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(RepoRoot, "stubs/kernel32/libkernel32.so");
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(RepoRoot, "stubs/msiexec") + ":" + startInfo.EnvironmentVariables["PATH"];
            string output;
            using (var forceUpgrade = Process.Start(startInfo))
            {
                output = forceUpgrade.StandardOutput.ReadToEnd();
                forceUpgrade.WaitForExit();
                Assert.Equal(0, forceUpgrade.ExitCode);
            }

            Assert.Contains("EmbeddedInstaller stand-in ran with: /uninstall /quiet /log", output);
            foreach (var productCode in new[] { MSI_PRODUCT_CODE, DISPLAY_NAME_CODE, ORPHANED_PRODUCT_CODE, DEPENDENCY_KEY })
            {
                Assert.Contains($"msiexec.exe /x {productCode} /quiet".ToLower(), output.ToLower());
            }
            Assert.Contains("EmbeddedInstaller stand-in ran with: -install -q -norestart", output);
            Assert.True(runningInstaller.WaitForExit(5000));
            Assert.False(KeyExists(@"SYSTEM\CurrentControlSet\Services\DSAService"));
            Assert.False(KeyExists(@"SYSTEM\CurrentControlSet\Services\DSAUpdateService"));
            Assert.False(Directory.Exists(Path.Combine(workingDir, "Intel", "Driver and Support Assistant")));
            Assert.False(Directory.Exists(Path.Combine(workingDir, "Intel Driver and Support Assistant")));

            var log = File.ReadAllText(Directory.GetFiles(programDir, "Intel®_Driver_&_Support_Assistant_Force_Upgrade_*.log").Single());
            var extractedInstaller = log.Split('\n').Single(line => line.Contains("Deleted extracted installer")).Split(' ').Last().Trim();
            Assert.False(File.Exists(extractedInstaller));
            Assert.EndsWith("Exited 0", log.Trim());
            Assert.Contains(Directory.GetFiles(EventLogPath, "*", SearchOption.AllDirectories).Select(File.ReadAllText),
                entry => entry.Contains("Type: ForceUpgrade.ForceUpgrade; Exception: ForceUpgrade.Telemetry.ForceUpgradeInitiated"));
        }
    }
}
