using System.Collections.Generic;
using RaceAbsLogic.AbsAccess;

namespace RaceAbsLogic.ACX
{
    /// <summary>
    /// What a licence the licence tool has verified grants: the user level, the licensed OEM and
    /// OEM group, the flash application, and the licence's properties (such as "Name" and
    /// "AppExpirationDate").
    /// </summary>
    internal class LicenseGrant
    {
        public LicenseGrant(UserLevel level, int oemId, int groupOemId, bool flashEnabled, IDictionary<string, string> properties)
        {
            Level = level;
            OemId = oemId;
            GroupOemId = groupOemId;
            FlashEnabled = flashEnabled;
            Properties = properties;
        }

        public UserLevel Level { get; }

        public int OemId { get; }

        public int GroupOemId { get; }

        public bool FlashEnabled { get; }

        public IDictionary<string, string> Properties { get; }
    }
}
