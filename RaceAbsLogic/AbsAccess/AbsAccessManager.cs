using System;
using System.Collections.Generic;
using System.IO;
using RaceAbsLogging;
using RaceAbsLogic.Facade;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Transport;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using RaceAbsModel.Wrappers;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The one entry of the program into its logic: the product, CAN interface and baud rate
    /// chosen at start, the protocol facade of the product, the communication state, the
    /// observers, the user level, the parameter definitions and the requests to the unit.
    /// </summary>
    public partial class AbsAccessManager : Notifier
    {
        private static readonly Logger _log = Logger.GetLogger();
        private static readonly object _instanceLock = new object();
        private static AbsAccessManager _instance;

        private RaceAbs_Protocol _product;
        private Baudrates _baudRate = Baudrates._1M;
        private DeviceTypes.DeviceType _canInterface;
        private AbsFacade _facade;
        private State _currentState;
        private CommunicationState _deviceState;
        private string _warningHighLightMessage = string.Empty;
        private bool _showFlash;

        private AbsAccessManager()
        {
            Offlinestate = new Offlinestate(this);
            Initialstate = new Initialstate(this);
            Onlinestate = new Onlinestate(this);
            Flashstate = new Flashstate(this);
            _currentState = Initialstate;
            BaudRateMap = new Dictionary<string, Baudrates>
            {
                { "0", Baudrates._500k },
                { "1", Baudrates._1M }
            };
        }

        #region Events

        /// <summary>The communication state changed; see <see cref="RaiseCommunicationStateChanged"/>.</summary>
        public event EventHandler<DeviceStateArgs> CommunicationStateChanged;

        /// <summary>The ribbon's file items are enabled (true) or disabled.</summary>
        public event EventHandler<bool> RibbonStatusChanged;

        /// <summary>The ribbon's terminal item is enabled (true) or disabled.</summary>
        public event EventHandler<bool> TerminalStatusChanged;

        /// <summary>The unit's CAN baud rate switch changed; the value is a key of <see cref="BaudRateMap"/>.</summary>
        public event EventHandler<string> CanBaudRateModified;

        /// <summary>Shows or hides the busy overlay.</summary>
        public event EventHandler<DecoratorEventsArgs> ShowSplashScreenEvent;

        /// <summary>The user asked for the PED (parameter EEPROM) page.</summary>
        public event EventHandler EEPROM_Clicked;

        /// <summary>The unit's EBR type changed: 1 pressure, 2 torque, 3 power train.</summary>
        public event EventHandler<int> EBRModified;

        #endregion

        /// <summary>The access manager of the program.</summary>
        public static AbsAccessManager Instance()
        {
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new AbsAccessManager();
                }

                return _instance;
            }
        }

        #region Start

        /// <summary>The product chosen at start; the facade made for it decides the protocol.</summary>
        public void SetProtocol(RaceAbs_Protocol product)
        {
            _product = product;
        }

        /// <summary>
        /// The CAN baud rate to connect with. It takes effect at the next connection attempt; a
        /// connected unit keeps its rate until it is told (<see cref="IFacade.SetCanBaudRate"/>)
        /// and powered again.
        /// </summary>
        public void SetBaudRate(Baudrates baudRate)
        {
            _baudRate = baudRate;
        }

        /// <summary>The CAN interface chosen at start.</summary>
        public void SetCanInterface(DeviceTypes.DeviceType canInterface)
        {
            _canInterface = canInterface;
        }

        /// <summary>
        /// Reads the licence, then makes the CAN hardware and the facade of the chosen product, and
        /// links the fault texts of the data folder.
        /// </summary>
        public void InstantiateAccessManager()
        {
            ReadLicense(false);
            CurrentHardware = new CanHardware(_canInterface, CanAdapters.Create(_canInterface), _baudRate);
            _facade = CreateFacade(_product);
            ForgetDefinitions();
            _facade.CheckAndAssignHardware(CurrentHardware);
            LinkDefaultFaultFiles();
            _log.Status("Access manager ready for " + _product + " on " + _canInterface + " at " + _baudRate);
        }

        /// <summary>
        /// The facade of the chosen product: RaceAbs speaks UDS over CAN, RaceAbsM4 KWP2000 over
        /// CAN, EBS UDS over TCP.
        /// </summary>
        private AbsFacade CreateFacade(RaceAbs_Protocol product)
        {
            return new AbsFacade(this, product, TcpEndPoint);
        }

        /// <summary>"host:port" of the EBS unit, taken when the facade is made.</summary>
        public string TcpEndPoint { get; set; } = "127.0.0.1:13400";

        #endregion

        #region Facade and hardware

        public IFacade GetConnectedProtocolFacade()
        {
            return _facade;
        }

        /// <summary>The protocol the facade speaks; <see cref="RaceAbs_Protocol.None"/> before there is one.</summary>
        public RaceAbs_Protocol GetConnectedProtocol
        {
            get { return _facade != null ? _facade.GetConnectedProtocol : RaceAbs_Protocol.None; }
        }

        /// <summary>The CAN hardware chosen at start.</summary>
        public CanHardware CurrentHardware { get; private set; }

        /// <summary>The CAN hardware, for its device type.</summary>
        public CanHardware GetDeviceInfo
        {
            get { return CurrentHardware; }
        }

        /// <summary>The values of the unit's baud rate switch, as its page hands them on, and their rates.</summary>
        public Dictionary<string, Baudrates> BaudRateMap { get; }

        #endregion

        #region State

        /// <summary>The state of the communication with the unit; Error until a first connection.</summary>
        public CommunicationState DeviceState
        {
            get { return _deviceState; }
        }

        /// <summary>
        /// Sets the communication state, raises <see cref="CommunicationStateChanged"/> and
        /// PropertyChanged "DeviceState". A connection attempt (TryToConnect) takes the baud rate
        /// chosen last.
        /// </summary>
        public void RaiseCommunicationStateChanged(CommunicationState state)
        {
            _deviceState = state;
            if (state == CommunicationState.TryToConnect && CurrentHardware != null && CurrentHardware.GetBaudRate != _baudRate)
            {
                CurrentHardware.ChangeBaudRate(_baudRate);
            }

            _log.Trace("Communication state " + state);
            CommunicationStateChanged?.Invoke(this, new DeviceStateArgs(state));
            RaisePropertyChanged(nameof(DeviceState));
        }

        /// <summary>What the access manager does with the unit; compare with the state objects.</summary>
        public State State
        {
            get { return _currentState; }
            set
            {
                _log.Trace("State " + _currentState + " -> " + value);
                _currentState = value;
            }
        }

        /// <summary>The current state, as the flasher reaches its transport layer.</summary>
        public State currentstate
        {
            get { return _currentState; }
        }

        public State Offlinestate { get; }

        public State Initialstate { get; }

        public State Onlinestate { get; }

        public State Flashstate { get; }

        #endregion

        #region Notifications

        public void SetRibbonStatus(bool enabled)
        {
            RibbonStatusChanged?.Invoke(this, enabled);
        }

        public void SetTerminalStatus(bool enabled)
        {
            TerminalStatusChanged?.Invoke(this, enabled);
        }

        /// <summary>The terminal window is open.</summary>
        public void RaiseTerminalLoaded()
        {
            _log.Status("Terminal opened");
        }

        public void NotifyEEPROMClick()
        {
            EEPROM_Clicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The user asked for the flash page: PropertyChanged "ShowFlash".</summary>
        public void NotifyFlashClick()
        {
            _showFlash = true;
            RaisePropertyChanged(nameof(ShowFlash));
        }

        /// <summary>True once the user asked for the flash page.</summary>
        public bool ShowFlash
        {
            get { return _showFlash; }
        }

        /// <summary>The unit's baud rate switch holds <paramref name="baudRateKey"/>, a key of <see cref="BaudRateMap"/>.</summary>
        public void NotifyBaudRateModification(string baudRateKey)
        {
            CanBaudRateModified?.Invoke(this, baudRateKey);
        }

        /// <summary>The unit's EBR type is <paramref name="ebrType"/>.</summary>
        public void NotifyEBRModification(byte ebrType)
        {
            EBRModified?.Invoke(this, ebrType);
        }

        /// <summary>
        /// The ABS off position switch selects the application parameter file
        /// <paramref name="applicationXmlName"/>: PropertyChanged "AbsOffPositionApplication".
        /// </summary>
        public void NotifyAbsOffPosition(string applicationXmlName)
        {
            AbsOffPositionApplication = applicationXmlName;
            RaisePropertyChanged(nameof(AbsOffPositionApplication));
        }

        /// <summary>The application parameter file the ABS off position switch selects.</summary>
        public string AbsOffPositionApplication { get; private set; }

        /// <summary>The warning the ribbon shows; PropertyChanged "WarningHighLightMessage".</summary>
        public string WarningHighLightMessage
        {
            get { return _warningHighLightMessage; }
            set
            {
                _warningHighLightMessage = value;
                RaisePropertyChanged(nameof(WarningHighLightMessage));
            }
        }

        /// <summary>The theme of the windows.</summary>
        public string ThemeName { get; set; }

        #endregion

        #region Layouts

        /// <summary>The layout folder the unit's software maps to, as its number.</summary>
        public string SWLayoutMapId { get; set; }

        /// <summary>The application path before the last <see cref="SetApplicationPath"/>.</summary>
        public string PreviousApplicationPath { get; private set; }

        /// <summary>
        /// Moves the facade to another layout folder; the facade raises ApplicationPathChanged.
        /// </summary>
        public void SetApplicationPath(string applicationPath)
        {
            PreviousApplicationPath = _facade.ApplicationPath;
            _facade.ApplicationPath = applicationPath;
        }

        /// <summary>The layout reload is over: its application path is the one to go back to.</summary>
        public void NotifyReloadLayoutComplete()
        {
            PreviousApplicationPath = _facade.ApplicationPath;
        }

        /// <summary>
        /// Points the application path at the connected unit's layout. The protocols before ASAM
        /// have no layouts: their pages are in the data folder itself. From ASAM on, online, the
        /// unit's layout id names the layout folder, and a unit whose layout the program does not
        /// know gets the default layout 1; offline the ribbon picks the layout marked "*".
        /// </summary>
        internal void SelectDeviceLayout(bool online)
        {
            string commonPath = _facade.ApplicationCommonPath();
            if (GetConnectedProtocol < RaceAbs_Protocol.ASAM)
            {
                SetApplicationPath(commonPath);
            }
            else if (online)
            {
                string unitLayout = Path.Combine(commonPath, "_" + SWLayoutMapId);
                SetApplicationPath(!string.IsNullOrEmpty(SWLayoutMapId) && Directory.Exists(unitLayout) ? unitLayout : Path.Combine(commonPath, "_1"));
            }
        }

        /// <summary>The layout folders ("_1", "_7", ...) in the facade's data folder.</summary>
        public string[] GetLayoutList()
        {
            string commonPath = _facade.ApplicationCommonPath();
            if (!Directory.Exists(commonPath))
            {
                return new string[0];
            }

            string[] folders = Directory.GetDirectories(commonPath, "_*");
            for (int i = 0; i < folders.Length; i++)
            {
                folders[i] = Path.GetFileName(folders[i]);
            }

            return folders;
        }

        #endregion
    }
}
