using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RaceAbsLogic.ACX
{
    /// <summary>
    /// Reads values of the local machine's registry.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// The value <paramref name="key"/> under HKEY_LOCAL_MACHINE\<paramref name="path"/> as
        /// text; null when the key or value does not exist or the system has no registry.
        /// </summary>
        public static string GetRegistryValue(string path, string key)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return null;
            }

            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(path))
            {
                return registryKey?.GetValue(key)?.ToString();
            }
        }
    }
}
