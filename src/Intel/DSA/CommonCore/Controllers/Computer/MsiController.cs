using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;

namespace Intel.DSA.CommonCore.Controllers.Computer
{
    /// <summary>
    /// Windows Installer's registry records: packed GUIDs and the product codes registered under an
    /// upgrade code.
    /// </summary>
    public class MsiController
    {
        private const string UPGRADE_CODES_PATH = @"SOFTWARE\Classes\Installer\UpgradeCodes\";

        /// <summary>
        /// Windows Installer's packed form: the first three groups reversed and the two hex digits of
        /// each byte of the last two groups swapped, in upper case.
        /// {E220B4DB-8AE5-49E2-90EA-BF47D7E813D0} gives BD4B022E5EA82E9409AEFB747D8E310D.
        /// </summary>
        public static string EncodeGuid(Guid guid)
        {
            return Transpose(guid.ToString("N").ToUpperInvariant());
        }

        /// <summary>
        /// The reverse of EncodeGuid, in either case. Throws FormatException on anything else.
        /// </summary>
        public static Guid DecodeGuid(string packedGuid)
        {
            if (packedGuid == null || packedGuid.Length != 32)
            {
                throw new FormatException($"{packedGuid} is not a packed GUID");
            }

            return Guid.ParseExact(Transpose(packedGuid), "N");
        }

        /// <summary>
        /// The product codes whose packed forms are value names under the upgrade code's key. Names
        /// that do not decode are skipped; empty when the key is missing.
        /// </summary>
        public List<Guid> GetProductCodesFromUpgradeCode(Guid upgradeCode, UninstallerRegistryController registryController)
        {
            var productCodes = new List<Guid>();
            foreach (var packedProductCode in registryController.GetAllValues(RegistryHive.LocalMachine, UPGRADE_CODES_PATH + EncodeGuid(upgradeCode)))
            {
                try
                {
                    productCodes.Add(DecodeGuid(packedProductCode));
                }
                catch (FormatException)
                {
                }
            }

            return productCodes;
        }

        /// <summary>
        /// Packing is its own inverse: reverses the digits of the 8, 4 and 4 digit groups and swaps
        /// each pair of the remaining 16.
        /// </summary>
        private static string Transpose(string hex)
        {
            var transposed = new StringBuilder();
            transposed.Append(Reverse(hex.Substring(0, 8))).Append(Reverse(hex.Substring(8, 4))).Append(Reverse(hex.Substring(12, 4)));
            for (var i = 16; i < 32; i += 2)
            {
                transposed.Append(hex[i + 1]).Append(hex[i]);
            }

            return transposed.ToString();
        }

        private static string Reverse(string text)
        {
            var characters = text.ToCharArray();
            Array.Reverse(characters);
            return new string(characters);
        }
    }
}
