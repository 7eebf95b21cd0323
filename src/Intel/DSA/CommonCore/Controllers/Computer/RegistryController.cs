using Intel.DSA.CommonCore.Interfaces;
using Microsoft.Win32;

namespace Intel.DSA.CommonCore.Controllers.Computer
{
    /// <summary>
    /// Registry access through the 64-bit view; callers name the WOW6432Node paths themselves.
    /// Every key is opened per call and disposed.
    /// </summary>
    public class RegistryController : IRegistry
    {
        public bool DoesKeyExist(RegistryHive hive, string keyPath)
        {
            using (var key = OpenKey(hive, keyPath))
            {
                return key != null;
            }
        }

        public bool DoesValueExist(RegistryHive hive, string keyPath, string valueName, RegistryValueKind kind, out object rawValue)
        {
            using (var key = OpenKey(hive, keyPath))
            {
                rawValue = key?.GetValue(valueName);
                return rawValue != null && key.GetValueKind(valueName) == kind;
            }
        }

        public string GetStringValue(RegistryHive hive, string keyPath, string valueName)
        {
            using (var key = OpenKey(hive, keyPath))
            {
                return key?.GetValue(valueName) as string;
            }
        }

        public void CreateKeyIfNotExist(RegistryHive hive, string keyPath)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (baseKey.CreateSubKey(keyPath.TrimEnd('\\')))
            {
            }
        }

        public void SetStringValue(RegistryHive hive, string keyPath, string valueName, string value)
        {
            using (var key = OpenKey(hive, keyPath, true))
            {
                key.SetValue(valueName, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Opens the key read-only unless writable is set; null when it is missing. A trailing
        /// backslash on keyPath is ignored.
        /// </summary>
        protected static RegistryKey OpenKey(RegistryHive hive, string keyPath, bool writable = false)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                return baseKey.OpenSubKey(keyPath.TrimEnd('\\'), writable);
            }
        }
    }
}
