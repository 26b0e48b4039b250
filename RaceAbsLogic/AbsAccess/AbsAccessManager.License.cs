using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using RaceAbsLogic.ACX;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The user level and the OEM the licence grants, and the OEM the connected unit belongs to.
    /// </summary>
    public partial class AbsAccessManager
    {
        private UserLevel _userLevel = UserLevel.None;
        private IDictionary<string, string> _licenseProperties = new Dictionary<string, string>();
        private bool _flashApplicationEnabled;
        private int _licensedOemId;
        private int _licensedGroupOemId;
        private int _deviceOemId;
        private int _deviceGroupOemId;
        private Dictionary<int, string> _oemNames;
        private Dictionary<int, Dictionary<int, string>> _oemGroupNames;

        #region Licence

        /// <summary>The user level the licence grants; None without a licence.</summary>
        public UserLevel GetUserLevel
        {
            get { return _userLevel; }
        }

        /// <summary>The user level as the ribbon shows it.</summary>
        public string UserLevelDisplay
        {
            get { return "User level: " + _userLevel; }
        }

        /// <summary>The properties of the licence, such as "Name" and "AppExpirationDate"; empty without a licence.</summary>
        public IDictionary<string, string> LicenseProperties
        {
            get { return _licenseProperties; }
        }

        /// <summary>What reading the licence found, as text.</summary>
        public string LicenseReadInfo { get; private set; }

        /// <summary>True when the licence grants the flash application.</summary>
        public bool FlashApplicationEnabled
        {
            get { return _flashApplicationEnabled; }
        }

        /// <summary>
        /// Has the licence tool verify the licence file the registry names and applies what it
        /// grants. Without a verified licence the user level is None and no OEM is licensed.
        /// </summary>
        /// <param name="userRequested">True when the user asked for it; the outcome is then logged as status.</param>
        public UserLevel ReadLicense(bool userRequested)
        {
            string licenseFile = RegistryHelper.GetRegistryValue(RaceAbs_License_Header.RegistryPath, RaceAbs_License_Header.RegistryKey);
            if (string.IsNullOrEmpty(licenseFile))
            {
                licenseFile = RegistryHelper.GetRegistryValue(RaceAbs_License_Header.Registry64BitPath, RaceAbs_License_Header.RegistryKey);
            }

            LicenseGrant grant = string.IsNullOrEmpty(licenseFile) ? null : LicenseTool.Verify(licenseFile);
            LicenseReadInfo = grant != null
                ? "Licence verified"
                : string.IsNullOrEmpty(licenseFile)
                    ? "No licence file registered"
                    : "Licence not verified: the licence tool is not available";
            ApplyLicense(grant);
            if (userRequested)
            {
                _log.Status(LicenseReadInfo);
            }

            return _userLevel;
        }

        /// <summary>
        /// Applies what a verified licence grants, or, for null, takes everything back: user
        /// level, licensed OEM and group, flash application and licence properties. Raises
        /// PropertyChanged for each and tells the observers the user level. Without the flash
        /// application the flash page is no longer shown.
        /// </summary>
        internal void ApplyLicense(LicenseGrant grant)
        {
            _userLevel = grant != null ? grant.Level : UserLevel.None;
            _licensedOemId = grant != null ? grant.OemId : 0;
            _licensedGroupOemId = grant != null ? grant.GroupOemId : 0;
            _flashApplicationEnabled = grant != null && grant.FlashEnabled;
            _licenseProperties = grant != null ? grant.Properties : new Dictionary<string, string>();
            RaisePropertyChanged(nameof(Licensed_OEM_ID));
            RaisePropertyChanged(nameof(Licensed_Group_OEM_ID));
            RaisePropertyChanged(nameof(FlashApplicationEnabled));
            if (!_flashApplicationEnabled && _showFlash)
            {
                _showFlash = false;
                RaisePropertyChanged(nameof(ShowFlash));
            }

            RaisePropertyChanged(nameof(LicenseProperties));
            RaisePropertyChanged(nameof(UserLevelDisplay));
            NotifyUserLevel(_userLevel);
        }

        /// <summary>Has the licence tool show the details of the licence.</summary>
        public void ShowLicenseDetailsDialog()
        {
            _log.Warn("No licence details to show: " + LicenseReadInfo);
        }

        #endregion

        #region OEM

        /// <summary>The OEM the licence is for; 0 for none.</summary>
        public int Licensed_OEM_ID
        {
            get { return _licensedOemId; }
        }

        /// <summary>The OEM group the licence is for; 0 for none.</summary>
        public int Licensed_Group_OEM_ID
        {
            get { return _licensedGroupOemId; }
        }

        /// <summary>The OEM the connected unit is registered to; PropertyChanged "Device_OEM_ID".</summary>
        public int Device_OEM_ID
        {
            get
            {
                return _deviceOemId;
            }

            internal set
            {
                _deviceOemId = value;
                RaisePropertyChanged(nameof(Device_OEM_ID));
            }
        }

        /// <summary>The OEM group the connected unit is registered to; 0 for none.</summary>
        public int Device_Group_OEM_ID
        {
            get
            {
                return _deviceGroupOemId;
            }

            internal set
            {
                _deviceGroupOemId = value;
                RaisePropertyChanged(nameof(Device_Group_OEM_ID));
            }
        }

        /// <summary>The name of an OEM; empty for an unknown id.</summary>
        public string GetOEMNameById(int oemId)
        {
            LoadOemNames();
            string name;
            return _oemNames.TryGetValue(oemId, out name) ? name : string.Empty;
        }

        /// <summary>The name of a group of an OEM; empty for an unknown group.</summary>
        public string GetOEMGroupNameById(int groupOemId, int oemId)
        {
            LoadOemNames();
            Dictionary<int, string> groups;
            string name;
            return _oemGroupNames.TryGetValue(oemId, out groups) && groups.TryGetValue(groupOemId, out name) ? name : string.Empty;
        }

        /// <summary>Reads the names of the OEMs and their groups from OemNames.xml in the data folder once.</summary>
        private void LoadOemNames()
        {
            if (_oemNames != null)
            {
                return;
            }

            Dictionary<int, string> oemNames = new Dictionary<int, string>();
            Dictionary<int, Dictionary<int, string>> groupNames = new Dictionary<int, Dictionary<int, string>>();
            ReadOemNameFile(Path.Combine(_facade.ApplicationCommonPath(), "OemNames.xml"), oemNames, groupNames);
            _oemGroupNames = groupNames;
            _oemNames = oemNames;
        }

        /// <summary>
        /// Reads the names of the OEMs and of their groups by their ids; none when there is no file:
        /// <code><![CDATA[
        /// <OemNames>
        ///   <Oem Id="1" Name="Ixdalin Engineering GmbH">
        ///     <Group Id="2" Name="Racing" />
        ///   </Oem>
        /// </OemNames>
        /// ]]></code>
        /// </summary>
        /// <exception cref="InvalidDataException">The file is not a list of OEM names.</exception>
        internal static void ReadOemNameFile(string path, Dictionary<int, string> oemNames, Dictionary<int, Dictionary<int, string>> groupNames)
        {
            if (!File.Exists(path))
            {
                _log.Warn("No OEM names " + path);
                return;
            }

            foreach (XElement oem in ReadDataFile(path, "OemNames", "Oem"))
            {
                int oemId = ReadOemId(path, oem);
                oemNames[oemId] = (string)oem.Attribute("Name");
                groupNames[oemId] = new Dictionary<int, string>();
                foreach (XElement group in oem.Elements())
                {
                    if (group.Name != "Group")
                    {
                        throw DefinitionReader.Error(Path.GetFileName(path), group, "an Oem holds Group elements.");
                    }

                    groupNames[oemId][ReadOemId(path, group)] = (string)group.Attribute("Name");
                }
            }
        }

        private static int ReadOemId(string path, XElement element)
        {
            int id;
            if (!int.TryParse((string)element.Attribute("Id"), NumberStyles.None, CultureInfo.InvariantCulture, out id) || element.Attribute("Name") == null)
            {
                throw DefinitionReader.Error(Path.GetFileName(path), element, "an " + element.Name + " needs a whole number Id and a Name.");
            }

            return id;
        }

        #endregion
    }
}
