/*
 * Checks where SelfUpdateController saves downloaded installers and how it filters the running
 * installer processes it finds.
 */
using Intel.DSA.CommonCore.Controllers.SelfUpdate;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ForceUpgrade.Tests
{
    public class SelfUpdateControllerTests : TestEnvironment
    {
        [Fact]
        public void TheSavedInstallerIsFoundAmongTheDownloadedOnes()
        {
            var installerPath = SelfUpdateController.GetSavedInstallerRandomFilepath();
            // An empty file is enough to be listed, and it is deleted afterwards so later tests do
            // not see it.
            File.WriteAllText(installerPath, "");
            try
            {
                Assert.Contains(installerPath, SelfUpdateController.GetDownloadedInstallerFiles().Select(file => file.FullName));
            }
            finally
            {
                File.Delete(installerPath);
            }
        }

        [Fact]
        public void RunningInstallersLeaveOutTheCurrentAndCallingProcesses()
        {
            var calling = StartProcessNamed("IDSAInstallerCall");
            var other = StartProcessNamed("IDSAInstallerOther");
            try
            {
                // The current process is excluded by its id and the calling one by the filter
                // list, so only the other sleep process remains.
                var running = SelfUpdateController.GetFilteredRunningIdsaInstallers(Process.GetCurrentProcess().Id, new List<int> { calling.Id });

                Assert.Equal(new[] { other.Id }, running.Select(process => process.Id));
            }
            finally
            {
                // Both sleep for 120 seconds, so they are killed here.
                calling.Kill();
                other.Kill();
            }
        }
    }
}
