/*
 * Checks UninstallController's pieces one at a time against registry state seeded by SeedInstalls:
 * each search that finds installs, the runners for bundle uninstallers and msiexec, the tray stop,
 * and the registry and folder cleanup. Each step is called directly, so a failure points at the
 * search or cleanup involved.
 */
using DSAUninstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ForceUpgrade.Tests
{
    public class UninstallControllerTests : TestEnvironment
    {
        private readonly UninstallController _uninstallController = new UninstallController();

        [Fact]
        public void FindsEachInstallTheWayWindowsRecordsIt()
        {
            SeedInstalls("/cache/bundle.exe");

            // Only the UpgradeCodes value that decodes as a packed GUID yields a product code.
            Assert.Equal(new[] { new Guid(MSI_PRODUCT_CODE) }, _uninstallController.GetProductCodesFromUpgradeCode());

            var bundleCodes = _uninstallController.GetDsaProductCodesViaUpgradeCodeSearch(out var cachePaths, out var bundleVersions);
            // Both bundles share the upgrade code; codes are compared uppercased and sorted
            // because their case and order are not fixed.
            Assert.Equal(new[] { BUNDLE_CODE, UNCACHED_BUNDLE_CODE }.OrderBy(code => code), bundleCodes.Select(code => code.ToUpper()).OrderBy(code => code));
            Assert.Equal(new[] { "/cache/bundle.exe" }, cachePaths);
            // Only the cached bundle has a path and version, so these lists hold one entry while
            // the code list holds two.
            Assert.Equal(new[] { "3.1.0" }, bundleVersions);

            var displayNameCodes = _uninstallController.SearchForProductCodesByDisplayName(out var displayVersions);
            Assert.Equal(new[] { MSI_PRODUCT_CODE, OLD_DISPLAY_NAME_CODE, DISPLAY_NAME_CODE }, displayNameCodes.Select(code => code.ToUpper()));
            // Versions line up with codes by index, with an empty string for entries that have no
            // DisplayVersion.
            Assert.Equal(new[] { "3.1.0.7", "", "" }, displayVersions);

            // Both Products keys are reported, the MSI product's as well as the orphaned one.
            Assert.Equal(new[] { MSI_PRODUCT_CODE, ORPHANED_PRODUCT_CODE }, _uninstallController.SearchForOrphanedProductCodes().Select(code => code.ToUpper()));

            var dependencies = _uninstallController.SearchForOrphanedDependentProductCodes(out var dependencyVersions);
            Assert.Equal(DEPENDENCY_KEY, dependencies.Single().ToUpper());
            Assert.Equal(new[] { "2.0.0" }, dependencyVersions);

            Assert.Equal(ORPHANED_PRODUCT_CODE_PACKED, _uninstallController.SearchForEncodedProductCodes(new List<string> { ORPHANED_PRODUCT_CODE }).Single().ToUpper());
            Assert.Equal(MSI_PRODUCT_CODE_PACKED, _uninstallController.SearchForEncodedProductCodesByPackageName().Single().ToUpper());
            // The input that is not a GUID is dropped, and the others keep their order.
            Assert.Equal(new[] { MSI_PRODUCT_CODE_PACKED, ORPHANED_PRODUCT_CODE_PACKED },
                _uninstallController.GetEncodedProductCodes(new List<string> { MSI_PRODUCT_CODE, ORPHANED_PRODUCT_CODE, "not a product code" }));
        }

        [Fact]
        public void RunsUninstallersAndReportsEachFailureWithItsVersion()
        {
            var bundle = WriteScript("bundle.exe", "exit 0");
            var failingBundle = WriteScript("failing-bundle.exe", "exit 5");

            // The result is false if any uninstaller fails; each failure pairs the exit code with
            // the version at the same index, so only the second script's 5 with 2.0.0 appears.
            Assert.False(_uninstallController.RunUninstallers(new List<string> { bundle, failingBundle }, new List<string> { "3.1.0", "2.0.0" }, out var failures));
            Assert.Equal(new[] { "Exit code: 5, version: 2.0.0" }, failures);

            // msiexec resolves through the PATH set in TestEnvironment, and an empty version list
            // is accepted.
            Assert.True(_uninstallController.UninstallProductCodesViaMsiExec(new List<string> { MSI_PRODUCT_CODE }, new List<string>(), out var msiFailures));
            Assert.Empty(msiFailures);
        }

        [Fact]
        public void StopTrayKillsEveryTrayProcess()
        {
            var tray = StartProcessNamed("DSATray");

            _uninstallController.StopTray();
            // StopTray has to end the named sleep process within five seconds.
            Assert.True(tray.WaitForExit(5000));
        }

        [Fact]
        public void RegistryCleanupRemovesWhatEachStepNames()
        {
            const string components = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\";
            SetValue(components + "0123456789ABCDEF0123456789ABCDEF", "", @"C:\Program Files (x86)\Intel\Driver and Support Assistant\DSATray.exe");
            SetValue(components + "FEDCBA9876543210FEDCBA9876543210", "", @"C:\Program Files (x86)\Other\Other.exe");
            // A component whose path lies in the product's program folder is enough for the check
            // to be true, even with no codes given.
            Assert.True(_uninstallController.InstallerRegistryKeysExist(new List<string>(), new List<string>()));

            SeedInstalls("/cache/bundle.exe");
            var productCodes = new List<string> { MSI_PRODUCT_CODE, DISPLAY_NAME_CODE, ORPHANED_PRODUCT_CODE, DEPENDENCY_KEY };
            var encodedProductCodes = _uninstallController.GetEncodedProductCodes(productCodes);
            _uninstallController.DeleteInstallerRegistryKeys(productCodes, encodedProductCodes);
            Assert.False(_uninstallController.InstallerRegistryKeysExist(productCodes, encodedProductCodes));
            Assert.False(KeyExists(PRODUCTS + MSI_PRODUCT_CODE_PACKED));
            // The component pointing at another program's folder survives the cleanup.
            Assert.True(KeyExists(components + "FEDCBA9876543210FEDCBA9876543210"));

            Assert.True(_uninstallController.ServiceKeysExist());
            _uninstallController.DeleteServiceRegistryKeys();
            Assert.False(_uninstallController.ServiceKeysExist());

            SetValue(DSA_KEY, "InstallationId", Guid.NewGuid().ToString());
            SetValue(DSA_KEY, "DsaVersion", "3.1.0");
            SetValue(DSA_KEY + @"\Settings", "DsaDirectory", "/dsa");
            SetValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "DSATray", "DSATray.exe");
            // Each step runs twice to show it also succeeds when its values and keys are already
            // gone.
            for (var run = 0; run < 2; run++)
            {
                _uninstallController.DeleteDsaRegistryValues();
                _uninstallController.DeleteTrayAutoStart();
                _uninstallController.DeleteDsaRegistrySettings();
            }
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var dsaKey = localMachine.OpenSubKey(DSA_KEY))
            using (var runKey = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                // InstallationId is the one value kept under DSA_KEY, while DsaVersion, the
                // Settings subkey and the tray's Run entry are removed.
                Assert.Equal(new[] { "InstallationId" }, dsaKey.GetValueNames());
                Assert.Empty(dsaKey.GetSubKeyNames());
                Assert.Empty(runKey.GetValueNames());
            }
        }

        [Fact]
        public void FolderCleanupDeletesOnlyTheProductsFiles()
        {
            var dsaDir = NewFolder();
            var keptFile = Path.Combine(dsaDir, "Data", "notes.txt");
            // Unix-style relative paths; each of these files is expected to be deleted, while
            // notes.txt is not.
            var productFiles = new[] { @"Data/data-en-us.zip", @"Logs/Service/Service2.log.3", @"Logs/Local/Tray12.log", @"Logs/Local/Installs/dd_NetFx_1.txt", @"Downloads/IDSA.exe" };
            foreach (var file in productFiles.Select(file => Path.Combine(dsaDir, file)).Concat(new[] { keptFile }))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "");
            }
            var downloadsRoot = NewFolder();
            Directory.CreateDirectory(Path.Combine(downloadsRoot, "Downloads", "3.1.0"));
            SetValue(DSA_KEY + @"\Settings", "DsaDirectory", dsaDir);
            SetValue(DSA_KEY + @"\Settings", "DownloadsDirectory", downloadsRoot);

            _uninstallController.CleanDsaDirectory();
            _uninstallController.CleanDownloadsDirectory();

            // Only the unlisted file survives, and Data stays as its parent while the emptied
            // folders are removed.
            Assert.Equal(new[] { keptFile }, Directory.GetFiles(dsaDir, "*", SearchOption.AllDirectories));
            Assert.Equal(new[] { Path.Combine(dsaDir, "Data") }, Directory.GetDirectories(dsaDir));
            // CleanDownloadsDirectory removes the whole Downloads folder under DownloadsDirectory,
            // leaving that root empty.
            Assert.Empty(Directory.GetFileSystemEntries(downloadsRoot));
        }
    }
}
