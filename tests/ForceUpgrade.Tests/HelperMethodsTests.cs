/*
 * Checks three helpers directly: running and deleting an installer, the format and place of log
 * lines, and the machine-wide lock that lets only one caller run at a time.
 */
using DSAUninstaller;
using Intel.DSA.CommonCore.Models.Exceptions;
using Intel.DSA.CommonCore.Models.Telemetry;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ForceUpgrade.Tests
{
    public class HelperMethodsTests : TestEnvironment
    {
        [Fact]
        public void RunInstallerPassesItsSwitchesAndReturnsTheExitCode()
        {
            var argsFile = Path.Combine(NewFolder(), "args.txt");
            // The script writes the switches it receives to a file and exits 3, so argument order
            // and the passed-through exit code can both be checked.
            var installer = WriteScript("IDSAInstallerTest.exe", $"echo \"$@\" > \"{argsFile}\"\nexit 3");
            var details = new InstallationTelemetryDetails { CommandLineArgs = "dsaRequestInitiator=unknown" };

            Assert.Equal(3, HelperMethods.RunInstaller(installer, details, 4242));
            // The installer's own switches come first and CommandLineArgs follow.
            Assert.Equal("-install -q -norestart dsaRequestInitiator=unknown", File.ReadAllText(argsFile).Trim());
            Assert.Contains(4242, details.CallingProcessIdFilters);

            Assert.True(HelperMethods.DeleteInstaller(installer));
            Assert.False(File.Exists(installer));
            // Once the file is gone, RunInstaller reports the failure as a RunInstallException
            // wrapping the underlying error.
            var missingInstaller = Assert.Throws<RunInstallException>(() => HelperMethods.RunInstaller(installer, details));
            Assert.NotNull(missingInstaller.InnerException);
        }

        [Fact]
        public void LogLinesCarryTheirTimeAndGoToATimestampedFileNextToTheProgram()
        {
            HelperMethods.LogMessage("a logged line");

            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), Path.GetDirectoryName(LogFilePath));
            // SetLogFile inserts fourteen digits of time and eight random characters before the
            // extension of the name given in TestEnvironment.
            Assert.Matches(@"^ForceUpgrade\.Tests_\d{14}_[a-z0-9]{8}\.log$", Path.GetFileName(LogFilePath));
            Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d [+-]\d\d:\d\d\ta logged line$", File.ReadAllLines(LogFilePath).Last());
        }

        [Fact]
        public void ASecondCallerTimesOutWhileTheFirstHoldsTheLock()
        {
            var details = new InstallationTelemetryDetails();
            using (var holding = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                var first = Task.Run(() => HelperMethods.RunOnlyOneProcessOnComputer(details, _ =>
                {
                    holding.Set();
                    release.Wait();
                    return new InstallerBootstrapperResult { ExitCode = 7 };
                }));
                // Waiting here ensures the first call holds the lock before the second call tries
                // to take it.
                holding.Wait();

                // The second caller gives up with a TimeoutException instead of waiting for the
                // release; the first call's result of 7 afterwards shows it was unaffected.
                Assert.Throws<TimeoutException>(() => HelperMethods.RunOnlyOneProcessOnComputer(details, _ => null));
                release.Set();
                Assert.Equal(7, first.Result.ExitCode);
            }
        }
    }
}
