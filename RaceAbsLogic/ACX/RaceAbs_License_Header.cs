namespace RaceAbsLogic.ACX
{
    /// <summary>
    /// Where the licence tool records the licence file of this program in the registry.
    /// </summary>
    public static class RaceAbs_License_Header
    {
        /// <summary>The key under HKEY_LOCAL_MACHINE, as a 32-bit program sees it.</summary>
        public static readonly string RegistryPath = @"SOFTWARE\Ixdalin_Engineering_GmbH\RaceAbs\License";

        /// <summary>The same key as a 32-bit program's entry seen from a 64-bit one.</summary>
        public static readonly string Registry64BitPath = @"SOFTWARE\WOW6432Node\Ixdalin_Engineering_GmbH\RaceAbs\License";

        /// <summary>The value that holds the path of the licence file.</summary>
        public static readonly string RegistryKey = "LicenseFile";
    }
}
