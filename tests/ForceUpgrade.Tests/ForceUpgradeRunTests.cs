/*
 * Runs the built program end to end as a child Mono process against a seeded registry, then checks
 * its console output, log file, event log, registry and folders. The program's assembly is copied
 * into its own folder so its timestamped log lands there. Its embedded installer resource is also
 * written out as the cached bundle, so one executable answers both the bundle uninstall and the
 * final install.
 */
using DSAUninstaller;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ForceUpgrade.Tests
{
    public class ForceUpgradeRunTests : TestEnvironment
    {
        /// <summary>
        /// The run as the README starts it, against a machine holding every kind of install.
        /// </summary>
        [Fact]
        public void RemovesEveryInstallThenRunsTheEmbeddedInstaller()
        {
            var programDir = NewFolder();
            var program = typeof(HelperMethods).Assembly;
            File.Copy(program.Location, Path.Combine(programDir, "ForceUpgrade.exe"));
            // SeedInstalls records this file as the bundle's cache path, which is why the bundle's
            // /uninstall run prints the same banner as the final install.
            var bundlePath = Path.Combine(NewFolder(), "Intel-Driver-and-Support-Assistant-Bundle.exe");
            using (var installer = program.GetManifestResourceStream("Intel-Driver-and-Support-Assistant-Embedded-Installer.exe"))
            using (var bundle = File.Create(bundlePath))
            {
                installer.CopyTo(bundle);
            }
            var workingDir = NewFolder();
            // Both folders sit under the child's working directory, where the run's folder cleanup
            // is expected to remove them.
            Directory.CreateDirectory(Path.Combine(workingDir, "Intel", "Driver and Support Assistant"));
            Directory.CreateDirectory(Path.Combine(workingDir, "Intel Driver and Support Assistant"));

            SeedInstalls(bundlePath);
            // Its name alone makes it count as an already running installer, and the log must
            // report exactly one kill.
            var runningInstaller = StartProcessNamed("IDSAInstallerOld");

            // callingProcessId carries a non-numeric value here, and the run must still exit 0.
            var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(programDir, "ForceUpgrade.exe")}\" callingProcessId=abc")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDir
            };
            // These variables are set only for the child: the preload library goes into its Mono
            // process, and the msiexec folder comes first on its PATH.
            startInfo.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(RepoRoot, "stubs/kernel32/libkernel32.so");
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(RepoRoot, "stubs/msiexec") + ":" + startInfo.EnvironmentVariables["PATH"];
            string output;
            using (var forceUpgrade = Process.Start(startInfo))
            {
                // Output is read to the end before waiting, so a full redirected pipe cannot stall
                // the child while the test waits.
                output = forceUpgrade.StandardOutput.ReadToEnd();
                forceUpgrade.WaitForExit();
                Assert.Equal(0, forceUpgrade.ExitCode);
            }

            Assert.Contains("EmbeddedInstaller stand-in ran with: /uninstall /quiet /log", output);
            foreach (var productCode in new[] { MSI_PRODUCT_CODE, DISPLAY_NAME_CODE, OLD_DISPLAY_NAME_CODE, ORPHANED_PRODUCT_CODE, DEPENDENCY_KEY })
            {
                // Both sides are lowercased because product codes may be logged in a different
                // case than the constants.
                Assert.Contains($"msiexec.exe /x {productCode} /quiet".ToLower(), output.ToLower());
            }
            Assert.Contains("EmbeddedInstaller stand-in ran with: -install -q -norestart", output);
            Assert.True(runningInstaller.WaitForExit(5000));
            Assert.False(KeyExists(SERVICES + "DSAService"));
            Assert.False(KeyExists(SERVICES + "DSAUpdateService"));
            Assert.False(Directory.Exists(Path.Combine(workingDir, "Intel", "Driver and Support Assistant")));
            Assert.False(Directory.Exists(Path.Combine(workingDir, "Intel Driver and Support Assistant")));

            var log = File.ReadAllText(Directory.GetFiles(programDir, "Intel®_Driver_&_Support_Assistant_Force_Upgrade_*.log").Single());
            // The path is the last space-separated word of that log line; Trim drops a trailing
            // carriage return.
            var extractedInstaller = log.Split('\n').Single(line => line.Contains("Deleted extracted installer")).Split(' ').Last().Trim();
            Assert.False(File.Exists(extractedInstaller));
            Assert.Contains("Killed 1 already running IDSA installers", log);
            // A failed telemetry send is only logged, and the run still ends with exit code 0.
            Assert.Contains("InstallationTelemetryController: Failed to record event", log);
            Assert.EndsWith("Exited 0", log.Trim());
            // The local event log keeps entries as files under EventLogPath, so every file is
            // searched for the one naming the initiated-run type.
            Assert.Contains(Directory.GetFiles(EventLogPath, "*", SearchOption.AllDirectories).Select(File.ReadAllText), entry => entry.Contains("Source: DSAService")
                && entry.Contains("Version: 1.0.0.0; Type: ForceUpgrade.ForceUpgrade; Exception: ForceUpgrade.Telemetry.ForceUpgradeInitiated"));
        }
    }
}
