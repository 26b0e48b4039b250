using System;
using System.Threading;
using RaceAbsLogic.Fps;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// What the access manager knows of the connected unit: its build information, its software
    /// and what it supports, and the fault texts that fit it.
    /// </summary>
    public partial class AbsAccessManager
    {
        private int _vafVersion;

        #region Build information

        /// <summary>The name of the calibration build written to the unit.</summary>
        public string BuildName { get; set; } = string.Empty;

        /// <summary>The date of the build, as the unit holds it.</summary>
        public string BuildDate { get; set; } = string.Empty;

        /// <summary>"1" when the build has CAN active, "0" otherwise.</summary>
        public string BuildCanActive { get; set; } = string.Empty;

        /// <summary>True when the unit's software holds build information.</summary>
        public bool BuildInfoRequired { get; set; }

        /// <summary>The major software version from which on the unit holds build information.</summary>
        public int GetBuildInfoStartIndex { get; internal set; }

        /// <summary>Reads the build information from the unit into <see cref="BuildName"/>, <see cref="BuildDate"/> and <see cref="BuildCanActive"/>.</summary>
        public void ReadBuildInfo(CancellationTokenSource src)
        {
            throw new NotImplementedException("pending: facade");
        }

        #endregion

        #region Software

        /// <summary>The software version of the unit, as a number.</summary>
        public int CurrentDeviceVersion { get; internal set; }

        /// <summary>True when the unit's software has vehicle application functions.</summary>
        public bool VAFInfoRequired { get; internal set; }

        /// <summary>The version of the unit's vehicle application functions; PropertyChanged "VAF_Version".</summary>
        public int VAF_Version
        {
            get
            {
                return _vafVersion;
            }

            internal set
            {
                _vafVersion = value;
                RaisePropertyChanged(nameof(VAF_Version));
            }
        }

        /// <summary>Reads the unit's vehicle application function version into <see cref="VAF_Version"/>.</summary>
        public void ReadVAFInfo(CancellationTokenSource src)
        {
            throw new NotImplementedException("pending: facade");
        }

        public bool MCUCanRequired { get; internal set; }

        public bool CAN1CyleTimeRequired { get; internal set; }

        public bool FailureInfoOnCANRequired { get; internal set; }

        public bool MonitorInfoRequired { get; internal set; }

        /// <summary>True when the unit has the electronic brake force distribution parameters.</summary>
        public bool IsEbdSupported { get; internal set; }

        /// <summary>True while the unit's pump is locked.</summary>
        public bool IsPumpLocked { get; internal set; }

        /// <summary>The sensor reads of the testing definitions.</summary>
        public Sensors Sensors { get; private set; }

        #endregion

        #region Fault texts

        /// <summary>The diagnostic error file of the UDS units linked last; null before one.</summary>
        public TKWinXErrors GetUdsTkWinxErrors { get; private set; }

        /// <summary>The KWP fault file linked last; null before one.</summary>
        public FpsFile Fps { get; private set; }

        /// <summary>True once the user linked a fault file himself.</summary>
        public bool UserFpsOpened { get; set; }

        #endregion
    }
}
