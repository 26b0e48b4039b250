using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using RaceAbsLogging;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Flash;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogic.Transport;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;

namespace RaceAbsLogic.Facade
{
    /// <summary>
    /// The protocol services of one product: ABS speaks UDS on CAN with security access, ABS M4
    /// KWP2000 on CAN, EBS UDS over TCP (DoIP). The requests of the parameter definitions carry
    /// their own service bytes; the sessions, security access, memory by address, fault memory,
    /// downloads and routines take the product's (<see cref="ServiceSet"/>). Offline, the
    /// mock-up device answers reads and writes from an image the facade keeps.
    /// </summary>
    public partial class AbsFacade : IUdsFacade
    {
        private const string IconUri = "pack://application:,,,/RaceAbsViewMvvm;component/Resources/RaceAbs_New.ico";
        private const string ErrorImageUri = "pack://application:,,,/RaceAbsViewMvvm;component/Resources/AbsError.png";
        private const string DriverResourcePrefix = "RaceAbsLogic.Drivers.";

        /// <summary>The unit's device id: its identifier F191.</summary>
        private static readonly byte[] DeviceId = { 0x02, 0x65, 0x10, 0x20 };

        /// <summary>The device id of the units with the XCP measurement interface.</summary>
        private static readonly byte[] DeviceXcpId = { 0x02, 0x65, 0x10, 0x21 };

        private static readonly Logger _log = Logger.GetLogger();

        private readonly AbsAccessManager _access;
        private readonly ServiceSet _services;
        private readonly string _versionName;
        private readonly string _deviceName;
        private readonly string _tcpEndPoint;
        private string _applicationPath;

        /// <param name="access">The access manager whose session and device facts the facade keeps up to date.</param>
        /// <param name="product">The product chosen at start: RaceAbs, RaceAbsM4 or EBS.</param>
        /// <param name="tcpEndPoint">"host:port" of the EBS unit.</param>
        internal AbsFacade(AbsAccessManager access, RaceAbs_Protocol product, string tcpEndPoint)
        {
            switch (product)
            {
                case RaceAbs_Protocol.RaceAbs:
                    GetConnectedProtocol = RaceAbs_Protocol.CAN;
                    _versionName = "ABS";
                    break;
                case RaceAbs_Protocol.RaceAbsM4:
                    GetConnectedProtocol = RaceAbs_Protocol.KWP;
                    _versionName = "ABS M4";
                    break;
                case RaceAbs_Protocol.EBS:
                    GetConnectedProtocol = RaceAbs_Protocol.TCP;
                    _versionName = "EBS";
                    break;
                default:
                    throw new ArgumentException("No facade serves the product " + product + ".", nameof(product));
            }

            _access = access;
            _services = GetConnectedProtocol == RaceAbs_Protocol.KWP ? ServiceSet.Kwp : ServiceSet.Uds;
            _deviceName = _versionName.Replace(" ", string.Empty).ToLowerInvariant();
            _tcpEndPoint = tcpEndPoint;
            _testerTimer = new System.Threading.Timer(TesterPresentTick);
        }

        #region Events

        public event EventHandler<string> DeviceNotAckowledging;

        public event EventHandler ApplicationPathChanged;

        public event AsyncCompletedEventHandler ConnectCompleted;

        public event AsyncCompletedEventHandler EstablishConnectionCompleted;

        public event AsyncCompletedEventHandler SecurityEcuAccessCompleted;

        public event EventHandler<StartDiagnosticSessionCompletedEventArgs> StartDiagnosticSessionCompleted;

        public event AsyncCompletedEventHandler CloseConnectionCompleted;

        public event EventHandler<ChangeSessionCompletedEventArgs> ChangeSessionCompleted;

        public event EventHandler<FlashStepCompletedEventArgs> FlashStepCompleted;

        public event ReadParameterCompletedEventHandler ReadParameterCompleted;

        public event WriteParameterCompletedEventHandler WriteParameterCompleted;

        public event GenericRequestCompletedEventHandler GenericRequestCompleted;

        public event ImportCompletedEventHandler ImportCompleted;

        public event ReadFeaturesCompletedEventHandler ReadFeaturesCompleted;

        public event ReadFpsCompletedEventHandler ReadFpsCompleted;

        public event ReadEcuCompletedEventHandler ReadEcuCompleted;

        public event ClearDiagInfoCompletedEventHandler ClearDiagInfoCompleted;

        public event ReadSensorCompletedEventHandler ReadSensorCompleted;

        public event TestingParameterCompletedEventHandler TestingParameterCompleted;

        /// <summary>Reports the end of an import of a parameter file.</summary>
        internal void RaiseImportCompleted(AbsCompletedEventArgs<MemoryObj> e)
        {
            ImportCompleted?.Invoke(this, e);
        }

        #endregion

        #region Product

        public string VersionName()
        {
            return _versionName;
        }

        public string DisplayIcon()
        {
            return IconUri;
        }

        public string AbsErrorImage
        {
            get { return ErrorImageUri; }
        }

        /// <summary>"abs", "absm4" or "ebs": the extension of the product's parameter files.</summary>
        public string DeviceName()
        {
            return _deviceName;
        }

        public string ProtocolFilterString()
        {
            return _versionName + " parameter files (*." + _deviceName + ")|*." + _deviceName;
        }

        public RaceAbs_Protocol GetConnectedProtocol { get; }

