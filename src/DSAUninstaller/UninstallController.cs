/*
 * Finds every trace of the installed product in the Windows registry and on disk, then removes
 * them: services, the tray process, installer bundles, Windows Installer products, registry keys
 * and values, and data, log and download folders. Product codes are found by several independent
 * searches: bundle upgrade code, display name, packed codes under the Installer Products key, and
 * dependency keys. The version lists that come with them stay index-aligned so that failure
 * messages can name a version. The caller picks the order. Stopping the services and tray, then
 * running the uninstallers, then deleting registry keys and folders is what the helper methods
 * assume. Nearly every step catches and logs its own exceptions, so a failure in one cleanup step
 * does not stop the next.
 */
using Intel.DSA.CommonCore.Controllers.Computer;
using Intel.DSA.CommonCore.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace DSAUninstaller
{
    /// <summary>
    /// Holds the registry controller used by every registry lookup and deletion. The search methods
    /// return lists that the caller passes back into the uninstall and delete methods.
    /// </summary>
    public class UninstallController
    {
        private const string DSA_UPGRADE_CODE = "{e220b4db-8ae5-49e2-90ea-bf47d7e813d0}";
        /// <summary>
        /// Parsed once per instance from the braced string constant. It is used both to look up
        /// product codes and, in packed form, to name the UpgradeCodes keys to delete.
        /// </summary>
        private readonly Guid DSA_UPGRADE_CODE_GUID = new Guid(DSA_UPGRADE_CODE);
        /// <summary>
        /// On a 64-bit OS the uninstall entries of 32-bit programs live under the WOW6432Node view,
        /// so the search methods choose this path there and the plain path otherwise.
        /// </summary>
        private const string UNINSTALL_PATH_32_BIT_PROGRAMS = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string UNINSTALL_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Subkeys of this key are named with plain product codes. The same prefix is used both
        /// when searching for dependent products and when deleting their keys.
        /// </summary>
        public const string DEPENDENT_INSTALLERS_PATH_PREFIX = @"SOFTWARE\Classes\Installer\Dependencies";
        /// <summary>
        /// Subkeys of this key are named with packed (encoded) product codes rather than braced
        /// GUIDs. Searches under it therefore return encoded codes, which must be decoded before
        /// they can be passed to MsiExec.
        /// </summary>
        public const string PRODUCT_INSTALLERS_PATH_PREFIX = @"SOFTWARE\Classes\Installer\Products\";
        private const string PRODUCT_INSTALLERS_PATH_SUFFIX = @"\SourceList\Net";
        private const string PRODUCT_INSTALLERS_PATH_SUFFIX_SOURCELIST = @"\SourceList\";
        /// <summary>
        /// Passed as the value name in the SourceList\Net search done by
        /// SearchForEncodedProductCodes, with the product codes as the values to match.
        /// </summary>
        private const string PRODUCT_PACKAGE_CACHE_VALUE = "1";
        private const string DISPLAY_NAME = "DisplayName";
        private const string PRODUCT_NAME = "ProductName";
        private const string IDSA_PACKAGE_NAME = "Intel Driver and Support Assistant Installer.msi";
        private const string IDSA_DISPLAY_NAME = "Intel® Driver & Support Assistant";
        private const string IDSA_PRODUCT_NAME = "Intel Driver && Support Assistant";
        private const string OLD_DSA_PRODUCT_NAME = ". . .";
        private const string DSA_DIRECTORY_SETTING_NAME = "DsaDirectory";
        private const string DOWNLOADS_DIRECTORY_SETTING_NAME = "DownloadsDirectory";
        private const string IDSA_SETTINGS_KEY = @"SOFTWARE\Intel\Driver and Support Assistant\Settings";
        /// <summary>
        /// Created in the constructor and never replaced. It is shared by every search and delete
        /// method, so tests or callers cannot inject a different one.
        /// </summary>
        private readonly UninstallerRegistryController _registryController;

        // Directory files patterns
        private readonly List<string> DATA_DIRECTORY_FILE_PATTERNS = new List<string>
        {
            @"^(dev-|preprod-|qa-)?data-(\w{2}(-\w{2})?)\.zip$",
            @"^Detailed-System-Report\.html$",
            @"^download-cache\.json$",
            @"^install-history\.json$",
            @"^rebar\.json$",
            @"^session\.xml$",
            @"^hidden-updates-config\.json$",
            @"^muted-identifiers-config\.json$"
        };
        /// <summary>
        /// Files directly in Logs\Local. The numeric suffix may be empty, so both "Tray.log" and
        /// "Tray12.log" match.
        /// </summary>
        private readonly List<string> LOGS_LOCAL_DIRECTORY_FILE_PATTERNS = new List<string>
        {
            @"^ServiceHelper[0-9]*\.log$",
            @"^Tray[0-9]*\.log$",
            @"^Intel__Driver___Support_Assistant.*\.log$"
        };
        /// <summary>
        /// Files in Logs\Local\Installs. These are setup logs of the product and of the runtimes it
        /// installs.
        /// </summary>
        private readonly List<string> INSTALLS_DIRECTORY_FILE_PATTERNS = new List<string>
        {
            @"^Intel__Driver___Support_Assistant.*\.log$",
            @"^Microsoft_.NET_Core_Runtime.*\.log$",
            @"^dd_vcredist_amd64.*\.log$",
            @"^dd_vcredist_x86.*\.log$",
            @"^Microsoft .NET Framework.*\.html",
            @"^dd_NetFx.*\.txt$"
        };
        /// <summary>
        /// Files in Logs\Service. The optional groups allow backup copies, for example
        /// "Devices.xml.bak", and rotated service logs, for example "Service3.log.2" via the
        /// trailing (\.[0-9]+)? group. Any file whose whole name is alphanumerics plus ".inf" is
        /// also removed.
        /// </summary>
        private readonly List<string> LOGS_SERVICE_DIRECTORY_FILE_PATTERNS = new List<string>
        {
            @"^detect-getproductsanddownloads.json(\.bak)?$",
            @"^Devices.xml(\.bak)?$",
            @"^drive_detect.xml(\.bak)?$",
            @"^DSA_manifests\.xml(.bak)?$",
            @"^firmware_mapping.xml(\.bak)?$",
            @"^firmware_tools.xml(\.bak)?$",
            @"^GetDownloads.xml(\.bak)?$",
            @"^LogFailure\.log",
            @"^[A-Za-z0-9]+\.inf$",
            @"^oem-support-list\.json$",
            @"^os-list\.json$",
            @"^Network[0-9]*\.log$",
            @"^Service[0-9]*\.log(\.[0-9]+)?$",
            @"^sysinfo\.json$",
            @"^UpdateService[0-9]*\.log$",
            @"^version.json(\.bak)?$",
            @"^version-beta.json(.bak)?$",
            @"^version-dev.json(.bak)?$"
        };
        public UninstallController() 
        {
            _registryController = new UninstallerRegistryController();
        }

        /// <summary>
        /// Registers the "DSAService" event source if it is missing, so that later writes to the
        /// event log under that source succeed. Passing null as the log name places the source in
        /// the Application log. SourceExists can throw when the caller lacks rights to read every
        /// log. Any exception here is swallowed, leaving the source unregistered.
        /// </summary>
        public void InitializeDsaEventLog()
        {
            try
            {
                if (!EventLog.SourceExists("DSAService"))
                {
                    EventLog.CreateEventSource("DSAService", null);
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Builds the full set of packed product codes from three sources. The given codes are
        /// packed directly, then the registry is searched by those codes and by the installer
        /// package name. Codes that do not parse as GUIDs are silently skipped. The two Union calls
        /// remove duplicates ignoring case, so a code found by more than one route appears once.
        /// Direct encodings come first in the result, then new ones from the product-code search,
        /// then new ones from the package-name search.
        /// </summary>
        public List<string> GetEncodedProductCodes(List<string> productCodes)
        {
            HelperMethods.LogMessage("Getting encoded Product ids");
            List<string> encodedProductCodes = SearchForEncodedProductCodes(productCodes);
            List<string> prodEncodedProductCodes = SearchForEncodedProductCodesByPackageName();
            List<string> encodedCollectiveProductCodes = new List<string>();
            foreach (var productCode in productCodes)
            {
                try
                {
                    var guid = new Guid(productCode);
                    var encodedProductCode = MsiController.EncodeGuid(guid);
                    encodedCollectiveProductCodes.Add(encodedProductCode);
                }
                catch
                {
                }
            }
            encodedCollectiveProductCodes = encodedCollectiveProductCodes.Union(encodedProductCodes, StringComparer.OrdinalIgnoreCase).Union(prodEncodedProductCodes, StringComparer.OrdinalIgnoreCase).ToList();
            return encodedCollectiveProductCodes;
        }

        /// <summary>
        /// Delegates to MsiController with the upgrade code and the shared registry controller.
        /// Each returned GUID can be fed to GetInstallerCachePaths.
        /// </summary>
        public List<Guid> GetProductCodesFromUpgradeCode()
        {
            var msiController = new MsiController();
            return msiController.GetProductCodesFromUpgradeCode(DSA_UPGRADE_CODE_GUID, _registryController);
        }

        /// <summary>
        /// For each product code, reads BundleCachePath and BundleVersion from its uninstall key.
        /// It returns the cache paths, with the versions in the out list. A version is added only
        /// when its cache path is added, so the two lists always have the same length and matching
        /// indexes, which RunUninstallers relies on.
        /// </summary>
        public List<string> GetInstallerCachePaths(List<Guid> dsaProductCodes, out List<string> dsaVersions)
        {
            List<string> bundleCachePaths = new List<string>();
            dsaVersions = new List<string>();
            var uninstallPath = Environment.Is64BitOperatingSystem ? UNINSTALL_PATH_32_BIT_PROGRAMS : UNINSTALL_PATH;
            foreach (var dsaProductCode in dsaProductCodes)
            {
                HelperMethods.LogMessage(string.Format("Found Bundle GUID {0} in RegistryPath {1}, ValueName: {2}, ValueData: {3}"
                                                                   , dsaProductCode, uninstallPath, "BundleUpgradeCode", DSA_UPGRADE_CODE));
                // The B format writes the GUID in braces, for example "{xxxxxxxx-...}", which is
                // the form used for bundle uninstall key names.
                var bundleCachePath = _registryController.GetValue(Microsoft.Win32.RegistryHive.LocalMachine, string.Format("{0}{1:B}", uninstallPath, dsaProductCode), "BundleCachePath");
                var bundleVersion = _registryController.GetValue(Microsoft.Win32.RegistryHive.LocalMachine, string.Format("{0}{1:B}", uninstallPath, dsaProductCode), "BundleVersion");
                // Only an empty-string result is skipped. The path and its version are then added
                // together to keep the lists aligned.
                if (bundleCachePath != "")
                {
                    bundleCachePaths.Add(bundleCachePath);
                    dsaVersions.Add(bundleVersion);
                    HelperMethods.LogMessage($"Found installer cache path: {bundleCachePath}");
                }
            }
            return bundleCachePaths;
        }
        /// <summary>
        /// Finds uninstall subkeys whose BundleUpgradeCode value equals the product's upgrade code
        /// and returns their names. The cache paths and versions of the ones that have a non-empty
        /// BundleCachePath come back through the out lists. Those two out lists are aligned with
        /// each other but may be shorter than the returned code list. Any exception is logged and
        /// whatever was collected so far is returned.
        /// </summary>
        public List<string> GetDsaProductCodesViaUpgradeCodeSearch(out List<string> bundleCachePaths, out List<string> dsaVersions)
        {
            var dsaProductCodes = new List<string>();
            bundleCachePaths = new List<string>();
            dsaVersions = new List<string>();
            try
            {
                var uninstallPath = Environment.Is64BitOperatingSystem ? UNINSTALL_PATH_32_BIT_PROGRAMS : UNINSTALL_PATH;
                HelperMethods.LogMessage($"Searching {uninstallPath} for keys with DSA BundleUpradeCode");
                dsaProductCodes = _registryController.GetSubkeyInSearchPathWithMatchingValue(Microsoft.Win32.RegistryHive.LocalMachine, uninstallPath, "BundleUpgradeCode", DSA_UPGRADE_CODE);
                if (dsaProductCodes.Any())
                {
                    foreach (string dsaProductCode in dsaProductCodes)
                    {
                        HelperMethods.LogMessage($"Found DSA product code {dsaProductCode} in RegistryPath {uninstallPath}, ValueName: {"BundleUpgradeCode"}, ValueData: {DSA_UPGRADE_CODE}");
                        // The subkey name is appended as it was returned by the search, with no
                        // GUID formatting, unlike GetInstallerCachePaths.
                        var bundleCachePath = _registryController.GetValue(Microsoft.Win32.RegistryHive.LocalMachine, uninstallPath + dsaProductCode, "BundleCachePath");
                        var bundleVersion = _registryController.GetValue(Microsoft.Win32.RegistryHive.LocalMachine, uninstallPath + dsaProductCode, "BundleVersion");
                        if (bundleCachePath != "")
                        {
                            bundleCachePaths.Add(bundleCachePath);
                            dsaVersions.Add(bundleVersion);
                            HelperMethods.LogMessage($"Found installer cache path: {bundleCachePath}");
                        }
                    }
                    if (!bundleCachePaths.Any())
                    {
                        HelperMethods.LogMessage($"Did not find any installer cache paths");
                    }
                }
                else
                {
                    HelperMethods.LogMessage($"Did not find any DSA product codes");
                }
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage(string.Format("GetDsaProductCodesViaUpgradeCodeSearch failed with exception: {0}", e));
            }
            return dsaProductCodes;
        }

        /// <summary>
        /// Collects uninstall subkey names whose DisplayName equals one of three product names and
        /// returns them with one DisplayVersion per code in the out list. The results of the three
        /// searches are merged with case-insensitive Union, so a key matched twice appears once.
        /// The version list is built from the merged list, so it has the same length and order as
        /// the returned codes.
        /// </summary>
        public List<string> SearchForProductCodesByDisplayName(out List<string> dsaVersions)
        {
            dsaVersions = new List<string>();
            var uninstallPath = Environment.Is64BitOperatingSystem ? UNINSTALL_PATH_32_BIT_PROGRAMS : UNINSTALL_PATH;
            List<string> idsaProductCodes = _registryController.GetSubkeyInSearchPathWithMatchingValue(Microsoft.Win32.RegistryHive.LocalMachine
                                                                                           , uninstallPath
                                                                                           , DISPLAY_NAME
                                                                                           , IDSA_PRODUCT_NAME);
            foreach (string productCode in idsaProductCodes)
                {
                    HelperMethods.LogMessage($"Found IDSA product code {productCode} in RegistryPath {uninstallPath}, ValueName: {DISPLAY_NAME}, ValueData: {IDSA_PRODUCT_NAME}");
                }
            List<string> dotsProductCodes = _registryController.GetSubkeyInSearchPathWithMatchingValue(Microsoft.Win32.RegistryHive.LocalMachine
                                                                              , uninstallPath
                                                                              , DISPLAY_NAME
                                                                              , OLD_DSA_PRODUCT_NAME);
            foreach (string productCode in dotsProductCodes)
                {
                    HelperMethods.LogMessage($"Found IDSA product code {productCode} in RegistryPath {uninstallPath}, ValueName: {DISPLAY_NAME}, ValueData: {OLD_DSA_PRODUCT_NAME}");
                }

            // The first two searches are merged here, and the Unicode display-name search below is
            // merged into the result.
            List<string> productCodes = idsaProductCodes.Union(dotsProductCodes, StringComparer.OrdinalIgnoreCase).ToList();

            //Some products have unicode
            List<string> idsaDisplayNameProductCodes = _registryController.GetSubkeyInSearchPathWithMatchingValue(Microsoft.Win32.RegistryHive.LocalMachine
                                                                               , uninstallPath
                                                                               , DISPLAY_NAME
                                                                               , IDSA_DISPLAY_NAME);
            foreach (string productCode in idsaDisplayNameProductCodes)
                {
                    HelperMethods.LogMessage($"Found IDSA product code {productCode} in RegistryPath {uninstallPath}, ValueName: {DISPLAY_NAME}, ValueData: {IDSA_DISPLAY_NAME}");
                }
            productCodes = productCodes.Union(idsaDisplayNameProductCodes, StringComparer.OrdinalIgnoreCase).ToList();
            if (productCodes.Count == 0)
                {
                    HelperMethods.LogMessage($"Did not find any product codes by DisplayName in {uninstallPath}");
                }
            else
                {
                    foreach (string productCode in productCodes)
                        {
                            // Because productCode is a string, the B format specifier has no
                            // effect and the subkey name is appended exactly as the search
                            // returned it.
                            dsaVersions.Add(_registryController.GetValue(Microsoft.Win32.RegistryHive.LocalMachine, string.Format("{0}{1:B}", uninstallPath, productCode), "DisplayVersion"));
                        }
                }
            return productCodes;
        }

        /// <summary>
        /// Asks the registry controller to search under the Installer Products key, in each
        /// product's SourceList\Net, for the value named by PRODUCT_PACKAGE_CACHE_VALUE matching
        /// one of the given product codes. The names it returns are treated as packed product
        /// codes. An exception is logged and yields an empty list rather than propagating.
        /// </summary>
        public List<string> SearchForEncodedProductCodes(List<string> productCodes)
        {
            List<string> productCodesOfInstalledMsis = new List<string>();
            try
            {
                productCodesOfInstalledMsis = _registryController.SearchPathForParentValues(Microsoft.Win32.RegistryHive.LocalMachine
                                                                           , PRODUCT_INSTALLERS_PATH_PREFIX
                                                                           , PRODUCT_INSTALLERS_PATH_SUFFIX
                                                                           , PRODUCT_PACKAGE_CACHE_VALUE
                                                                           , productCodes);
                foreach (string productCodeOfInstalledMsi in productCodesOfInstalledMsis)
                {
                    HelperMethods.LogMessage("Found encoded product code: " + productCodeOfInstalledMsi + " via product code");
                }
            }
            catch(Exception e)
            {
                HelperMethods.LogMessage(string.Format("SearchForEncodedProductCodes failed: {0}", e));
            }

            if (!productCodesOfInstalledMsis.Any())
            {
                HelperMethods.LogMessage("Did not find any encoded product codes via product codes");
            }
            return productCodesOfInstalledMsis;
        }

        /// <summary>
        /// Works like SearchForEncodedProductCodes but matches the PackageName value directly under
        /// SourceList against the product's installer package file name. Products can therefore be
        /// found even when no product code is known. Errors produce an empty list.
        /// </summary>
        public List<string> SearchForEncodedProductCodesByPackageName()
        {
            List<string> productCodesOfInstalledMsis = new List<string>();
            try
            {
                productCodesOfInstalledMsis = _registryController.SearchPathForParentValues(Microsoft.Win32.RegistryHive.LocalMachine
                                                                           , PRODUCT_INSTALLERS_PATH_PREFIX
                                                                           , PRODUCT_INSTALLERS_PATH_SUFFIX_SOURCELIST
                                                                           , "PackageName"
                                                                           , new List<string>() { IDSA_PACKAGE_NAME });
                foreach (string productCodeOfInstalledMsi in productCodesOfInstalledMsis)
                {
                    HelperMethods.LogMessage("Found encoded product code: " + productCodeOfInstalledMsi + " via package name");
                }
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage(string.Format("SearchForEncodedProductCodesByPackageName failed: {0}", e));
            }

            if (!productCodesOfInstalledMsis.Any())
            {
                HelperMethods.LogMessage("Did not find any encoded product codes via package name");
            }
            return productCodesOfInstalledMsis;
        }

        /// <summary>
        /// Finds Installer Products subkeys whose ProductName equals one of the three known names.
        /// Such keys can remain after the product's own uninstall entry is gone. Their names are
        /// packed codes, so each is decoded back to a GUID. A name that fails to decode is skipped
        /// instead of aborting the search. A failed search for one name is logged and the other
        /// names are still tried.
        /// </summary>
        public List<string> SearchForOrphanedProductCodes()
        {
            List<string> orphanedProductCodes = new List<string>();
            var productNames = new List<string>() { IDSA_PRODUCT_NAME, OLD_DSA_PRODUCT_NAME, IDSA_DISPLAY_NAME };
            foreach (var productName in productNames)
            {
                var orphanedEncodedDsaProductCodes = new List<string>();
                try
                {
                    orphanedEncodedDsaProductCodes = _registryController.GetSubkeyInSearchPathWithMatchingValue(Microsoft.Win32.RegistryHive.LocalMachine, PRODUCT_INSTALLERS_PATH_PREFIX, PRODUCT_NAME, productName);
                }
                catch (Exception e)
                {
                    HelperMethods.LogMessage(string.Format("GetSubkeyInSearchPathWithMatchingValue product name search ({0}) failed with exception: {1}", productName, e));
                }

                foreach (string orphanedEncodedDsaProductCode in orphanedEncodedDsaProductCodes)
                {
                    Guid productCode;
                    try
                    {
                        productCode = MsiController.DecodeGuid(orphanedEncodedDsaProductCode);
                    }
                    catch
                    {
                        continue;
                    }
                    // Stored in braced B form, the form MsiExec accepts after /X.
                    orphanedProductCodes.Add(productCode.ToString("B"));
                    HelperMethods.LogMessage(string.Format("Found orphaned product code {0:B} in RegistryPath {1}, ValueName: {2}, ValueData: {3}"
                                                                       , productCode, PRODUCT_INSTALLERS_PATH_PREFIX, PRODUCT_NAME, productName));
                }
            }
            if (!orphanedProductCodes.Any())
            {
                HelperMethods.LogMessage($"Did not find any product codes in SOFTWARE\\Classes\\Installer\\Products\\ by {PRODUCT_NAME}");
            }
            return orphanedProductCodes;
        }

        /// <summary>
        /// Searches the Installer Dependencies key for subkeys whose DisplayName equals any of the
        /// three known names. It returns their names, with one Version value per name in the out
        /// list, in the same order. The names are returned as found, without decoding, because
        /// dependency keys are named with plain codes.
        /// </summary>
        public List<string> SearchForOrphanedDependentProductCodes(out List<string> dsaVersions)
        {
            dsaVersions = new List<string>();
            var dependentProductCodes = new List<string>();
            var productNames = new List<string>() { IDSA_PRODUCT_NAME, OLD_DSA_PRODUCT_NAME, IDSA_DISPLAY_NAME };
            foreach (var productName in productNames)
            {
                var orphanedDependentProductCodes = new List<string>();
                try
                {
                    orphanedDependentProductCodes = _registryController.GetSubkeyInSearchPathWithMatchingValue(Microsoft.Win32.RegistryHive.LocalMachine, 
                        DEPENDENT_INSTALLERS_PATH_PREFIX, DISPLAY_NAME, productName);
                }
                catch (Exception e)
                {
                    HelperMethods.LogMessage(string.Format("GetSubkeyInSearchPathWithMatchingValue product name search ({0}) failed with exception: {1}", productName, e));
                }

                foreach (string dependentProductCode in orphanedDependentProductCodes)
                {
                    dependentProductCodes.Add(dependentProductCode);
                    HelperMethods.LogMessage($"Found orphaned dependent product code {dependentProductCode} in RegistryPath: {DEPENDENT_INSTALLERS_PATH_PREFIX}, ValueName: {DISPLAY_NAME}, ValueData: {productName}");
                }
            }
            if (!dependentProductCodes.Any())
            {
                HelperMethods.LogMessage($"Did not find any product codes in {DEPENDENT_INSTALLERS_PATH_PREFIX} by {DISPLAY_NAME}");
            }
            else
            {
                foreach (string dependentProductCode in dependentProductCodes)
                {
                    // Builds "Dependencies\<name>"; the B specifier does not alter a string
                    // argument, so the name is used as is.
                    dsaVersions.Add(_registryController.GetValue(Microsoft.Win32.RegistryHive.LocalMachine, string.Format(@"{0}\{1:B}", DEPENDENT_INSTALLERS_PATH_PREFIX, dependentProductCode), "Version"));
                }
            }
            return dependentProductCodes;
        }

 

        /// <summary>
        /// Each service is removed in its own try block, so an exception for DSAService, which
        /// UninstallService rethrows, does not prevent DSAUpdateService from being removed. Both
        /// exceptions are swallowed here.
        /// </summary>
        public void UninstallServices()
        {
            try
            {
                UninstallService("DSAService");
            }
            catch
            {
            }

            try
            {
                UninstallService("DSAUpdateService");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the named service by running ServiceInstaller.Uninstall with a fresh
        /// InstallContext. It returns true when removal succeeds. A Win32Exception with the
        /// specific ErrorCode checked below is taken to mean the service is absent and returns
        /// false. Every other failure is logged and rethrown to the caller.
        /// </summary>
        public bool UninstallService(string serviceName)
        {
            try
            {
                HelperMethods.LogMessage("Uninstalling " + serviceName);
                ServiceInstaller serviceInstaller = new ServiceInstaller
                {
                    ServiceName = serviceName,
                    Context = new InstallContext()
                };
                using (serviceInstaller)
                {
                    // A null saved state is passed because no install-time state is kept for this
                    // service.
                    serviceInstaller.Uninstall(null);
                }
                HelperMethods.LogMessage(serviceName + " uninstalled");
                return true;
            }
            catch (Win32Exception e)
            {
                if (e.ErrorCode == -2147467259)
                {
                    HelperMethods.LogMessage(serviceName + " not installed on this computer");
                    return false;
                }
                HelperMethods.LogMessage(string.Format("UninstallService failed to uninstall {0} with exception: {1}", serviceName, e));
                throw;
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage(string.Format("UninstallService failed to uninstall {0} with exception: {1}", serviceName, e));
                throw;
            }
        }

        public void StopDsaService()
        {
            StopService("DSAService");
        }

        public void StopDsaUpdateService()
        {
            StopService("DSAUpdateService");
        }

        /// <summary>
        /// Brings a service to Stopped from whatever state it is in, waiting up to 120 seconds for
        /// each transition. A pending start or continue must finish reaching Running, and a pending
        /// pause must reach Paused, before Stop can be sent. A service already stopping is only
        /// waited on. Every exception is caught and logged, so callers cannot tell whether the
        /// service actually stopped.
        /// </summary>
        private static void StopService(string serviceName)
        {
            try
            {
                var serviceStopTimeout = TimeSpan.FromSeconds(120);
                using (var service = new ServiceController(serviceName))
                {
                    // A missing service makes reading Status throw InvalidOperationException,
                    // which is caught below and logged as not existing.
                    switch (service.Status)
                    {
                        case ServiceControllerStatus.Stopped:
                            break;
                        case ServiceControllerStatus.Running:
                        case ServiceControllerStatus.Paused:
                            service.Stop();
                            // Each WaitForStatus has its own 120-second budget, so a service that
                            // is still starting can take up to 360 seconds in the worst case
                            // before TimeoutException is thrown.
                            service.WaitForStatus(ServiceControllerStatus.Stopped, serviceStopTimeout);
                            break;
                        case ServiceControllerStatus.StartPending:
                        case ServiceControllerStatus.ContinuePending:
                            service.WaitForStatus(ServiceControllerStatus.Running, serviceStopTimeout);
                            service.Stop();
                            service.WaitForStatus(ServiceControllerStatus.Stopped, serviceStopTimeout);
                            break;
                        case ServiceControllerStatus.PausePending:
                            service.WaitForStatus(ServiceControllerStatus.Paused, serviceStopTimeout);
                            service.Stop();
                            service.WaitForStatus(ServiceControllerStatus.Stopped, serviceStopTimeout);
                            break;
                        case ServiceControllerStatus.StopPending:
                            service.WaitForStatus(ServiceControllerStatus.Stopped, serviceStopTimeout);
                            break;
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                HelperMethods.LogMessage(serviceName + " took too long to stop. Timeout exceeded.");
            }
            catch (ArgumentException)
            {
                HelperMethods.LogMessage(serviceName + " does not exist.");
            }
            catch (InvalidOperationException)
            {
                HelperMethods.LogMessage(serviceName + " does not exist.");
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage(string.Format("StopService failed with exception: {0}", e));
            }
        }

        /// <summary>
        /// Kills every running process named DSATray and returns false if any kill or wait fails or
        /// times out, or if listing the processes throws. When no tray is running, both loops do
        /// nothing and the result is true.
        /// </summary>
        public bool StopTray()
        {
            var noErrorStopping = true;
            try
            {
                var idsaTrayArr = Process.GetProcessesByName("DSATray");
                // All processes are sent Kill first and only then waited on, so their shutdowns
                // overlap instead of adding up.
                foreach (var tray in idsaTrayArr)
                {
                    try
                    {
                        tray.Kill();
                    }
                    catch
                    {
                        noErrorStopping = false;
                    }
                }

                foreach(var tray in idsaTrayArr)
                {
                    try
                    {
                        // Kill does not wait, so each tray gets up to 10 seconds to exit.
                        // WaitForExit can throw if the process handle cannot be read. That also
                        // counts as a failure.
                        if (!tray.WaitForExit(10000))
                        {
                            HelperMethods.LogMessage("StopTray failed to kill process " + tray.ProcessName);
                            noErrorStopping = false;
                        }
                    }
                    catch
                    {
                        noErrorStopping = false;
                    }
                }
                
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage(string.Format("StopTray failed with exception: {0}", e));
                noErrorStopping = false;
            }
            return noErrorStopping;
        }

        /// <summary>
        /// Convenience overload that supplies no versions, so any failure message would say
        /// "Unknown", and that discards the messages.
        /// </summary>
        public bool RunUninstallers(List<string> bundleCachePaths)
        {
            return RunUninstallers(bundleCachePaths, new List<string>(), out _);
        }

        /// <summary>
        /// Runs each cached bundle executable with /uninstall /quiet and waits up to 300000 ms
        /// (five minutes) for it. It returns false if any run times out, exits with a code the
        /// helper does not treat as success, or throws. The counter i pairs each path with
        /// dsaVersions[i]; a missing or empty version is reported as "Unknown". An exception is
        /// logged and marks failure but adds no failure message.
        /// </summary>
        public bool RunUninstallers(List<string> bundleCachePaths, List<string> dsaVersions, out List<string> failureMessages)
        {
            bool successfulUninstall = true;
            failureMessages = new List<string>();
            int i = 0;
            foreach (var bundleCachePath in bundleCachePaths)
            {
                try
                {
                    string dsaVersion = "Unknown";
                    if (dsaVersions.Count > i && !String.IsNullOrEmpty(dsaVersions[i]))
                    {
                        dsaVersion = dsaVersions[i];
                    }
                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = bundleCachePath;
                        // The log goes to the running program's base directory, named after the
                        // bundle file. For example a cache path ending in "Setup.exe" logs to
                        // "<base>\Setup.log".
                        p.StartInfo.Arguments = "/uninstall /quiet /log \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileNameWithoutExtension(bundleCachePath)) + ".log\"";
                        p.Start();
                        
                        if (!p.WaitForExit(300000))
                        {
                            HelperMethods.LogMessage("Uninstall of " + bundleCachePath + " timed out");
                            failureMessages.Add("Time out, version: " + dsaVersion);
                            successfulUninstall = false;
                            // The index is advanced here because continue skips the increment at
                            // the bottom of the loop; without it, later paths would be paired with
                            // the wrong versions.
                            i++;
                            continue;
                        }
                        HelperMethods.LogMessage(string.Format("Uninstall of {0} exited with exit code: {1}", bundleCachePath, p.ExitCode));
                        if (!InstallationHelpers.IsInstallerSuccessExitCode(p.ExitCode))
                        {
                            successfulUninstall = false;
                            failureMessages.Add(string.Format("Exit code: {0}, version: {1}", p.ExitCode, dsaVersion));
                        }
                    }
                }
                catch (Exception e)
                {
                    HelperMethods.LogMessage(string.Format("Uninstall of {0} failed with exception: {1}", bundleCachePath, e));
                    successfulUninstall = false;
                }
                i++;
            }
            return successfulUninstall;
        }

        public bool UninstallProductCodesViaMsiExec(List<string> productGuids)
        {
            return UninstallProductCodesViaMsiExec(productGuids, new List<string>(), out _);
        }

        /// <summary>
        /// Same pattern as RunUninstallers, but it calls MsiExec /X with each product code, quietly
        /// and with verbose logging. Its failure messages are prefixed with "MSI". Each product
        /// gets up to five minutes, and the log file is named after the product code in the base
        /// directory, for example "&lt;base&gt;\{code}.log".
        /// </summary>
        public bool UninstallProductCodesViaMsiExec(List<string> productGuids, List<string> dsaVersions, out List<string> failureMessages)
        {
            bool successfulUninstall = true;
            failureMessages = new List<string>();
            int i = 0;
            foreach (var productGuid in productGuids)
            {
                HelperMethods.LogMessage($"Uninstalling .msi component {productGuid}");
                try
                {
                    string dsaVersion = "Unknown";
                    if (dsaVersions.Count > i && !string.IsNullOrEmpty(dsaVersions[i]))
                    {
                        dsaVersion = dsaVersions[i];
                    }
                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = "MsiExec.exe";
                        p.StartInfo.Arguments = "/X " + productGuid + " /quiet /l*vx \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, productGuid + ".log") + "\"";
                        p.Start();
                        if (!p.WaitForExit(300000))
                        {
                            HelperMethods.LogMessage("Uninstall of " + productGuid + " timed out");
                            failureMessages.Add("MSI time out, version: " + dsaVersion);
                            successfulUninstall = false;
                            // Advanced before continue for the same reason as in RunUninstallers:
                            // it keeps product codes and versions paired by index.
                            i++;
                            continue;
                        }
                        HelperMethods.LogMessage(string.Format("Uninstall of product GUID {0} exited with exit code: {1}", productGuid, p.ExitCode));
                        if (!InstallationHelpers.IsInstallerSuccessExitCode(p.ExitCode))
                        {
                            successfulUninstall = false;
                            failureMessages.Add(string.Format("MSI exit code: {0}, version: {1}", p.ExitCode, dsaVersion));
                        }
                    }
                }
                catch (Exception e)
                {
                    HelperMethods.LogMessage(string.Format("Uninstall of product GUID {0} failed with exception: {1}", productGuid, e));
                    successfulUninstall = false;
                }
                i++;
            }
            return successfulUninstall;
        }

        /// <summary>
        /// Lists, as parent-path and subkey-name pairs relative to HKLM, every Windows Installer
        /// key that belongs to the product. These are dependency keys by plain code, Products and
        /// UserData keys by packed code, both UpgradeCodes keys by the packed upgrade code,
        /// UserData component keys whose path matches the install folder, and uninstall keys in the
        /// native and, on 64-bit, the WOW6432Node view. The same list drives both deletion and the
        /// existence check, so adding a key here affects both.
        /// </summary>
        private List<Tuple<string/*parent reg path*/, string/*subkey name*/>> GetInstallerKeys(List<string> productCodes, List<string> encodedProductCodes)
        {
            var installerKeys = new List<Tuple<string, string>>();
            foreach (var productCode in productCodes)
            {
                installerKeys.Add(Tuple.Create(DEPENDENT_INSTALLERS_PATH_PREFIX, productCode));
            }
            foreach (var encodedProductCode in encodedProductCodes)
            {
                installerKeys.Add(Tuple.Create(@"SOFTWARE\Classes\Installer\Products", encodedProductCode));
            }
            var encodedDsaUpgradeCode = MsiController.EncodeGuid(DSA_UPGRADE_CODE_GUID);
            installerKeys.Add(Tuple.Create(@"SOFTWARE\Classes\Installer\UpgradeCodes", encodedDsaUpgradeCode));
            installerKeys.Add(Tuple.Create(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes", encodedDsaUpgradeCode));
            foreach (var encodedProductCode in encodedProductCodes)
            {
                installerKeys.Add(Tuple.Create(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products", encodedProductCode));
            }
            var applicationInstallerComponents = new List<string>();
            try
            {
                // Components are selected by matching their paths against the install-folder
                // pattern. If the search throws, no component keys are added and the remaining
                // keys are still returned.
                applicationInstallerComponents = _registryController.GetSubkeyInSearchPathViaPatternMatching(Microsoft.Win32.RegistryHive.LocalMachine,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components",
                    @".*Intel\\Driver and Support Assistant\\.*");
            }
            catch
            {
            }
            foreach (var installerComponent in applicationInstallerComponents)
            {
                installerKeys.Add(Tuple.Create(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components", installerComponent));
            }
            foreach (var productCode in productCodes)
            {
                installerKeys.Add(Tuple.Create(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", productCode));
            }
            if (Environment.Is64BitOperatingSystem)
            {
                foreach (var productCode in productCodes)
                {
                    installerKeys.Add(Tuple.Create(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", productCode));
                }
            }
            return installerKeys;
        }
        // Windows Installer keys - HKLM
        public void DeleteInstallerRegistryKeys(List<string> productCodes, List<string> encodedProductCodes)
        {
            // The keys are deleted in the order GetInstallerKeys lists them, each independently,
            // so one failure does not stop the rest.
            List<Tuple<string, string>> installerKeys = GetInstallerKeys(productCodes, encodedProductCodes);
            DeleteKeys(Microsoft.Win32.RegistryHive.LocalMachine, installerKeys);
        }

        /// <summary>
        /// Lists the two service keys under CurrentControlSet\Services. These are the same keys
        /// that a successful UninstallService would remove; deleting them directly covers cases
        /// where that failed.
        /// </summary>
        private static List<Tuple<string, string>> GetServiceKeys() {
            return new List<Tuple<string, string>>
                    {
                        // services 
                        { Tuple.Create(@"SYSTEM\CurrentControlSet\Services", @"DSAService") },
                        { Tuple.Create(@"SYSTEM\CurrentControlSet\Services", @"DSAUpdateService") }
                    };
        }
        // Service Keys - HKLM
        public void DeleteServiceRegistryKeys()
        {
            List<Tuple<string, string>> serviceKeys = GetServiceKeys();
            DeleteKeys(Microsoft.Win32.RegistryHive.LocalMachine, serviceKeys);
        }

        // Deletes values not in Settings key
        public void DeleteDsaRegistryValues()
        {
            // Deletes every value of the product's root key except InstallationId, comparing names
            // ignoring case. Subkeys such as Settings are left alone. Each deletion has its own
            // try, so one failure does not stop the rest. An exception from GetAllValues itself is
            // not caught here.
            foreach (var value in _registryController.GetAllValues(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Intel\Driver and Support Assistant"))
            {
                try
                {
                    if (String.Compare(value, "InstallationId", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        continue;
                    }
                    _registryController.DeleteValue(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Intel\Driver and Support Assistant", value);
                }
                catch (Exception e)
                {
                    HelperMethods.LogMessage(string.Format("Failed to delete {0}\\SOFTWARE\\Intel\\Driver and Support Assistant {1}: {2}", Microsoft.Win32.RegistryHive.LocalMachine, value, e));
                }
            }
        }

        /// <summary>
        /// Removes the tray's entry from the machine-wide Run key so it no longer starts at logon.
        /// It logs only when DeleteValue reports that it deleted something; errors are logged and
        /// swallowed.
        /// </summary>
        public void DeleteTrayAutoStart()
        {
            try
            {
                if(_registryController.DeleteValue(Microsoft.Win32.RegistryHive.LocalMachine,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "DSATray"))
                {
                    HelperMethods.LogMessage(string.Format("Deleted registry value {0}\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\\DSATray", Microsoft.Win32.RegistryHive.LocalMachine));
                }
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage(string.Format("Failed to delete {0}\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\\DSATray: {1}", Microsoft.Win32.RegistryHive.LocalMachine, e));
            }
        }

        /// <summary>
        /// Removes the Settings subkey under the product's root key. Because GetDsaDirectory and
        /// GetDownloadsDirectory read their paths from this key, call it only after
        /// CleanDsaDirectory and CleanDownloadsDirectory, or they fall back to the default path and
        /// no custom location.
        /// </summary>
        public void DeleteDsaRegistrySettings()
        {
            _registryController.DeleteSubKey(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Intel\Driver and Support Assistant", "Settings");
        }

        /// <summary>
        /// Returns true as soon as any key from GetInstallerKeys exists, so it can verify that
        /// DeleteInstallerRegistryKeys removed everything. Path.Combine joins parent and subkey
        /// with a backslash on Windows.
        /// </summary>
        public bool InstallerRegistryKeysExist(List<string> productCodes, List<string> encodedProductCodes)
        {
            List<Tuple<string, string>> installerKeys = GetInstallerKeys(productCodes, encodedProductCodes);
            foreach (var keyTuple in installerKeys)
            {
                if (_registryController.DoesKeyExist(Microsoft.Win32.RegistryHive.LocalMachine, Path.Combine(keyTuple.Item1, keyTuple.Item2)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if either service key still exists under HKLM.
        /// </summary>
        public bool ServiceKeysExist()
        {
            List<Tuple<string, string>> serviceKeys = GetServiceKeys();
            foreach (var keyTuple in serviceKeys)
            {
                if (_registryController.DoesKeyExist(Microsoft.Win32.RegistryHive.LocalMachine, Path.Combine(keyTuple.Item1, keyTuple.Item2)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes each parent\subkey pair in the given hive and logs whether it was deleted. A
        /// false result and an exception are both only logged, and the loop moves on to the next
        /// key.
        /// </summary>
        private void DeleteKeys(Microsoft.Win32.RegistryHive hive, List<Tuple<string, string>> hklmRegistryKeys)
        {
            foreach (var registryKey in hklmRegistryKeys)
            {
                try
                {
                    HelperMethods.LogMessage(String.Format("Attempting to delete registry subkey {0}\\{1}\\{2}", hive, registryKey.Item1, registryKey.Item2));
                    bool successfulDelete = _registryController.DeleteSubKey(hive, registryKey.Item1, registryKey.Item2);
                    if (successfulDelete)
                    {
                        HelperMethods.LogMessage(String.Format("Deleted registry subkey {0}\\{1}\\{2}", hive, registryKey.Item1, registryKey.Item2));
                    }
                    else
                    {
                        HelperMethods.LogMessage(String.Format("Did NOT delete registry subkey {0}\\{1}\\{2}", hive, registryKey.Item1, registryKey.Item2));
                    }
                }
                catch (Exception e)
                {
                    HelperMethods.LogMessage(string.Format("Failed to delete {0}\\{1}\\{2}: {3}", hive, registryKey.Item1, registryKey.Item2, e));
                }
            }
        }

        /// <summary>
        /// On a 64-bit OS the 32-bit Program Files folder is returned, where the product's install
        /// folders are placed.
        /// </summary>
        private static string GetProgramFilesDir()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
            else
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }

        public string GetCurrentDsaProgramFilesDir()
        {
            return Path.Combine(GetProgramFilesDir(), "Intel", "Driver and Support Assistant");
        }

        public string GetOldDsaProgramFilesDir()
        {
            return Path.Combine(GetProgramFilesDir(), "Intel Driver and Support Assistant");
        }

        /// <summary>
        /// Removes both the older single-folder install location and the current nested one,
        /// because either may be present. Each is skipped if missing.
        /// </summary>
        public void DeleteDsaProgramFilesDirs()
        {
            DeleteFolderAndChildren(GetOldDsaProgramFilesDir());
            DeleteFolderAndChildren(GetCurrentDsaProgramFilesDir());
        }

        /// <summary>
        /// Cleans the data folder, which is the DsaDirectory setting or by default Intel\DSA under
        /// CommonApplicationData. Data and Logs lose only files that match the known patterns,
        /// while Downloads is removed entirely. Any other subfolder is left alone. The folder
        /// itself is deleted only if nothing remains, so unknown files are preserved.
        /// </summary>
        public void CleanDsaDirectory()
        {
            var dsaDir = GetDsaDirectory();
            HelperMethods.LogMessage("Cleaning DSA directory at path " + dsaDir);

            if (!Directory.Exists(dsaDir)) { return; }

            var dirInfo = new DirectoryInfo(dsaDir);
            foreach (var dirInfoSubdirectory in dirInfo.EnumerateDirectories())
            {
                if (dirInfoSubdirectory.Name.Equals("Data", StringComparison.OrdinalIgnoreCase))
                {
                    CleanDsaSubDirectory(dirInfoSubdirectory, DATA_DIRECTORY_FILE_PATTERNS);
                }
                else if (dirInfoSubdirectory.Name.Equals("Logs", StringComparison.OrdinalIgnoreCase))
                {
                    CleanLogsDirectory(dirInfoSubdirectory);
                }
                else if (dirInfoSubdirectory.Name.Equals("Downloads", StringComparison.OrdinalIgnoreCase))
                {
                    DeleteFolderAndChildren(Path.Combine(dsaDir, dirInfoSubdirectory.Name));
                }
            }
            DeleteDirectoryIfEmpty(dirInfo);
        }

        /// <summary>
        /// Handles a custom downloads location from the DownloadsDirectory setting. Only its
        /// "Downloads" subfolder is deleted, never the configured folder itself, and nothing
        /// happens when no setting exists.
        /// </summary>
        public void CleanDownloadsDirectory()
        {
            var downloadsDir = GetDownloadsDirectory();
            HelperMethods.LogMessage("Cleaning Downloads directory at path " + downloadsDir);

            if (downloadsDir == null) { return; }

            if (!Directory.Exists(downloadsDir)) { return; }

            var dirInfo = new DirectoryInfo(downloadsDir);
            var downloadsDirectory = dirInfo.EnumerateDirectories().FirstOrDefault(x => x.Name.Equals("Downloads", StringComparison.OrdinalIgnoreCase));

            if (downloadsDirectory != null)
            {
                DeleteFolderAndChildren(Path.Combine(downloadsDir, downloadsDirectory.Name));
            }
        }

        /// <summary>
        /// Returns the DsaDirectory setting when it is non-empty and otherwise the default under
        /// CommonApplicationData, including when reading the setting throws. The result is never
        /// null, which CleanDsaDirectory relies on.
        /// </summary>
        private string GetDsaDirectory()
        {
            var dsaDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Intel\DSA");
            try
            {
                var dsaDirSetting = _registryController.GetValue(Microsoft.Win32.RegistryHive.LocalMachine, IDSA_SETTINGS_KEY, DSA_DIRECTORY_SETTING_NAME);
                if (!String.IsNullOrEmpty(dsaDirSetting))
                {
                    dsaDir = dsaDirSetting;
                }
                else
                {
                    HelperMethods.LogMessage("DSA Directory setting is null. Using default value.");
                }
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage(string.Format("Failed to get DSA directory from settings. Using default value. {0}", e));
            }
            return dsaDir;
        }

        /// <summary>
        /// Returns the DownloadsDirectory setting, or null when it is absent or cannot be read.
        /// Unlike GetDsaDirectory there is no default, and CleanDownloadsDirectory treats null as
        /// nothing to clean.
        /// </summary>
        private string GetDownloadsDirectory()
        {
            string downloadsDir = null;
            try
            {
                var downloadsDirSetting = _registryController.GetValue(Microsoft.Win32.RegistryHive.LocalMachine, IDSA_SETTINGS_KEY, DOWNLOADS_DIRECTORY_SETTING_NAME);
                if (downloadsDirSetting != null)
                {
                    downloadsDir = downloadsDirSetting;
                }
                else
                {
                    HelperMethods.LogMessage("DSA Downloads Directory setting is null. No custom location.");
                }
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage(string.Format("Failed to get DSA Downloads directory from settings. Defaulting to null. {0}", e));
            }
            return downloadsDir;
        }

        /// <summary>
        /// Cleans Logs\Service and Logs\Local by pattern, then removes Logs if it is empty. Other
        /// subfolders of Logs are untouched.
        /// </summary>
        private void CleanLogsDirectory(DirectoryInfo logsDirectory)
        {
            foreach (var logDir in logsDirectory.EnumerateDirectories())
            {
                if (logDir.Name.Equals("Service", StringComparison.OrdinalIgnoreCase))
                {
                    CleanDsaSubDirectory(logDir, LOGS_SERVICE_DIRECTORY_FILE_PATTERNS);
                }
                else if (logDir.Name.Equals("Local", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var localDir in logDir.EnumerateDirectories())
                    {
                        if (localDir.Name.Equals("Installs", StringComparison.OrdinalIgnoreCase))
                        {
                            // Installs is cleaned, and deleted if empty, before Local's own files
                            // are handled. That way the emptiness check for Local at the next step
                            // can succeed.
                            CleanDsaSubDirectory(localDir, INSTALLS_DIRECTORY_FILE_PATTERNS);
                        }
                    }
                    CleanDsaSubDirectory(logDir, LOGS_LOCAL_DIRECTORY_FILE_PATTERNS);
                }
            }
            DeleteDirectoryIfEmpty(logsDirectory);
        }

        /// <summary>
        /// Deletes each file whose name matches any pattern, ignoring case. It stops checking
        /// patterns after the first match, so a file is deleted at most once. A file that cannot be
        /// deleted is logged and kept. The folder is then removed if nothing at all is left in it.
        /// </summary>
        private static void CleanDsaSubDirectory(DirectoryInfo subDirectory, List<string> filePatterns)
        {
            foreach (var file in subDirectory.EnumerateFiles())
            {
                foreach (var pattern in filePatterns)
                {
                    if (Regex.IsMatch(file.Name, pattern, RegexOptions.IgnoreCase))
                    {
                        try
                        {
                            file.Delete();
                            HelperMethods.LogMessage("Deleted file " + file.Name);
                        }
                        catch (Exception e)
                        {
                            HelperMethods.LogMessage(string.Format("Failed to delete file: {0}. Exception: {1}", file.FullName, e));
                        }
                        break;
                    }
                }
            }
            DeleteDirectoryIfEmpty(subDirectory);
        }

        /// <summary>
        /// A folder is removed only when it has no files and no subfolders. The recursive flag
        /// therefore deletes nothing extra.
        /// </summary>
        private static void DeleteDirectoryIfEmpty(DirectoryInfo di)
        {
            // Only delete empty folders
            if (!Directory.EnumerateFileSystemEntries(di.FullName).Any())
            {
                try
                {
                    Directory.Delete(di.FullName, true);
                    HelperMethods.LogMessage("Deleted folder " + di.FullName);
                }
                catch (Exception e)
                {
                    HelperMethods.LogMessage(string.Format("Failed to delete folder: {0}. Exception: {1}", di.FullName, e));
                }
            }
            else
            {
                HelperMethods.LogMessage(di.FullName + " is not empty and wasn't deleted");
            }
        }

        /// <summary>
        /// Deletes the folder and everything under it. A missing folder is a no-op, and a failure
        /// is logged, not thrown.
        /// </summary>
        private static void DeleteFolderAndChildren(string dir)
        {
            if (!Directory.Exists(dir)) { return; }

            HelperMethods.LogMessage("Deleting files and directories in " + dir);
            try
            {
                Directory.Delete(dir, true);
                HelperMethods.LogMessage("Deleted folder " + dir);
            }
            catch (Exception e)
            {
                HelperMethods.LogMessage(string.Format("Failed to delete folder: {0}. Exception: {1}", dir, e));
            }
        }
    }
}
