// Stand-in for the licence tool (ACX.ULM.License.exe with ExpSigner.dll), a licence server that
// is not part of this program. It always refuses: no licence file is verified, so the user level
// stays None and no OEM is licensed.
namespace RaceAbsLogic.ACX
{
    /// <summary>
    /// Verifies a licence file and tells what it grants.
    /// </summary>
    internal static class LicenseTool
    {
        /// <summary>What the licence file grants; null when it is not verified.</summary>
        public static LicenseGrant Verify(string licenseFile)
        {
            return null;
        }
    }
}
