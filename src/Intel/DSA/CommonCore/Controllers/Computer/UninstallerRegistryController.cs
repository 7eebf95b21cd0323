using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Intel.DSA.CommonCore.Controllers.Computer
{
    /// <summary>
    /// The registry searches, reads and deletes that the uninstall steps run. Subkey names are
    /// returned as the registry gives them and compared ignoring case.
    /// </summary>
    public class UninstallerRegistryController : RegistryController
    {
        /// <summary>
        /// The value as text; empty when the key or the value is missing.
        /// </summary>
        public string GetValue(RegistryHive hive, string keyPath, string valueName)
        {
            using (var key = OpenKey(hive, keyPath))
            {
                return key?.GetValue(valueName)?.ToString() ?? "";
            }
        }

        /// <summary>
        /// The direct subkeys of searchPath whose value valueName equals valueData, ignoring case.
        /// A multi-string value matches when one of its strings does.
        /// </summary>
        public List<string> GetSubkeyInSearchPathWithMatchingValue(RegistryHive hive, string searchPath, string valueName, string valueData)
        {
            return FindSubkeys(hive, searchPath, subkey =>
            {
                var value = subkey.GetValue(valueName);
                var strings = value as string[] ?? new[] { value as string };
                return strings.Any(text => string.Equals(text, valueData, StringComparison.OrdinalIgnoreCase));
            });
        }

        /// <summary>
        /// The direct subkeys S of pathPrefix where the key pathPrefix\S\pathSuffix holds a value
        /// valueName whose text contains one of values, ignoring case.
        /// </summary>
        public List<string> SearchPathForParentValues(RegistryHive hive, string pathPrefix, string pathSuffix, string valueName, List<string> values)
        {
            using (var searchKey = OpenKey(hive, pathPrefix))
            {
                if (searchKey == null)
                {
                    return new List<string>();
                }

                return searchKey.GetSubKeyNames().Where(subkeyName =>
                {
                    var text = GetValue(hive, $"{pathPrefix.TrimEnd('\\')}\\{subkeyName}\\{pathSuffix.Trim('\\')}", valueName);
                    return text != "" && values.Any(value => text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
                }).ToList();
            }
        }

        /// <summary>
        /// The direct subkeys of searchPath holding a string value whose data matches pattern,
        /// ignoring case.
        /// </summary>
        public List<string> GetSubkeyInSearchPathViaPatternMatching(RegistryHive hive, string searchPath, string pattern)
        {
            return FindSubkeys(hive, searchPath, subkey => subkey.GetValueNames()
                .Select(valueName => subkey.GetValue(valueName) as string)
                .Any(text => text != null && Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase)));
        }

        /// <summary>
        /// True when the value was deleted, false when it was not there.
        /// </summary>
        public bool DeleteValue(RegistryHive hive, string keyPath, string valueName)
        {
            using (var key = OpenKey(hive, keyPath, true))
            {
                if (key?.GetValue(valueName) == null)
                {
                    return false;
                }

                key.DeleteValue(valueName);
                return true;
            }
        }

        /// <summary>
        /// Deletes the subkey with its whole tree. True when deleted, false when it was not there.
        /// </summary>
        public bool DeleteSubKey(RegistryHive hive, string parentPath, string subKeyName)
        {
            using (var parentKey = OpenKey(hive, parentPath, true))
            {
                if (parentKey == null || !parentKey.GetSubKeyNames().Contains(subKeyName, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }

                parentKey.DeleteSubKeyTree(subKeyName);
                return true;
            }
        }

        /// <summary>
        /// The value names of the key; empty when it is missing.
        /// </summary>
        public IEnumerable<string> GetAllValues(RegistryHive hive, string keyPath)
        {
            using (var key = OpenKey(hive, keyPath))
            {
                return key?.GetValueNames() ?? new string[0];
            }
        }

        private static List<string> FindSubkeys(RegistryHive hive, string searchPath, Func<RegistryKey, bool> isMatch)
        {
            var matches = new List<string>();
            using (var searchKey = OpenKey(hive, searchPath))
            {
                if (searchKey == null)
                {
                    return matches;
                }

                foreach (var subkeyName in searchKey.GetSubKeyNames())
                {
                    using (var subkey = searchKey.OpenSubKey(subkeyName))
                    {
                        if (subkey != null && isMatch(subkey))
                        {
                            matches.Add(subkeyName);
                        }
                    }
                }
            }

            return matches;
        }
    }
}
