using System.Collections.Generic;
using System.ComponentModel;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.ACX;
using RaceAbsModel.DeviceService;
using Xunit;

namespace RaceAbs.Tests.AbsAccess
{
    [Collection("AbsAccessManager")]
    public class LicenseTests
    {
        /// <summary>
        /// Begins behind the check with a granted licence; reading the licence again, as the
        /// ribbon's Read License does, is refused by the licence tool and takes it all back.
        /// </summary>
        [Fact]
        public void RefusedLicenceLeavesTheLowestLevelAndNoLicensedOem()
        {
            AbsAccessManager access = AbsAccessManager.Instance();
            access.SetProtocol(RaceAbs_Protocol.RaceAbs);
            access.InstantiateAccessManager();
            access.ApplyLicense(new LicenseGrant(UserLevel.Oem, 1, 2, true, new Dictionary<string, string> { { "Name", "Team" } }));
            Assert.Equal("Ixdalin Engineering GmbH", access.GetOEMNameById(access.Licensed_OEM_ID));

            var changed = new List<string>();
            PropertyChangedEventHandler record = (s, e) => changed.Add(e.PropertyName);
            access.PropertyChanged += record;
            try
            {
                Assert.Equal(UserLevel.None, access.ReadLicense(true));
            }
            finally
            {
                access.PropertyChanged -= record;
            }

            Assert.Equal((0, 0), (access.Licensed_OEM_ID, access.Licensed_Group_OEM_ID));
            Assert.False(access.FlashApplicationEnabled);
            Assert.Empty(access.LicenseProperties);
            Assert.Equal("User level: None", access.UserLevelDisplay);
            // The names the main window's title shows for the licensed OEM and group.
            Assert.Equal(string.Empty, access.GetOEMNameById(access.Licensed_OEM_ID) + access.GetOEMGroupNameById(access.Licensed_Group_OEM_ID, access.Licensed_OEM_ID));
            // The names the ribbon follows for its licence and user level labels.
            Assert.Contains("LicenseProperties", changed);
            Assert.Contains("UserLevelDisplay", changed);
        }
    }
}