        /// <summary>True for ABS, the unit that needs security access before the session.</summary>
        public bool IsSecurityAccess
        {
            get { return GetConnectedProtocol == RaceAbs_Protocol.CAN; }
        }

        /// <summary>The value's converter: the one of the segment named as the object's parameter.</summary>
        public IAbsConverter GetAbsConverter(MemoryObj obj)
        {
            MemoryLookup lookup;
            return obj.ParameterName != null && obj.SubLookup.TryGetValue(obj.ParameterName, out lookup) ? lookup.AbsConverter : null;
        }

        #endregion

        #region Sessions

        /// <summary>Reads run in the session the unit is in.</summary>
        public Session_Control_Type ReadSessionType
        {
            get { return Session_Control_Type.NONE; }
        }

        public Session_Control_Type WriteSessionType
        {
            get { return Session_Control_Type.NONE; }
        }

        public Session_Control_Type TestSessionType
        {
            get { return Session_Control_Type.TEST; }
        }

        public Session_Control_Type PumpBrakeActivationSessionType
        {
            get { return Session_Control_Type.TEST; }
        }

        public Session_Control_Type ECUSessionType
        {
            get { return Session_Control_Type.NONE; }
        }

        public Session_Control_Type ReadECUSessionType
        {
            get { return Session_Control_Type.NONE; }
        }

        public Session_Control_Type ProgrammingSessionType
        {
            get { return Session_Control_Type.Programming_Session; }
        }

        #endregion

        #region Files

        /// <summary>The program's data folder, "Data" beside the program.</summary>
        public string ApplicationCommonPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        }

        /// <summary>The layout folder; null until a layout is chosen. A change raises <see cref="ApplicationPathChanged"/>.</summary>
        public string ApplicationPath
        {
            get
            {
                return _applicationPath;
            }

            set
            {
                if (value == _applicationPath)
                {
                    return;
                }

                _applicationPath = value;
                ApplicationPathChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Reads every definition file of the layout folder again into the access manager.</summary>
        public void UpdateBackendXmls()
        {
            foreach (string file in Directory.GetFiles(ApplicationPath, "*.xml"))
            {
                _access.ReadParameterXmls(file, GetConnectedProtocol.ToString());
            }
        }

        public string GetAbsSeqPath
        {
            get { return Path.Combine(ApplicationCommonPath(), "RACE_Bleeding.xml"); }
        }

        public string GetAbsSeqPath_BB
        {
            get { return Path.Combine(ApplicationCommonPath(), "RACE_Bleeding_BB.xml"); }
        }

        public string GetAbsSeqPath_LLRR
        {
            get { return Path.Combine(ApplicationCommonPath(), "RACE_Bleeding_LLRR.xml"); }
        }

        public string GetAbsResetPressureSensorOffset
        {
            get { return Path.Combine(ApplicationCommonPath(), "RACE_Reset_Pressure_Sensor_Offset.xml"); }
        }

        #endregion

        #region Flash

        public string AbsFlashPath { get; set; }

        public byte[] Device_Id
        {
            get { return (byte[])DeviceId.Clone(); }
        }

        public byte[] Device_XCP_Id
        {
            get { return (byte[])DeviceXcpId.Clone(); }
        }

        /// <summary>The device id an application hex file for the unit holds.</summary>
        public byte[] Device_Id_Hex
        {
            get { return Device_Id; }
        }

        public byte[] Device_Id_XCP_Hex
        {
            get { return Device_XCP_Id; }
        }

        /// <summary>The application sectors of the unit's flash: 0x20000 to 0x80000.</summary>
        public List<FlashSector> GetFlashMap
        {
            get
            {
                return new List<FlashSector>
                {
                    new FlashSector { Type = FlashSectorType.Application, StartAddress = 0x00020000, Size = 0x00020000 },
                    new FlashSector { Type = FlashSectorType.Application, StartAddress = 0x00040000, Size = 0x00040000 }
                };
            }
        }

        public List<FlashSector> GetFlashMapXCP
        {
            get { return GetFlashMap; }
        }

        public string GetFunctionDriverFile
        {
            get { return DriverResourcePrefix + "0265R10209_TMSx70FunctionDriver_v113.hex"; }
        }

        public string GetFunctionDriverFileXCP
        {
            get { return DriverResourcePrefix + "0265R10209_TMSx70FunctionDriver_XCP_v113.hex"; }
        }

        /// <summary>The CAN ids the base driver answers on: request and response id, 4 bytes each, then unused bytes.</summary>
        public byte[] Get_CAN_ID_PATCH
        {
            get { return CanIdPatch(0xFFFFFFFF, 0xFFFFFFFF); }
        }

        /// <summary>As <see cref="Get_CAN_ID_PATCH"/>, then the XCP command and response ids.</summary>
        public byte[] Get_CAN_ID_PATCH_XCP
        {
            get { return CanIdPatch(IsoTpChannel.RequestId + 1, IsoTpChannel.ResponseId + 1); }
        }

        private static byte[] CanIdPatch(uint xcpRequestId, uint xcpResponseId)
        {
            var patch = new List<byte>();
            foreach (uint id in new[] { IsoTpChannel.RequestId, IsoTpChannel.ResponseId, xcpRequestId, xcpResponseId })
            {
                patch.AddRange(new[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id });
            }

            return patch.ToArray();
        }

        #endregion
    }
}
