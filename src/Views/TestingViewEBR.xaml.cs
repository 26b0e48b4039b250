/*
 * Code-behind for a WPF view where the operator runs EBR test, actuation and calibration sequences
 * and watches live sensor values. The constructor loads one parameter XML per sequence, builds
 * sensor controls from the "ReadSensor" group and subscribes to facade and access-manager events.
 * A 250 ms DispatcherTimer polls sensors, gated by the flags blockUpdate, focusLost and
 * wizardRunning. Wizards run modally through startWizard (interactive) or
 * StartWizarNonInteractive, which stop polling and cancel tokens. Replies arrive in
 * _facade_TestingParameterCompleted and _facade_GenericRequestCompleted, keyed by request tag;
 * pump lock state is read on tab focus and after a wizard window closes, and drives which pump
 * buttons are enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DevExpress.Xpf.Core;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogging;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using RaceAbsViewMvvm.Interface;
using RaceAbsViewMvvm.Launcher.LaunchApplications;
using RaceAbsViewMvvm.Sequenzen;
using RaceAbsViewMvvm.UserControls;
using static RaceAbsViewMvvm.Sequenzen.SeqInterpreter;
using Button = System.Windows.Controls.Button;

namespace RaceAbsViewMvvm.Views
{
	/// <summary>
	/// Interaction logic for TestingViewEBR.xaml
	/// </summary>
	public partial class TestingViewEBR : BaseDataUserControl, IObserver, INotifyPropertyChanged
	{
		Logger mylog = Logger.GetLogger();
		/// <summary>
		/// Session type the facade reported at construction; failure and window-close paths copy it
		/// back into SensorReadSession.
		/// </summary>
		private Session_Control_Type OriginalSensorReadSession = Session_Control_Type.TEST;
		/// <summary>
		/// Session passed with every sensor read; changed by a testing session change or a
		/// REPROGRAM non-interactive wizard.
		/// </summary>
		private Session_Control_Type SensorReadSession = Session_Control_Type.TEST;
		/// <summary>
		/// Starts true so the first TabGotFocusObserver call creates tokens and reads pump lock
		/// status; while true, sensorUpdate skips reads and _facade_DeviceNotAckowledging does
		/// nothing.
		/// </summary>
		private bool focusLost = true;
		/// <summary>
		/// Also used as a filter: _facade_TestingParameterCompleted drops replies whose first
		/// memory object came from any other file.
		/// </summary>
		private string _fileName = "Testing.xml";
		/// <summary>
		/// Main testing parameters: its "ReadSensor" group builds the sensor controls and its
		/// ReadParameters supply the "ReadPumpLockStatus" and "SoftReset" requests.
		/// </summary>
		private ReadParametersObjs _readObj;
		/// <summary>
		/// Per-sequence parameter sets, each loaded from its own XML in the constructor and reached
		/// at run time through sequenceReadObjDictionary.
		/// </summary>
		private ReadParametersObjs _readObjRepair_Bleed;
		private ReadParametersObjs _readObjIncrease_Pressure;
		private ReadParametersObjs _readObjDecrease_Pressure;
		private ReadParametersObjs _readObjActuator_Test;
		private ReadParametersObjs _readObjBIV_Leakage_Test;
		private ReadParametersObjs _readObjPiping_Check;
		private ReadParametersObjs _readObjBrakeInletValve;
		private ReadParametersObjs _readObjBrakeOutletValve;
		private ReadParametersObjs _readObjBackupSeperationValve;
		private ReadParametersObjs _readObjSimulatorSeperationValve;
		private ReadParametersObjs _readObjBIVs;
		private ReadParametersObjs _readObjBIVc1;
		private ReadParametersObjs _readObjBIVc2;
		private ReadParametersObjs _readObjBOVs;
		private ReadParametersObjs _readObjBOVc1;
		private ReadParametersObjs _readObjBOVc2;
		private ReadParametersObjs _readObjSSVs;
		private ReadParametersObjs _readObjSSVc;
		private ReadParametersObjs _readObjPressureSensorCalibration;
		private ReadParametersObjs _readObjActuatorCalibration;
		private ReadParametersObjs _readObjActuatorCalibrationStandard;
		private ReadParametersObjs _readObjMasterVolume;
		private ReadParametersObjs _readObjPedalWeg;
		private ReadParametersObjs _readObjPumpLock;
		private ReadParametersObjs _readObjPumpUnlock;
		private ReadParametersObjs _readPwmOffsetCalibration;
		/// <summary>
		/// Facade of the connected protocol, fetched once in the constructor; session-type,
		/// session-monitor and RunTester switches all go through it.
		/// </summary>
		private IFacade _facade;
		private AbsAccessManager _access;
		/// <summary>
		/// Sensor controls keyed by parameter name; _facade_TestingParameterCompleted routes each
		/// returned data segment by this key.
		/// </summary>
		private Dictionary<string, ISubUserControl> _controlGroupDictionary = new Dictionary<string, ISubUserControl>();
		/// <summary>
		/// One-shot Windows Forms timer (1800 ms): a "Block" segment starts it, and its tick
		/// re-enables the pump button and restarts polling.
		/// </summary>
		private System.Windows.Forms.Timer tmrPump = new System.Windows.Forms.Timer();
		/// <summary>
		/// Sensor polling timer; turning it off is how most operations pause reads, and
		/// ResetTokensandTimersTestingView turns it back on.
		/// </summary>
		private DispatcherTimer tmrUpdate = new DispatcherTimer();
		/// <summary>
		/// Time of the last sensor control update, compared in sensorUpdate against the polling
		/// interval.
		/// </summary>
		private DateTime mTimeSensorUpdate;
		/// <summary>
		/// True while a sensor read is in flight or an operation owns the device; the finally in
		/// _facade_TestingParameterCompleted clears it once a reply comes back.
		/// </summary>
		private bool blockUpdate;
		/// <summary>
		/// Last wizard started; while set, UpdateSensors reads with its sensor token source instead
		/// of this view's.
		/// </summary>
		private IWizard mActiveWizzard;
		/// <summary>
		/// Set while a wizard runs so sensorUpdate and TabGotFocusObserver keep polling off;
		/// ResetTokensandTimersTestingView clears it.
		/// </summary>
		private bool wizardRunning;
		/// <summary>
		/// Cancellation source handed to the current wizard; cancelled on wizard failure, window
		/// close or a non-acknowledging device.
		/// </summary>
		private CancellationTokenSource wizzToken;
		/// <summary>
		/// Sensor read cancellation source; SensorTokenSrc creates it lazily, and paths that set it
		/// to null make the next read start on a fresh one.
		/// </summary>
		private CancellationTokenSource sensorTokenSrc;
		/// <summary>
		/// Cancellation source for pump lock status reads and the soft reset request.
		/// </summary>
		private CancellationTokenSource pumpTokenSrc;
		/// <summary>
		/// EBR type key mapped to the sensor controls drawn as disabled for that type; filled by
		/// AddSensorinDisableList and applied by AccessOnEbrModified.
		/// </summary>
		private Dictionary<int, List<ISubUserControl>> DisableEBRType = new Dictionary<int, List<ISubUserControl>>();
		/// <summary>
		/// Sequences that first ask the user to confirm a pump unlock; a "No" answer aborts the
		/// start and resets tokens and timers.
		/// </summary>
		private HashSet<InternalSequences> UnlockPumpVerification = new HashSet<InternalSequences> { InternalSequences.Brake_Inlet_Valve_Actuation,InternalSequences.Brake_Outlet_Valve_Actuation,InternalSequences.Backup_Seperation_Valve_Actuation,InternalSequences.Simulator_Seperation_Valve_Actuation,InternalSequences.BIVs,
		InternalSequences.BIVc1,InternalSequences.BIVc2,InternalSequences.BOVs,InternalSequences.BOVc1,InternalSequences.BOVc2,InternalSequences.SSVs,InternalSequences.SSVc,
		InternalSequences.BSV,InternalSequences.Actuator_Test,InternalSequences.Master_Volume_Check,InternalSequences.Pedal_Weg_Simulator
		};

		/// <summary>
		/// Maps button names, tree item header text and calibration sender strings to sequences;
		/// each click handler looks its key up here, so a new button or tree item needs an entry.
		/// </summary>
		private Dictionary<string, InternalSequences> sequenceDictionary = new Dictionary<string, InternalSequences>
			                                                                   {
				                                                                   {"RepairBleeding_EBR", InternalSequences.RepairBleeding_EBR},
				                                                                   {"Increase_Pressure", InternalSequences.Increase_Pressure},
				                                                                   {"Decrease_Pressure", InternalSequences.Decrease_Pressure},
				                                                                   {"Actuator_Test", InternalSequences.Actuator_Test},
				                                                                   {"BIV_Leakage_Test", InternalSequences.BIV_Leakage_Test},
				                                                                   {"Piping_Check", InternalSequences.Piping_Check},
				                                                                   {"Brake Inlet Valve(all)", InternalSequences.Brake_Inlet_Valve_Actuation},
				                                                                   {"Brake Outlet Valve(all)", InternalSequences.Brake_Outlet_Valve_Actuation},
				                                                                   {"Backup Separation Valve", InternalSequences.Backup_Seperation_Valve_Actuation},
				                                                                   {"Simulator Separation Valve(all)", InternalSequences.Simulator_Seperation_Valve_Actuation},
				                                                                   {"BIVs",InternalSequences.BIVs},
				                                                                   {"BIVc1",InternalSequences.BIVc1},
				                                                                   {"BIVc2",InternalSequences.BIVc2},
				                                                                   {"BOVs",InternalSequences.BOVs},
				                                                                   {"BOVc1",InternalSequences.BOVc1},
				                                                                   {"BOVc2",InternalSequences.BOVc2},
				                                                                   {"SSVs",InternalSequences.SSVs},
				                                                                   {"SSVc",InternalSequences.SSVc},
				                                                                   {"BSV",InternalSequences.BSV},
				                                                                   {"SensorCalibration", InternalSequences.Pressure_Sensor_Calibration},
				                                                                   { "ActuatorCalibration",InternalSequences.Actuator_Calibration},
																				   { "Actuator_Calibration_Standard",InternalSequences.Actuator_Calibration_Standard},
				                                                                   {"Master_Volume_Check", InternalSequences.Master_Volume_Check},
				                                                                   {"Pedal_Weg_Simulator", InternalSequences.Pedal_Weg_Simulator},
				                                                                   {"Pump_Lock", InternalSequences.Pump_Lock},
				                                                                   {"Pump_Unlock", InternalSequences.Pump_Unlock},
				                                                  				   { "PWM_Offset_Calibration",InternalSequences.PWM_Offset_Calibration},
																				   };
		/// <summary>
		/// Chooses the host for each sequence: Interactive runs a WizardControl inside a DXWindow,
		/// Non_Interactive runs a LoadingWizard_NI dialog.
		/// </summary>
		private Dictionary<InternalSequences, Sequence_Execution> sequenceExecDictionary = new Dictionary<InternalSequences, Sequence_Execution>
			                                                                                   {
				                                                                                   {InternalSequences.RepairBleeding_EBR, Sequence_Execution.Interactive},
				                                                                                   {InternalSequences.Increase_Pressure, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.Decrease_Pressure, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.Actuator_Test, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.BIV_Leakage_Test, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.Piping_Check, Sequence_Execution.Interactive},
				                                                                                   {InternalSequences.Brake_Inlet_Valve_Actuation, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.Brake_Outlet_Valve_Actuation, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.Backup_Seperation_Valve_Actuation, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.Simulator_Seperation_Valve_Actuation, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.BIVs, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.BIVc1, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.BIVc2, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.BOVs, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.BOVc1, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.BOVc2, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.SSVs, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.SSVc, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.BSV, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.Pressure_Sensor_Calibration, Sequence_Execution.Non_Interactive},
				                                                                                   { InternalSequences.Actuator_Calibration, Sequence_Execution.Non_Interactive},
																								   {InternalSequences.Actuator_Calibration_Standard,Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.Master_Volume_Check, Sequence_Execution.Interactive},
				                                                                                   {InternalSequences.Pedal_Weg_Simulator, Sequence_Execution.Interactive},
				                                                                                   {InternalSequences.Pump_Lock, Sequence_Execution.Non_Interactive},
				                                                                                   {InternalSequences.Pump_Unlock, Sequence_Execution.Non_Interactive},
				                                                                                   { InternalSequences.PWM_Offset_Calibration,Sequence_Execution.Non_Interactive},
																								   
			                                                                                   };

		/// <summary>
		/// Exit timer in milliseconds handed to the wizard: 60000 is 60 s, and BIV_Leakage_Test
		/// gets 1800000, which is 30 min; a sequence missing here falls back to 60000 in both start
		/// methods.
		/// </summary>
		private Dictionary<InternalSequences, int> sequenceExitTimerDictionary = new Dictionary<InternalSequences, int>
		{
				{InternalSequences.RepairBleeding_EBR,60000},
				{InternalSequences.Increase_Pressure, 60000},
				{InternalSequences.Decrease_Pressure,60000},
				{InternalSequences.Actuator_Test, 60000},
				{InternalSequences.BIV_Leakage_Test, 1800000},
				{InternalSequences.Piping_Check, 60000},
				{InternalSequences.Brake_Inlet_Valve_Actuation, 60000},
				{InternalSequences.Brake_Outlet_Valve_Actuation,60000 },
				{InternalSequences.Backup_Seperation_Valve_Actuation,60000 },
				{InternalSequences.Simulator_Seperation_Valve_Actuation, 60000},
				{InternalSequences.BIVs,60000 },
				{InternalSequences.BIVc1, 60000},
				{InternalSequences.BIVc2, 60000},
				{InternalSequences.BOVs,60000 },
				{InternalSequences.BOVc1,60000 },
				{InternalSequences.BOVc2,60000 },
				{InternalSequences.SSVs, 60000},
				{InternalSequences.SSVc,60000 },
				{InternalSequences.BSV,60000 },
				{InternalSequences.Pressure_Sensor_Calibration, 60000},
				{InternalSequences.Actuator_Calibration,60000 },
				{InternalSequences.Actuator_Calibration_Standard,60000 },
				{InternalSequences.Master_Volume_Check, 60000},
				{InternalSequences.Pedal_Weg_Simulator,60000 },
				{InternalSequences.Pump_Lock,60000 },
				{InternalSequences.Pump_Unlock,60000 },
				{InternalSequences.PWM_Offset_Calibration,60000 },
			};

		/// <summary>
		/// Sensors which should be excluded from updating in case of pressure controlled.
		/// </summary>
		private HashSet<string> Pressure_Controlled_Exclusion = new HashSet<string>
			                                                        {
				                                                        {"meaMTargetCAN"},
				                                                        {"meaMTargetPWM"},
				                                                        {"meaMTargetGradCAN"},
				                                                        {"meaEmotAct"},
				                                                        {"meaEmotMax"},
				                                                        {"meaEmotTarget"},
				                                                        {"meaEmotTargetGrad"}
				};

		/// <summary>
		/// Sensors which should be excluded from updating in case of torque controlled.
		/// </summary>
		private HashSet<string> Torque_Controlled_Exclusion = new HashSet<string>
			                                                      {
				                                                      {"meaPTargetPWM"},
				                                                      {"meaPTargetCAN"},
				                                                      {"meaPTargetGradCAN"},
				                                                      {"meaEmotAct"},
				                                                      {"meaEmotMax"},
				                                                      {"meaEmotTarget"},
				                                                      {"meaEmotTargetGrad"}
				};

		/// <summary>
		/// Sensor which should be excluded from updating in case of power train controlled.
		/// </summary>
		private HashSet<string> Power_Train_Controlled_Exclusion = new HashSet<string>
			                                                           {
				                                                           {"meaPTargetPWM"},
				                                                           {"meaMTargetPWM"},
				};

		/// <summary>
		/// EBR type 1, 2 or 3 mapped to one of the exclusion sets above; the values are the same
		/// set objects, so AddSensorinDisableList adds names into them.
		/// </summary>
		private Dictionary<int, HashSet<string>> disableDictionary = new Dictionary<int, HashSet<string>>();

		/// <summary>
		/// Sequence to parameter set lookup used when building a wizard; filled in the constructor,
		/// with BSV and Backup_Seperation_Valve_Actuation sharing one object.
		/// </summary>
		private Dictionary<InternalSequences, ReadParametersObjs> sequenceReadObjDictionary = new Dictionary<InternalSequences, ReadParametersObjs>();

		public TestingViewEBR()
		{
			// Must come first, because the lines below use XAML-named elements such as Pump_Button
			// and Pump_Lock.
			InitializeComponent();
			Pump_Button.Brake_Ctrl.IsEnabled = false;
			Pump_Button.Update("Pump");
			Pump_Button.Activated += pumpon_Activated;
			Pump_Button.Deactivated += pumpoff_Deactivated;
			Pump_Button.ActivityTime = 10;
			Pump_Button.MaxActivityRetries = 1000;
			// 1800 ms delay before the pump button is usable again after a "Block" segment.
			tmrPump.Interval = 1800;
			tmrPump.Tick += tmrPump_Tick;

			// Polling period of 250 ms, used with integer division in sensorUpdate.
			tmrUpdate.Interval = new TimeSpan(0, 0, 0, 0, 250);
			tmrUpdate.Tick += sensorUpdate;
			// Starts with the buttons set as for a locked pump, the same as
			// UpdatePumpLockStatus(true), until the first lock status read replaces it.
			Pump_Lock.IsEnabled = false;
			Pump_Unlock.IsEnabled = true;
			Decrease_Pressure.IsEnabled = true;

			_access = AbsAccessManager.Instance();
			_facade = _access.GetConnectedProtocolFacade();
			// Both session fields start from the facade's current read session, so restoring the
			// original later returns to this value.
			OriginalSensorReadSession = _facade.ReadSessionType;
			SensorReadSession = _facade.ReadSessionType;
			// Session changes can swap the sensor session and token while a wizard is active.
			_facade.ChangeSessionCompleted += _facade_ChangeSessionCompleted;

			// Loads the main testing parameters for the connected protocol; the sequence files
			// below come from the same common folder.
			_readObj = _access.ReadParameterXmls(_facade.ApplicationCommonPath()+"\\"+_fileName, _access.GetConnectedProtocol.ToString());
			_readObjRepair_Bleed = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Repair_Bleed.xml"), _access.GetConnectedProtocol.ToString());
			_readObjIncrease_Pressure = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Increase_Pressure.xml"), _access.GetConnectedProtocol.ToString());
            _readObjDecrease_Pressure = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Pressure_Decrease.xml"), _access.GetConnectedProtocol.ToString());
			_readObjActuator_Test = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_Test.xml"), _access.GetConnectedProtocol.ToString());
			_readObjBIV_Leakage_Test = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_BIV_Leakage_Test.xml"), _access.GetConnectedProtocol.ToString());
			_readObjPiping_Check = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Piping_Check.xml"), _access.GetConnectedProtocol.ToString());
			_readObjBrakeInletValve = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_BIV_All.xml"), _access.GetConnectedProtocol.ToString());
			_readObjBrakeOutletValve = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_BOV_All.xml"), _access.GetConnectedProtocol.ToString());
			_readObjBackupSeperationValve = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_BSV.xml"), _access.GetConnectedProtocol.ToString());
			_readObjSimulatorSeperationValve= _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_SSV_All.xml"), _access.GetConnectedProtocol.ToString());
			_readObjBIVs = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_BIVs.xml"), _access.GetConnectedProtocol.ToString());
			_readObjBIVc1 = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_BIVc1.xml"), _access.GetConnectedProtocol.ToString());
			_readObjBIVc2 = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_BIVc2.xml"), _access.GetConnectedProtocol.ToString());
			_readObjBOVs = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_BOVs.xml"), _access.GetConnectedProtocol.ToString());
			_readObjBOVc1 = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_BOVc1.xml"), _access.GetConnectedProtocol.ToString());
			_readObjBOVc2 = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_BOVc2.xml"), _access.GetConnectedProtocol.ToString());
			_readObjSSVs = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_SSVs.xml"), _access.GetConnectedProtocol.ToString());
			_readObjSSVc = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Actuator_SSVc.xml"), _access.GetConnectedProtocol.ToString());

			_readObjPressureSensorCalibration = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Calibrate_PressureSensor.xml"), _access.GetConnectedProtocol.ToString());
			_readObjActuatorCalibration = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Calibrate_Actuator.xml"), _access.GetConnectedProtocol.ToString());
			_readObjActuatorCalibrationStandard = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Calibrate_Actuator_Standard.xml"), _access.GetConnectedProtocol.ToString());
			_readObjMasterVolume = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Master_Cylinder_Volume_Check.xml"), _access.GetConnectedProtocol.ToString());
			_readObjPedalWeg = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Pedal_Weg_Simulator.xml"), _access.GetConnectedProtocol.ToString());
			_readObjPumpLock = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Pump_Lock.xml"), _access.GetConnectedProtocol.ToString());
			_readObjPumpUnlock = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_Pump_Unlock.xml"), _access.GetConnectedProtocol.ToString());
			_readPwmOffsetCalibration = _access.ReadParameterXmls(Path.Combine(_facade.ApplicationCommonPath(), "RACE_PWM_Offset_Calibration.xml"), _access.GetConnectedProtocol.ToString());


			// Dictionary.Add throws on a repeated key, so each sequence appears once here; the
			// clear runs before the adds.
			sequenceReadObjDictionary.Clear();
			sequenceReadObjDictionary.Add(InternalSequences.PWM_Offset_Calibration, _readPwmOffsetCalibration);
			sequenceReadObjDictionary.Add(InternalSequences.RepairBleeding_EBR,_readObjRepair_Bleed);
			sequenceReadObjDictionary.Add(InternalSequences.Increase_Pressure,_readObjIncrease_Pressure);
			sequenceReadObjDictionary.Add(InternalSequences.Decrease_Pressure, _readObjDecrease_Pressure);
			sequenceReadObjDictionary.Add(InternalSequences.Actuator_Test, _readObjActuator_Test);
			sequenceReadObjDictionary.Add(InternalSequences.BIV_Leakage_Test, _readObjBIV_Leakage_Test);
			sequenceReadObjDictionary.Add(InternalSequences.Piping_Check, _readObjPiping_Check);
			sequenceReadObjDictionary.Add(InternalSequences.Brake_Inlet_Valve_Actuation, _readObjBrakeInletValve);
			sequenceReadObjDictionary.Add(InternalSequences.Brake_Outlet_Valve_Actuation, _readObjBrakeOutletValve);
			sequenceReadObjDictionary.Add(InternalSequences.Backup_Seperation_Valve_Actuation, _readObjBackupSeperationValve);
			sequenceReadObjDictionary.Add(InternalSequences.BSV, _readObjBackupSeperationValve);
			sequenceReadObjDictionary.Add(InternalSequences.Simulator_Seperation_Valve_Actuation, _readObjSimulatorSeperationValve);
			sequenceReadObjDictionary.Add(InternalSequences.BIVs, _readObjBIVs);
			sequenceReadObjDictionary.Add(InternalSequences.BIVc1, _readObjBIVc1);
			sequenceReadObjDictionary.Add(InternalSequences.BIVc2, _readObjBIVc2);
			sequenceReadObjDictionary.Add(InternalSequences.BOVs, _readObjBOVs);
			sequenceReadObjDictionary.Add(InternalSequences.BOVc1, _readObjBOVc1);
			sequenceReadObjDictionary.Add(InternalSequences.BOVc2, _readObjBOVc2);
			sequenceReadObjDictionary.Add(InternalSequences.SSVs, _readObjSSVs);
			sequenceReadObjDictionary.Add(InternalSequences.SSVc, _readObjSSVc);
			sequenceReadObjDictionary.Add(InternalSequences.Pressure_Sensor_Calibration, _readObjPressureSensorCalibration);
			sequenceReadObjDictionary.Add(InternalSequences.Actuator_Calibration, _readObjActuatorCalibration);
			sequenceReadObjDictionary.Add(InternalSequences.Actuator_Calibration_Standard, _readObjActuatorCalibrationStandard);
			sequenceReadObjDictionary.Add(InternalSequences.Master_Volume_Check, _readObjMasterVolume);
			sequenceReadObjDictionary.Add(InternalSequences.Pedal_Weg_Simulator, _readObjPedalWeg);
			sequenceReadObjDictionary.Add(InternalSequences.Pump_Lock, _readObjPumpLock);
			sequenceReadObjDictionary.Add(InternalSequences.Pump_Unlock, _readObjPumpUnlock);
			
			// The keys are compared with the EBR type number raised by EBRModified.
			disableDictionary.Clear();
			disableDictionary.Add(1, Pressure_Controlled_Exclusion);
			disableDictionary.Add(2,Torque_Controlled_Exclusion);
			disableDictionary.Add(3, Power_Train_Controlled_Exclusion);

			// Both the testing and the generic read completion events go to one handler, which
			// uses _fileName to skip replies meant for other views.
			_facade.TestingParameterCompleted += _facade_TestingParameterCompleted;
			_facade.ReadParameterCompleted += _facade_TestingParameterCompleted;
			_facade.GenericRequestCompleted += _facade_GenericRequestCompleted;
			_facade.DeviceNotAckowledging += _facade_DeviceNotAckowledging;
			_access.EBRModified += AccessOnEbrModified;
			// Shutdown detaches the handlers attached here so late device events do not reach a
			// closing window.
			Dispatcher.ShutdownStarted += DispatcherOnShutdownStarted;
			// Must run after disableDictionary is filled, because each new control is checked
			// against the exclusion sets.
			ConstructSensors();
			UpdateUserLevel(_access.GetUserLevel);

			// Registers this view as an IObserver, whose TabGotFocusObserver and UpdateObserver
			// drive focus handling and polling restarts.
			_access.RegisterObserver(this);

			Unloaded += TestingAbsView_Unloaded;

			// Lets the XAML bind to IsUserAllowed, IsWaitIndicatorVisible and WaitIndicatorText on
			// this object.
			DataContext = this;


		}

		/// <summary>
		/// Only session changes made for testing are handled: the new owner type becomes the sensor
		/// read session, and an active wizard with no usable sensor token gets a fresh
		/// sensorTokenSrc.
		/// </summary>
		private void _facade_ChangeSessionCompleted(object sender, ChangeSessionCompletedEventArgs e)
		{
				if (e.TestingRequested)
				{

					if (SensorReadSession != e.SessionState.OwnerType)
					{
						SensorReadSession = e.SessionState.OwnerType;
					}

					if (ActiveWizzard != null)
					{
						try
						{
							var wizardSensorSource = ActiveWizzard.SensorTokenSource;
							// A missing or already cancelled wizard source would stop later sensor
							// reads, so a new view-level source replaces it.
							if (wizardSensorSource == null || (wizardSensorSource != null && wizardSensorSource.IsCancellationRequested))
							{
								sensorTokenSrc = null;
								sensorTokenSrc = new CancellationTokenSource();
							}

							// Reading Token throws if the source was disposed, and this also
							// throws when the field is null; either way the catch installs a fresh
							// source.
							var sensorToken = sensorTokenSrc.Token;
						}
						catch (Exception ex)
						{
							sensorTokenSrc = new CancellationTokenSource();
							mylog.Error("Error accessing sensor token so new token to exe tasks", ex, "_facade_ChangeSessionCompleted", 453);
						}
					}
				}
		}

		/// <summary>
		/// Sets the flags first so any pending timer tick or focus call does nothing, then detaches
		/// the facade, access-manager, timer and pump button handlers.
		/// </summary>
		private void DispatcherOnShutdownStarted(object sender, EventArgs e)
		{
			
			blockUpdate = true;
			focusLost = true;
			_facade.TestingParameterCompleted -= _facade_TestingParameterCompleted;
			_facade.ReadParameterCompleted -= _facade_TestingParameterCompleted;
			_facade.GenericRequestCompleted -= _facade_GenericRequestCompleted;
			_facade.DeviceNotAckowledging -= _facade_DeviceNotAckowledging;
			_access.EBRModified -= AccessOnEbrModified;
			tmrPump.Tick -= tmrPump_Tick;
			tmrUpdate.Tick -= sensorUpdate;
			Pump_Button.Activated -= pumpon_Activated;
			Pump_Button.Deactivated -= pumpoff_Deactivated;
			Dispatcher.ShutdownStarted -= DispatcherOnShutdownStarted;
		}

		private MessageBoxResult CheckUnlockPumpWithUser()
		{
			// Blocking Yes/No prompt; callers go ahead only on Yes.
			return MessageBox.Show("This Action will Unlock the pump, Do you really wish to continue?", "RaceAbs-Ebs", MessageBoxButton.YesNo,MessageBoxImage.Question);
		}

		private bool userAllowed;
		/// <summary>
		/// Bound by the XAML; the setter raises PropertyChanged each time, even when the value
		/// stays the same.
		/// </summary>
		public bool IsUserAllowed
		{
			get { return userAllowed; }
			set
			{
				userAllowed = value; 
				RaisePropertyChanged("IsUserAllowed");
			}
		}
		
		/// <summary>
		/// First clears the disabled look on the controls of every other EBR type, then applies it
		/// to the controls of type e, so a control listed under both ends up disabled. Example: e =
		/// 1 with "meaEmotAct" listed under keys 1 and 2: the key 2 pass clears it, then the key 1
		/// pass disables it again.
		/// </summary>
		private void AccessOnEbrModified(object sender, int e)
		{
			
			DisableEBRType.Keys.ToList().ForEach(delegate(int key) 
			{
				if (key != e)
				{
					DisableEBRType[key].ForEach(delegate(ISubUserControl ctrl) 
					{
						ctrl.ShowDisabledAppearance(false);
					});
				}
			});
			// An EBR type without entries leaves every listed control enabled, and the case is
			// only logged.
			if (DisableEBRType.ContainsKey(e))
			{
				DisableEBRType[e].ForEach(delegate(ISubUserControl ctrl) 
				{
					ctrl.ShowDisabledAppearance(true);
				});
			}
			else
			{
				mylog.Info("No disable controls found for EBRType "+e, "AccessOnEbrModified", 512);
			}
		}

		protected void RaisePropertyChanged(string propertyName)
		{
			// Copying the delegate to a local first means a handler removed between the null check
			// and the call cannot cause a null invocation.
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				var e = new PropertyChangedEventArgs(propertyName);
				handler(this, e);
			}
		}
		#region properties
		private bool _isWaitIndicatorVisible;
		public bool IsWaitIndicatorVisible
		{
			get { return _isWaitIndicatorVisible; }
			set
			{
				_isWaitIndicatorVisible = value;
				RaisePropertyChanged("IsWaitIndicatorVisible");
			}
		}

		private string _WaitIndicatorText = string.Empty;
		public string WaitIndicatorText
		{
			get { return _WaitIndicatorText; }
			set
			{
				_WaitIndicatorText = value;
				RaisePropertyChanged("WaitIndicatorText");
			}
		}

		public IWizard ActiveWizzard
		{
			get { return mActiveWizzard; }
			set { mActiveWizzard = value; }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

		/// <summary>
		/// Polling stops while the pump button is active.
		/// </summary>
		private void pumpon_Activated(object sender, EventArgs e)
		{
			tmrUpdate.IsEnabled = false;
		}

		private void pumpoff_Deactivated(object sender, EventArgs e)
		{
			// Turning the DispatcherTimer off and on restarts it, so the next sensor read comes a
			// full interval after release.
			tmrUpdate.IsEnabled = false;
			tmrUpdate.IsEnabled = true;
		}

		private void tmrPump_Tick(object sender, EventArgs e)
		{
			// One-shot: the pump timer disables itself, the pump button becomes clickable again
			// and polling restarts.
			tmrUpdate.IsEnabled = false;
			tmrPump.Enabled = false;
			Pump_Button.IsEnabled = true;
			tmrUpdate.IsEnabled = true;
		}

		/// <summary>
		/// Builds one control per "ReadSensor" parameter, choosing the control type from the
		/// parameter's display type name; if the group is missing, no sensor controls are created.
		/// </summary>
		private void ConstructSensors()
		{

			if (_readObj.ReadGroupSeperateParameters.ContainsKey("ReadSensor"))
			{
				_readObj.ReadGroupSeperateParameters["ReadSensor"].ForEach(objs =>
				{
					ISubUserControl sUc;
					switch (objs.Display_Type.DisplayTypeName)
					{
						case "Calibrable_Sensor":
							{

								// Calibratable sensors raise CalibrateSensor, which starts the
								// calibration sequence whose sequenceDictionary key arrives as the
								// sender string.
								var ucm1 = new UserSensorCalibration
								{
									Name = objs.ParameterName,
									Height = 35,
									Width = 300,
									SetDisplayName = objs.DisplayName,
									Margin = new Thickness(5, 10, 5, 5),
									SetToolTip = objs.ToolTip,
									AccessLevel = _access.GetParameterUserLevel(objs.FileName, objs.Type, objs.ParameterName),
									Mantissa = objs.Mantissa,
									BorderBrush = Brushes.DarkGray,
									BorderThickness = new Thickness(1)
								};
								{
									ucm1.CalibrateSensor += Ucm1_CalibrateSensor_Click;
									ucm1.IsTextBoxReadOnly = true;
									sUc = ucm1;
								}
							}
							break;
						case "Calibrable_Sensor_Gauge":
							{
								// Gauge variant of the calibratable sensor, with the same
								// calibration hook and the unit shown on the gauge.
								var ucm1 = new UserControlCalibrationGauge
								{
									Name = objs.ParameterName,
									Height = 120,
									Width = 150,
									SetDisplayName = objs.DisplayName,
									Margin = new Thickness(5, 10, 5, 5),
									SetToolTip = objs.ToolTip,
									AccessLevel = _access.GetParameterUserLevel(objs.FileName, objs.Type, objs.ParameterName),
									Mantissa = objs.Mantissa,
									BorderBrush = Brushes.DarkGray,
									BorderThickness = new Thickness(1),
									IsTextBoxReadOnly = true,
									DisableVisibility = Visibility.Hidden,
									Unit = objs.Unit
								};
								{
									ucm1.CalibrateSensor += Ucm1_CalibrateSensor_Click;
									sUc = ucm1;
								}
							}
							break;
						case "Measurement_Display_Gauge":
							{
								// Display-only gauge: no calibration hook is attached.
								var ucm1 = new UserControlMeasurementDisplayGauge
								{
									Name = objs.ParameterName,
									Height = 150,
									Width = 170,
									HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
									VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
									SetDisplayName = objs.DisplayName,
									Margin = new Thickness(5, 10, 5, 5),
									SetToolTip = objs.ToolTip,
									AccessLevel = _access.GetParameterUserLevel(objs.FileName, objs.Type, objs.ParameterName),
									Mantissa = objs.Mantissa,
									BorderBrush = Brushes.DarkGray,
									BorderThickness = new Thickness(1),
									IsTextBoxReadOnly = true,
									DisableVisibility = Visibility.Hidden,
									Unit = objs.Unit
								};
								{
									sUc = ucm1;
								}
							}
							break;
						default:
							{
								// Default plain value display; values are not checked against
								// limits because ValidateMeasuredValue is false.
								var ucm1 = new UserControlMeasurementValue { Name = objs.ParameterName, ValidateMeasuredValue = false };
								// The unit is appended in parentheses only when set: DisplayName
								// "Pressure" with Unit "bar" gives "Pressure (bar)", and an empty
								// unit gives just "Pressure".
								ucm1.MeasurementName = objs.DisplayName + (!String.IsNullOrEmpty(objs.Unit) ? " (" + objs.Unit + ")" : "");
								ucm1.Height = 35;
								ucm1.Width = 300;
								ucm1.Margin = new Thickness(5, 10, 5, 5);
								ucm1.ShowWarning = objs.Showwarning;
								ucm1.Mantissa = objs.Mantissa;
								ucm1.ToolTipString = objs.ToolTip;
								ucm1.BorderBrush = Brushes.DarkGray;
								ucm1.BorderThickness = new Thickness(1);
								ucm1.TextBox_Obj.IsReadOnly = true;
								sUc = ucm1;
							}
							break;
					}
					// Controls are added to the panel in the order the group lists them.
					Sensor_Items.Children.Add((UIElement)sUc);
					// Dictionary.Add throws on a repeated parameter name, so names in the group
					// must be unique.
					_controlGroupDictionary.Add(objs.ParameterName, sUc);
					AddSensorinDisableList(sUc);
				});
			}
		}

		/// <summary>
		/// HashSet.Add returns false only when the name is already in the set, meaning the sensor
		/// is excluded for that EBR type; the control is then recorded under that key in
		/// DisableEBRType. Names not yet present are inserted by the same call, so each set grows
		/// by every other sensor name. Example: "meaEmotAct" is listed for types 1 and 2, so its
		/// control joins DisableEBRType[1] and [2], and the name is added to set 3.
		/// </summary>
		private void AddSensorinDisableList(ISubUserControl sUc)
		{
			disableDictionary.Keys.ToList().ForEach(delegate(int key) {
				if (!disableDictionary[key].Add(sUc.GetParameterName))
				{
					
					if (DisableEBRType.ContainsKey(key))
					{
						DisableEBRType[key].Add(sUc);
						
					}
					else
					{
						DisableEBRType.Add(key, new List<ISubUserControl>{sUc});
					}
				}
			});
		}

		private void Ucm1_CalibrateSensor_Click(object sender, EventArgs e)
		{
			// The sender is the sequence key string; any other sender type or an empty string is
			// ignored.
			var senderStr = sender as String;
			if (String.IsNullOrEmpty(senderStr))
				return;
			mylog.Info("Calibrating Sensor... "+senderStr, "Ucm1_CalibrateSensor_Click", 709);
			// Calibration runs in the facade's test session; the sequence table decides which
			// wizard host is used.
			if (sequenceExecDictionary[sequenceDictionary[senderStr]] == Sequence_Execution.Interactive)
				startWizard(sequenceDictionary[senderStr], _facade.TestSessionType);
			else
				StartWizarNonInteractive(sequenceDictionary[senderStr], _facade.TestSessionType);
        }

		/// <summary>
		/// Same flow as the EventArgs overload, for controls that raise the event with
		/// RoutedEventArgs.
		/// </summary>
		private void Ucm1_CalibrateSensor_Click(object sender, RoutedEventArgs e)
		{
			var senderStr = sender as String;
			if (String.IsNullOrEmpty(senderStr))
				return;
			mylog.Info("Calibrating Sensor... " + senderStr, "Ucm1_CalibrateSensor_Click", 726);
			if (sequenceExecDictionary[sequenceDictionary[senderStr]] == Sequence_Execution.Interactive)
				startWizard(sequenceDictionary[senderStr], _facade.TestSessionType);
			else
				StartWizarNonInteractive(sequenceDictionary[senderStr], _facade.TestSessionType);
        }

        

		/// <summary>
		/// Leaving the view stops polling and cancels any pending pump request; focusLost makes the
		/// next focus read pump status again, and exceptions during this cleanup are discarded.
		/// </summary>
		private void TestingAbsView_Unloaded(object sender, RoutedEventArgs e)
		{
			blockUpdate = true;
			focusLost = true;
			try
			{
				ResetTokensandTimersTestingExit();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Runs a sequence in a modal LoadingWizard_NI. Unlike startWizard, it does not stop the
		/// timer or set wizardRunning itself; ButtonBase_OnClick and PlantWizard_OnClick do that
		/// before calling. intervalTimer defaults to 100 and ButtonBase_OnClick passes 50.
		/// </summary>
		private void StartWizarNonInteractive(InternalSequences sequence, Session_Control_Type session, int intervalTimer = 100)
		{
			if (UnlockPumpVerification.Contains(sequence) && MessageBoxResult.Yes != CheckUnlockPumpWithUser())
			{
				ResetTokensandTimersTestingView();
				return;
			}
			int exitTimer = 60000;
			if (sequenceExitTimerDictionary.ContainsKey(sequence))
				exitTimer = sequenceExitTimerDictionary[sequence];
				wizzToken = new CancellationTokenSource();
				var wizardNI = new LoadingWizard_NI(sequence, sequenceReadObjDictionary[sequence], wizzToken, session,intervalTimer,exitTimer);
				// Only a REPROGRAM session changes the sensor read session; other session types
				// keep the current one.
				if (session == Session_Control_Type.REPROGRAM)
				SensorReadSession = session;
				// Takes the wizard's sensor token source as this view's, so cancels from here act
				// on the source the wizard returned.
				sensorTokenSrc = wizardNI.WizardSensorTokenSrc();
				ActiveWizzard = wizardNI;
				ActiveWizzard.IOControlByLocalIdentifierCompleted += ActiveWizzardOnIoControlByLocalIdentifierCompleted;
				wizardNI.Loaded += Window_Loaded;
				wizardNI.Closing += Window_Closing;
				wizardNI.Closed += Window_Closed;
				ThemeManager.SetThemeName(wizardNI, _access.ThemeName);
				wizardNI.Owner = Application.Current.MainWindow;
				// ShowDialog blocks until the wizard closes, so the handlers detached below stay
				// attached for the whole run, and Window_Closed has already started the lock
				// status read by the time this returns.
				wizardNI.ShowDialog();
				ActiveWizzard.IOControlByLocalIdentifierCompleted -= ActiveWizzardOnIoControlByLocalIdentifierCompleted;
				wizardNI.Loaded -= Window_Loaded;
				wizardNI.Closing -= Window_Closing;
				wizardNI.Closed -= Window_Closed;
			
		
		}
		/// <summary>
		/// Runs an interactive WizardControl in a modal DXWindow. Polling stops, the sensor token
		/// is cancelled and blockUpdate and wizardRunning are set; they are cleared later by the
		/// lock status reply that Window_Closed requests.
		/// </summary>
		private void startWizard(InternalSequences sequence, Session_Control_Type type)
		{
			if (UnlockPumpVerification.Contains(sequence) && MessageBoxResult.Yes != CheckUnlockPumpWithUser())
			{
				ResetTokensandTimersTestingView();
				return;
			}

			tmrUpdate.IsEnabled = false;
			SensorTokenSrc()?.Cancel();
			wizzToken = new CancellationTokenSource();
			// block other functions like to update sensors is the wizard is working
			_facade.TestingParameterCompleted -= _facade_TestingParameterCompleted;
			blockUpdate = true;
			wizardRunning = true;
			int exitTimer = 60000;
			if (sequenceExitTimerDictionary.ContainsKey(sequence))
				exitTimer = sequenceExitTimerDictionary[sequence];
			// The wizard gets its own cancellation source, the session type and the exit timer
			// from the table, with 60000 ms as the default.
			mActiveWizzard = new WizardControl(sequence, sequenceReadObjDictionary[sequence], wizzToken, type,exitTimer);

			var wizardWindow = new DXWindow()
			{
				Title = "Wizard Control",
				Content = mActiveWizzard,
				Height = 600,
				Width = 800
			};
			// Window icon loaded from the assembly's resources through a pack URI.
			var uriSource = new Uri(@"pack://application:,,,/RaceAbsViewMvvm;component/Resources/RaceAbs_New.ico", UriKind.RelativeOrAbsolute);
			wizardWindow.Icon = BitmapFrame.Create(uriSource);

			wizardWindow.ResizeMode = ResizeMode.CanMinimize;
			wizardWindow.Loaded += Window_Loaded;
			{
				mActiveWizzard.IOControlByLocalIdentifierCompleted += ActiveWizzardOnIoControlByLocalIdentifierCompleted;
			}
			wizardWindow.Closing += Window_Closing;
			wizardWindow.Closed += Window_Closed;
			ThemeManager.SetThemeName(wizardWindow, _access.ThemeName);
			wizardWindow.Owner = Application.Current.MainWindow;
			// Blocks until the wizard window closes.
			wizardWindow.ShowDialog();
			mActiveWizzard.IOControlByLocalIdentifierCompleted -= ActiveWizzardOnIoControlByLocalIdentifierCompleted;
			wizardWindow.Loaded -= Window_Loaded;
			wizardWindow.Closing -= Window_Closing;
			wizardWindow.Closed -= Window_Closed;
			// Resumes sensor replies, but polling only restarts once
			// ResetTokensandTimersTestingView runs after the lock status read.
			_facade.TestingParameterCompleted += _facade_TestingParameterCompleted;
		}

		/// <summary>
		/// A cancelled or failed wizard step cancels both the sensor and wizard tokens and restores
		/// the original read session.
		/// </summary>
		private void ActiveWizzardOnIoControlByLocalIdentifierCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Cancelled || e.Error != null)
			{
				mylog.Trace("Forcing sensor session back to default on failure 1", "ActiveWizzardOnIoControlByLocalIdentifierCompleted", 859);
				sensorTokenSrc?.Cancel();
				wizzToken?.Cancel();
				SensorReadSession = OriginalSensorReadSession;
			}
			else
			{
				// A routine reply counts as a failure only while online and when its code is 0x03
				// or higher but not 0x0F: 0x02 and 0x0F pass, 0x05 cancels.
				if (e is RoutineCompletedEventArgs args && (args.RoutineCode >= 0x03 && args.RoutineCode != 0x0F) && _access.DeviceState == CommunicationState.Online)
				{
					mylog.Trace("Forcing sensor session back to default on failure 2", "ActiveWizzardOnIoControlByLocalIdentifierCompleted", 878);
					sensorTokenSrc.Cancel();
					wizzToken.Cancel();
					SensorReadSession = OriginalSensorReadSession;
				}
			}
		}

		/// <summary>
		/// Cancels the wizard and sensor tokens and lets the wizard react to its window closing.
		/// Then, with any protocol connected, it pauses polling and reads pump lock status under
		/// the tag "Read_Lock_Status_Complete_WindowClosed"; the reply restores the session and
		/// resets tokens and timers.
		/// </summary>
		private void Window_Closed(object sender, EventArgs e)
		{

			if (mActiveWizzard != null)
			{
				sensorTokenSrc?.Cancel();
				wizzToken?.Cancel();
				mActiveWizzard.WindowClosed(e);
				mActiveWizzard.IOControlByLocalIdentifierCompleted -= ActiveWizzardOnIoControlByLocalIdentifierCompleted;
			}
			if (_access.GetConnectedProtocol > RaceAbs_Protocol.None)
			{
				blockUpdate = true;
				pumpTokenSrc = new CancellationTokenSource();
				tmrUpdate.IsEnabled = false;
				mylog.Info("Reading lock status lock_status Read_Lock_Status_WindowClosed", "Window_Closed", 904);
				_access.ExecuteGenericRequests("Read_MemoryPDM", "Read_Lock_Status_Complete_WindowClosed", new[] { _readObj.ReadParameters["ReadPumpLockStatus"] }, pumpTokenSrc, Session_Control_Type.NONE);
			}
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Releases the session monitor block set in Window_Loaded; the wizard gets the
			// CancelEventArgs and can set Cancel to keep the window open.
			_facade.BlockSessionMonitor = false;
			mActiveWizzard.WindowClosing(e);
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The facade's session monitor is blocked while a wizard window is shown.
			_facade.BlockSessionMonitor = true;
			mActiveWizzard.WizardControl_LayoutUpdated();
		}

		/// <summary>
		/// Drops the token references without cancelling them, so the next SensorTokenSrc call
		/// creates a fresh source. It then clears wizardRunning and blockUpdate and restarts
		/// polling, the common step that resumes normal operation after a wizard, a lock status
		/// read or a soft reset.
		/// </summary>
		private void ResetTokensandTimersTestingView()
		{
			try
			{
				pumpTokenSrc = null;
				sensorTokenSrc = null;
				wizzToken = null;
				wizzToken = null;
				if (wizardRunning)
				{
					wizardRunning = false;
				}
				if (blockUpdate)
				{
					blockUpdate = false;
				}
				if (!tmrUpdate.IsEnabled)
				{
					tmrUpdate.IsEnabled = true;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Exit counterpart: cancels the pump request and leaves polling stopped with blockUpdate
		/// set until focus returns.
		/// </summary>
		private void ResetTokensandTimersTestingExit()
		{
			try
			{
				pumpTokenSrc?.Cancel();
				pumpTokenSrc = null;
				blockUpdate = true;
				tmrUpdate.IsEnabled = false;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Ends a pump lock or unlock action: clears the pump token, restarts polling and tells the
		/// user the outcome; exceptions here are discarded.
		/// </summary>
		private void Dispose_PumpLockUnlock(bool executed)
		{
			try
			{
				pumpTokenSrc = null;
				tmrUpdate.IsEnabled = true;
				if (executed)
					DXMessageBox.Show("Pump action executed successfully", "Pump Lock/UnLock", MessageBoxButton.OK, MessageBoxImage.Information);
				else
					DXMessageBox.Show("Pump action failed !!! Try again...", "Pump Lock/UnLock", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Handles replies by their request tag string; a tag that matches no case is ignored. The
		/// error branch also hides the wait indicator for every tag.
		/// </summary>
		private void _facade_GenericRequestCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
		{
			try
			{
				if (e.Error == null)
				{
					switch (e.GenericRequest)
					{
						case "ECUSoftReset_TestingView_Completed":
							// Undoes SoftResetButton_OnClick: hides the indicator, releases the
							// session monitor and turns RunTester back on before polling resumes.
							IsWaitIndicatorVisible = false;
							MessageBox.Show("Ecu soft reset completed successfully", "RaceABS", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
							_facade.BlockSessionMonitor = false;
							_facade.RunTester = true;
							ResetTokensandTimersTestingView();
							break;
						case "Read_Lock_Status_WindowClosed":
							mylog.Info("Reading lock status lock_status Read_Lock_Status_WindowClosed", "_facade_GenericRequestCompleted",  999);
							// Chains a second lock status read whose reply is handled under the
							// "Complete_WindowClosed" tag, reusing the current pump token.
							_access.ExecuteGenericRequests("Read_MemoryPDM", "Read_Lock_Status_Complete_WindowClosed", new[] { _readObj.ReadParameters["ReadPumpLockStatus"] }, pumpTokenSrc, Session_Control_Type.NONE);
							break;
						case "Read_Lock_Status_Complete_TestingView":
							// The read from tab focus updates the buttons without pop-ups.
							ReadSpecialPumpLockUnLockStatus(e, false);
							break;
						case "Read_Lock_Status_Complete_WindowClosed":
							// After a wizard closes, the result is shown to the user, the original
							// read session is restored and the sensor source is cancelled and
							// dropped.
							ReadSpecialPumpLockUnLockStatus(e, true);
							SensorReadSession = OriginalSensorReadSession;
							sensorTokenSrc?.Cancel();
							sensorTokenSrc = null;
							break;
						case "Pump_Unlock_Completed":
							// A successful unlock enables Lock and disables Unlock and
							// Decrease_Pressure, the same button state UpdatePumpLockStatus(false)
							// sets.
							WaitIndicatorText = " Pump unlock success";
							IsWaitIndicatorVisible = false;
							Pump_Lock.IsEnabled = true;
							Pump_Unlock.IsEnabled = false;
							Decrease_Pressure.IsEnabled = false;
							Dispose_PumpLockUnlock(true);
							break;
					}
				}
				else
				{
					switch (e.GenericRequest)
					{
						case "ECUSoftReset_TestingView_Completed":
							IsWaitIndicatorVisible = false;
							MessageBox.Show("Ecu soft reset Failed !!! Try again...", "RaceABS", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
							_facade.BlockSessionMonitor = false;
							_facade.RunTester = true;
							ResetTokensandTimersTestingView();
							break;
						case "Read_Lock_Status_Complete_TestingView":
							// Even when the status read fails, polling resumes so the view does
							// not stay blocked.
							ResetTokensandTimersTestingView();
							break;
						case "Read_Lock_Status_Complete_WindowClosed":
							ResetTokensandTimersTestingView();
							SensorReadSession = OriginalSensorReadSession;
							sensorTokenSrc?.Cancel();
							sensorTokenSrc = null;
							break;
						// The unlock failed, so the buttons stay as for a locked pump.
						case "Pump_Unlock_Completed":
							IsWaitIndicatorVisible = false;
							Pump_Lock.IsEnabled = false;
							Pump_Unlock.IsEnabled = true;
							Decrease_Pressure.IsEnabled = true;
							Dispose_PumpLockUnlock(false);
							break;
					}
					IsWaitIndicatorVisible = false;
				}
			}
			catch (Exception error)
			{
				mylog.Error(error.Message, error, "_facade_GenericRequestCompleted", 1066);
			}
		}

		/// <summary>
		/// This function is used to read pump status manually to update the pump lock text box at testing page, from wizard and window closed
		/// </summary>
		/// <param name="e"></param>
		/// <param name="showErrors"></param>
		private void ReadSpecialPumpLockUnLockStatus(AbsCompletedEventArgs<MemoryObj> e, bool showErrors)
		{
			try
			{
				if (e.Error == null)
				{
					mylog.Info("Reading pump status -->" + showErrors, "ReadSpecialPumpLockUnLockStatus", 1048);

					foreach (var memObj in e.MemoryData)
					{
						if (memObj != null)
						{
							if (memObj.DataSegments.Count > 0)
							{
								foreach (var keyValuePair in memObj.DataSegments.ToList())
								{
									var key = keyValuePair.Key;
									var value = keyValuePair.Value;
									// The lookup by segment key throws if the converter table
									// lacks that key; the catch below logs it like any other
									// error.
									var convertedDec = memObj.SubLookup[key].AbsConverter.EcuToUser.Invoke(ref value, 0);
									if (convertedDec != null)
									{
										mylog.Info("Reading pump status result-->" + convertedDec, "ReadSpecialPumpLockUnLockStatus", 1071);
										if (convertedDec.Equals("15"))
										{
											if (showErrors)
												MessageBox.Show("Pump is currently unlocked", "RaceABS", MessageBoxButton.OK, MessageBoxImage.Information);
											UpdatePumpLockStatus(false);
										}
										else if (convertedDec.Equals("A50"))
										{
											if (showErrors)
												MessageBox.Show("Pump is currently locked", "RaceABS", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
											UpdatePumpLockStatus(true);
										}
										else if (convertedDec.Equals("FF") && _access.DeviceState == CommunicationState.Offline)
										{
											this.Dispatcher.Invoke(() => UpdatePumpLockStatus(Pump_Lock.IsEnabled));
										}
										else
										{
											if (showErrors)
												MessageBox.Show("Unexpected result in pump status..Try again or check the error memory", "RaceABS", MessageBoxButton.OK, MessageBoxImage.Error);
											mylog.Error("Unexpected result in pump status..Try again!" + convertedDec, "ReadSpecialPumpLockUnLockStatus", 1095);
										}
									}
								}
							}
							else
							{
								// An empty reply counts as a locked pump.
								if (showErrors)
									MessageBox.Show("Pump is currently locked", "RaceABS", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
								mylog.Info("Reading pump status result--> No datasegments founds means its empty", "ReadSpecialPumpLockUnLockStatus", 1105);
								UpdatePumpLockStatus(true);
							}
						}
					}
				}
				else
				{
					// Rethrowing sends a failed reply through the same catch as conversion errors,
					// so both show one message and one log entry.
					throw e.Error;
				}
			}
			catch (Exception error)
			{
				if (showErrors)
					MessageBox.Show("Unexpected error on reading pump lock status..Try again or check the error memory", "RaceABS", MessageBoxButton.OK, MessageBoxImage.Error);

				mylog.Error("Read pump lock status error", error.Message, 1120);
			}
			finally
			{
				ResetTokensandTimersTestingView();
			}



		}

		/// <summary>
		/// Routes each returned segment to the sensor control with the same key, or to the pump
		/// timer for "Block" and "pumpoff" keys. Replies are processed only while the device is
		/// Online or Offline. Every exit, including the early return for another file's reply,
		/// passes through the finally, which clears blockUpdate so the next tick can read again.
		/// </summary>
		private void _facade_TestingParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
		{
			try
			{
			// Only the first memory object's file name is checked to decide whether the reply
			// belongs to this view.
			if (e.MemoryData!=null && (!e.MemoryData[0].FileName.Equals(_fileName)))
					return;
				if (_access.DeviceState == CommunicationState.Online || _access.DeviceState == CommunicationState.Offline)
				{
					if (e.Error == null)
					{
						foreach (var memObj in e.MemoryData)
						{
							if (memObj != null)
							{
								foreach (var keyValuePair in memObj.DataSegments.ToList())
								{
									var key = keyValuePair.Key;
									if (_controlGroupDictionary.ContainsKey(key))
									{
										var value = keyValuePair.Value;
										// The converter is set before the value so the control
										// formats the new raw value with the current conversion.
										_controlGroupDictionary[key].UpdateConverter(memObj.SubLookup[key].AbsConverter);
										_controlGroupDictionary[key].UpdateValue(ref value);
										// An offset at or past the end of the response means the
										// reply did not carry this value, so "-" is shown: with a
										// 10-byte response, offset 12 shows "-".
										if (memObj.ResponseData != null && value.Offset >= memObj.ResponseData.Length)
										{
											_controlGroupDictionary[key].UpdateValueString("-");
										}
										mTimeSensorUpdate = DateTime.Now;
									}
									else if (key.Contains("Block"))
									{
										// Key names are matched by substring, so any key
										// containing "Block" starts the 1800 ms pump timer.
										tmrPump.Enabled = true;
									}
									else if (key.Contains("pumpoff"))
									{
										// A "pumpoff" segment cancels the pump delay and resumes
										// polling at once.
										tmrPump.Enabled = false;
										tmrUpdate.IsEnabled = true;
									}
								}
							}
						}
					}
					else
					{
						mylog.Error("Test parameter error", e.Error, "_facade_TestingParameterCompleted", 1214);
					}
				}
				else
				{
					blockUpdate = false;
				}

			}
			catch (Exception error)
			{
				mylog.Error(error.Message, error, "_facade_TestingParameterCompleted", 1219);
			}
			finally
			{
				blockUpdate = false;
			}
		}

		private void sensorUpdate(object sender, EventArgs e)
		{
			// TimeSpan.Seconds is only the seconds part (0 to 59) of the elapsed time, not its
			// total.
			var span = DateTime.Now.Subtract(mTimeSensorUpdate);
			// With the 250 ms interval, 250 / 1000 is 0 in integer arithmetic, so this check never
			// returns early and each tick falls through to the flag test.
			if (span.Seconds < tmrUpdate.Interval.Milliseconds / 1000)
			{
				return;
			}
			// Reads only when no read is pending, the view has focus and no wizard runs.
			if (!blockUpdate && !focusLost && !wizardRunning)
				UpdateSensors();
		}

		private void UpdateSensors()
		{
			// Set before sending so the next tick cannot send another request before the reply
			// clears it; on a non-TCP protocol nothing is sent, so the flag stays set until
			// another path clears it.
			blockUpdate = true;
			var token = SensorTokenSrc();
			// While a wizard object is set, its sensor token source is used, so cancelling the
			// wizard's reads also stops these.
			if (ActiveWizzard != null)
				token = ActiveWizzard.SensorTokenSource;
			// Sensor reads are sent only over TCP, the EBS unit's connection.
			if (_access.GetConnectedProtocol == RaceAbs_Protocol.TCP)
				_access.TestingSensorParameter(_access.Sensors?.GetSensors(), token, SensorReadSession);
		}

		/// <summary>
		/// Ignored unless the view has focus; otherwise it cancels all three token sources and
		/// hides the wait indicator, and errors are only logged.
		/// </summary>
		private void _facade_DeviceNotAckowledging(object sender, string e)
		{
			if (focusLost)
				return;
			try
			{
				wizzToken?.Cancel();
				SensorTokenSrc()?.Cancel();
				pumpTokenSrc?.Cancel();
				IsWaitIndicatorVisible = false;
			}
			catch (Exception ex)
			{
				mylog.Error(ex.Message, "_facade_DeviceNotAckowledging", 1273);
			}
		}

		/// <summary>
		/// Creates the source on first use and returns the same one until something nulls or
		/// replaces it. A cancelled but undisposed source is returned unchanged; only a null field
		/// or a source whose Token throws is replaced.
		/// </summary>
		public CancellationTokenSource SensorTokenSrc()
		{
			try
			{
				if (sensorTokenSrc == null)
					sensorTokenSrc = new CancellationTokenSource();
				var sensorToken = sensorTokenSrc.Token;
				return sensorTokenSrc;
			}
			catch (Exception err)
			{
				sensorTokenSrc = new CancellationTokenSource();
				mylog.Error("Error accessing token so new token to exe tasks", err, "SensorTokenSrc", 1299);
				return sensorTokenSrc;
			}
		}

		/// <summary>
		/// Observer member with no work for this view.
		/// </summary>
		public void DumpMetatData()
		{
		}

		/// <summary>
		/// On the first focus after the view lost it: new pump and sensor sources, ribbon and
		/// terminal status set to false, polling paused and a silent pump lock status read sent.
		/// Its reply calls ResetTokensandTimersTestingView, which restarts polling.
		/// </summary>
		public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
		{

			if (focusLost)
			{
				pumpTokenSrc = new CancellationTokenSource();
				sensorTokenSrc = new CancellationTokenSource();
				focusLost = false;
				_access.SetRibbonStatus(false);
				_access.SetTerminalStatus(false);
				blockUpdate = true;
				tmrUpdate.IsEnabled = false;
				mylog.Debug("Testing page got focus", "TabGotFocusObserver", 1320);
				mylog.Info("Reading lock status lock_status", "TabGotFocusObserver", 1321);
				_access.ExecuteGenericRequests("Read_MemoryPDM", "Read_Lock_Status_Complete_TestingView", new[] { _readObj.ReadParameters["ReadPumpLockStatus"] }, pumpTokenSrc, Session_Control_Type.NONE);
			}
			// Focus moving to a "Start Wizard" button keeps polling blocked so no read starts just
			// as a wizard opens.
			if (e.NewFocus is SimpleButton && ((SimpleButton)e.NewFocus).Content.Equals("Start Wizard"))
			{
				blockUpdate = true;
				return;
			}
			// Any other focus change unblocks polling unless a wizard is running.
			if (blockUpdate && !wizardRunning)
				blockUpdate = false;
		}

		public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
		{
			// Dispatcher.Invoke runs the block on the UI thread and waits for it, so this is
			// callable from any thread. With the view focused it restarts polling, drops the
			// sensor source so the next read gets a fresh one, and when online refreshes the pump
			// buttons from the access manager.
			this.Dispatcher.Invoke(
				() =>
					{
						if (!focusLost)
						{
							tmrUpdate.IsEnabled = true;
							blockUpdate = false;
							sensorTokenSrc = null;
						if (_access.DeviceState == CommunicationState.Online)
						{
							UpdatePumpLockStatus(_access.IsPumpLocked);
						}
						}
					});
		}

		/// <summary>
		/// Stores the state in the access manager, then sets the buttons on the UI thread: locked
		/// enables Unlock and Decrease_Pressure and disables Lock, and unlocked does the reverse.
		/// </summary>
		private void UpdatePumpLockStatus(bool IsPumpLocked)
		{
			_access.IsPumpLocked = IsPumpLocked;
			this.Dispatcher.Invoke(() =>
			{
				Pump_Lock.IsEnabled = !IsPumpLocked;
				Pump_Unlock.IsEnabled = IsPumpLocked;
				Decrease_Pressure.IsEnabled = IsPumpLocked;
			});
		}

		/// <summary>
		/// Always reports success without reading the list.
		/// </summary>
		public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
		{
			return true;
		}

		public void UpdateUserLevel(UserLevel level)
		{
			// Needs a licensed level (above None). The Calibration group binds its IsEnabled to
			// this.
			IsUserAllowed = level > UserLevel.None;
		}

		/// <summary>
		/// The selected tree item's header text is the sequenceDictionary key, for example "BIVs"
		/// or "Brake Inlet Valve(all)"; tree actuations run with session type NONE.
		/// </summary>
		private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
		{
			var item = Actuate_tree.SelectedItem as TreeViewItem;
			if (item == null)
				return;
			var headerText = item.Header.ToString();
			mylog.Info("Actuating "+ headerText, "ButtonBase_OnClick", 1382);
			if (sequenceExecDictionary[sequenceDictionary[headerText]] == Sequence_Execution.Interactive)
				startWizard(sequenceDictionary[headerText], Session_Control_Type.NONE);
			else
			{
				// Non-interactive actuations stop polling and mark a wizard as running here,
				// because StartWizarNonInteractive does not.
				blockUpdate = true;
				SensorTokenSrc()?.Cancel();
				tmrUpdate.IsEnabled = false;
				wizardRunning = true;
				pumpTokenSrc = new CancellationTokenSource();
				// The wizard starts only with a protocol connected; its interval argument is 50
				// instead of the default 100.
				if (_access.GetConnectedProtocol > RaceAbs_Protocol.None && !String.IsNullOrEmpty(headerText) && sequenceDictionary.ContainsKey(headerText))
					StartWizarNonInteractive(sequenceDictionary[headerText], Session_Control_Type.NONE,50);
			}
		}

		/// <summary>
		/// The button's Name is the sequenceDictionary key, for example "Piping_Check"; polling is
		/// stopped before either wizard type starts, and sequences run with session type NONE.
		/// </summary>
		private void PlantWizard_OnClick(object sender, RoutedEventArgs e)
		{
			var btn = sender as SimpleButton;
			if (btn != null)
			{
				mylog.Info("Wizard opening " + btn.Name, "PlantWizard_OnClick", 1412);
				blockUpdate = true;
				SensorTokenSrc()?.Cancel();
				tmrUpdate.IsEnabled = false;
				wizardRunning = true;
				if (_access.GetConnectedProtocol > RaceAbs_Protocol.None && !String.IsNullOrEmpty(btn.Name) && sequenceDictionary.ContainsKey(btn.Name))
				{
					if (sequenceExecDictionary[sequenceDictionary[btn.Name]] == Sequence_Execution.Interactive)
						startWizard(sequenceDictionary[btn.Name], Session_Control_Type.NONE);
					else
						StartWizarNonInteractive(sequenceDictionary[btn.Name], Session_Control_Type.NONE);
				}
			}
		}

		/// <summary>
		/// Starts the sequence named by the button in the facade's test session; unlike
		/// PlantWizard_OnClick it does not check the connection or stop polling first.
		/// </summary>
		private void Repair_Bleeding_OnClick(object sender, RoutedEventArgs e)
		{
			mylog.Debug("starting wizard", "Repair_Bleeding_OnClick", 1444);
			var btn = sender as SimpleButton;
			if (btn != null)
			{
				mylog.Info("starting wizard - "+ btn.Name, "Repair_Bleeding_OnClick", 1447);
				if (sequenceExecDictionary[sequenceDictionary[btn.Name]] == Sequence_Execution.Interactive)
					startWizard(sequenceDictionary[btn.Name], _facade.TestSessionType);
				else
					StartWizarNonInteractive(sequenceDictionary[btn.Name], _facade.TestSessionType);
			}
		}

		private void SensorCalibration_OnClick(object sender, RoutedEventArgs e)
		{
			mylog.Info("Calibrating Sensor... ", "SensorCalibration_OnClick", 1459);
			// Calibration buttons reuse the repair-bleeding path, so their Name must be a
			// sequenceDictionary key such as "SensorCalibration" or "ActuatorCalibration".
			Repair_Bleeding_OnClick(sender, e);
		}

		private void SoftResetButton_OnClick(object sender, RoutedEventArgs e)
		{
			mylog.Info("Executing ECU soft reset... ", "SoftResetButton_OnClick", 1465);
			if (_access.DeviceState != CommunicationState.Online)
				return; //No actions allowed in case of a disconnected mode, otherwise unexplainable states may be the result
			// Shows the wait indicator, stops polling, blocks the session monitor and stops the
			// tester; the "ECUSoftReset_TestingView_Completed" reply undoes each of these.
			IsWaitIndicatorVisible = true;
			WaitIndicatorText = "ECU soft reset";
			blockUpdate = true;
			tmrUpdate.IsEnabled = false;
			_facade.BlockSessionMonitor = true;
			_facade.RunTester = false;
			pumpTokenSrc = new CancellationTokenSource();
			SensorTokenSrc()?.Cancel();
			// Blocks the UI thread for one second between cancelling sensor reads and sending the
			// reset.
			Thread.Sleep(1000);
			if (_access.GetConnectedProtocol == RaceAbs_Protocol.TCP)
				_access.ExecuteGenericRequests("ECUSoftReset", "ECUSoftReset_TestingView_Completed", new[] { _readObj.ReadParameters["SoftReset"] }, pumpTokenSrc,Session_Control_Type.NONE);

		}
	}
}
