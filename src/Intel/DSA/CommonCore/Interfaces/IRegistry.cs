using Microsoft.Win32;

namespace Intel.DSA.CommonCore.Interfaces
{
    /// <summary>
    /// Reads and writes registry keys and values by hive and key path.
    /// </summary>
    public interface IRegistry
    {
        bool DoesKeyExist(RegistryHive hive, string keyPath);

        /// <summary>
        /// True only when the value exists with the given kind; rawValue then holds it.
        /// </summary>
        bool DoesValueExist(RegistryHive hive, string keyPath, string valueName, RegistryValueKind kind, out object rawValue);

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        string GetStringValue(RegistryHive hive, string keyPath, string valueName);

        void CreateKeyIfNotExist(RegistryHive hive, string keyPath);

        void SetStringValue(RegistryHive hive, string keyPath, string valueName, string value);
    }
}
