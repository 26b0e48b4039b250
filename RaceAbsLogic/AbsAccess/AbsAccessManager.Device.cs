using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Facade;
using RaceAbsLogic.Fps;
using RaceAbsLogic.Response;
using RaceAbsModel.Devices;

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

        /// <summary>The date of the build, as local date text.</summary>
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
            MemoryObj build = EcuInfoRequest("ReadParameter0");
            if (build == null)
            {
                return;
            }

            _facade.Request(Completion.None, new[] { build }, src, Session_Control_Type.NONE, token =>
            {
                _facade.ReadBlock(build, token);
                BuildName = ValueOf(build, "meaBuildName", 0) ?? BuildName;
                string ticks = ValueOf(build, "meaBuildDate", 0);
                // The local date text, as the fault page's header makes it from the unit's tick count.
                BuildDate = ticks == null ? BuildDate : new DateTime(Convert.ToInt64(ticks, CultureInfo.InvariantCulture)).ToLocalTime().ToString(CultureInfo.CurrentCulture);
                BuildCanActive = ValueOf(build, "meaBuildCanActive", 0) ?? BuildCanActive;
            });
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
            _facade.Request(Completion.None, null, src, Session_Control_Type.NONE, ReadDeviceFacts);
        }

        /// <summary>
        /// Reads the unit's identification, the request "ReadDeviceInfo" of EcuInfo.xml, and takes
        /// each of its segments named as one of the facts below as an unsigned big-endian number:
        /// CurrentDeviceVersion, Device_OEM_ID, Device_Group_OEM_ID, SWLayoutMapId, VAF_Version
        /// (a version other than 0 makes VAFInfoRequired), and the flags MCUCanRequired,
        /// CAN1CyleTimeRequired, FailureInfoOnCANRequired, MonitorInfoRequired and IsEbdSupported
        /// (true for a value other than 0). Without that request nothing is read.
        /// </summary>
        internal void ReadDeviceFacts(CancellationToken token)
        {
            MemoryObj info = EcuInfoRequest("ReadDeviceInfo");
            if (info == null)
            {
                return;
            }

            _facade.ReadBlock(info, token);
            foreach (KeyValuePair<string, ArraySegment<byte>> fact in info.DataSegments)
            {
                int value = (int)AbsConverter.ReadUnsigned(fact.Value, 0, fact.Value.Count);
                switch (fact.Key)
                {
                    case nameof(CurrentDeviceVersion): CurrentDeviceVersion = value; break;
                    case nameof(Device_OEM_ID): Device_OEM_ID = value; break;
                    case nameof(Device_Group_OEM_ID): Device_Group_OEM_ID = value; break;
                    case nameof(SWLayoutMapId): SWLayoutMapId = value.ToString(CultureInfo.InvariantCulture); break;
                    case nameof(VAF_Version):
                        VAFInfoRequired = value != 0;
                        VAF_Version = value;
                        break;
                    case nameof(MCUCanRequired): MCUCanRequired = value != 0; break;
                    case nameof(CAN1CyleTimeRequired): CAN1CyleTimeRequired = value != 0; break;
                    case nameof(FailureInfoOnCANRequired): FailureInfoOnCANRequired = value != 0; break;
                    case nameof(MonitorInfoRequired): MonitorInfoRequired = value != 0; break;
                    case nameof(IsEbdSupported): IsEbdSupported = value != 0; break;
                }
            }
        }

        /// <summary>A request of the data folder's EcuInfo.xml; null when there is no such file or request.</summary>
        private MemoryObj EcuInfoRequest(string name)
        {
            string file = Path.Combine(_facade.ApplicationCommonPath(), "EcuInfo.xml");
            MemoryObj request;
            return File.Exists(file) && ReadParameterXmls(file, GetConnectedProtocol.ToString()).ReadParameters.TryGetValue(name, out request)
                ? request
                : null;
        }

        public bool MCUCanRequired { get; internal set; }

        public bool CAN1CyleTimeRequired { get; internal set; }

        public bool FailureInfoOnCANRequired { get; internal set; }

        public bool MonitorInfoRequired { get; internal set; }

        /// <summary>True when the unit has the electronic brake force distribution parameters.</summary>
        public bool IsEbdSupported { get; internal set; }

        /// <summary>True while the unit's pump is locked, as the testing page last read it.</summary>
        public bool IsPumpLocked { get; set; }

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
