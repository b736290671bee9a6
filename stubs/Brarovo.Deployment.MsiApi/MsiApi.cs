// Stand-in for the maker's wrapper of Windows Installer, which this machine lacks. Products are
// read from the registry (under Mono a file-backed one, placed by MONO_REGISTRY_PATH): one key a
// product, HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ProductCode}, with string
// values UpgradeCode, VersionString and Publisher.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Win32;

namespace Brarovo.Deployment
{
    public static class MsiApi
    {
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const int ErrorUnknownProduct = 1605;
        private const int ErrorUnknownProperty = 1608;

        public static IEnumerable<Guid> GetRelatedProducts(Guid upgradeCode)
        {
            using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(UninstallKeyPath))
            {
                return uninstallKey == null
                    ? Array.Empty<Guid>()
                    : ProductCodes(uninstallKey)
                        .Where(product => Guid.TryParse(ReadValue(uninstallKey, product.Value, "UpgradeCode"), out Guid code) && code == upgradeCode)
                        .Select(product => product.Key)
                        .ToArray();
            }
        }

        public static string GetInfo(Guid productCode, string property)
        {
            using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(UninstallKeyPath))
            {
                string keyName = uninstallKey == null
                    ? null
                    : ProductCodes(uninstallKey).Where(product => product.Key == productCode).Select(product => product.Value).FirstOrDefault();
                if (keyName == null)
                {
                    throw new Win32Exception(ErrorUnknownProduct);
                }

                return ReadValue(uninstallKey, keyName, property) ?? throw new Win32Exception(ErrorUnknownProperty);
            }
        }

        /// <summary>
        /// Product code to key name, for every subkey named by a GUID (the name's case may differ).
        /// </summary>
        private static IEnumerable<KeyValuePair<Guid, string>> ProductCodes(RegistryKey uninstallKey)
        {
            foreach (string name in uninstallKey.GetSubKeyNames())
            {
                if (Guid.TryParse(name, out Guid code))
                {
                    yield return new KeyValuePair<Guid, string>(code, name);
                }
            }
        }

        private static string ReadValue(RegistryKey parent, string subKeyName, string valueName)
        {
            using (RegistryKey key = parent.OpenSubKey(subKeyName))
            {
                return key?.GetValue(valueName) as string;
            }
        }
    }
}
