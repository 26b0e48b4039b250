/*
 * Builds and drives the configuration page of an ABS parameter editor: the constructor loads the
 * parameter definitions for one file, creates an input control for each visible parameter and
 * places it in a panel chosen by the parameter's group. Values come in through the facade's
 * read-completed event, which decodes each data segment into the matching control, into
 * _memObjDictionary and into the per-parameter accumulator in _wholeObjDict. Values go out when a
 * control raises its write event or WriteParameters is called, and each write is sent to the
 * access manager together with that accumulator. After a successful write or import for this file,
 * the page re-reads the device groups and reports Abs off position, EBR type and CAN baud rate
 * changes to the access manager. UpdateObserver reloads all groups in a background sequence that
 * sends one read at a time and waits on readLock, which the read handler sets, so both share
 * _wholeObjDict and readLock.
 */
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogging;
using RaceAbsModel.DeviceService;
using RaceAbsModel.Utils;
using RaceAbsViewMvvm.Interface;
using RaceAbsViewMvvm.UserControls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using RaceAbsLogic.ImportFiles;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using System.Resources;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    /// Interaction logic for ConfigurationView.xaml
    /// </summary>
    public partial class ConfigurationView : BaseUserControl, IObserver
    {
        /// <summary>
        /// Shared logger; each call passes a message, the calling method's name and a fixed number.
        /// </summary>
        Logger mylog=Logger.GetLogger();
        /// <summary>
        /// represents the control dictionary
        /// </summary>
        Dictionary<string, ISubUserControl> _ControlDictionary = new Dictionary<string, ISubUserControl>();


        /// <summary>
        /// Contains data of the current parameter
        /// </summary>
        Dictionary<string, MemoryObj> _memObjDictionary = new Dictionary<string, MemoryObj>();

        /// <summary>
        /// The read object
        /// </summary>
        ReadParametersObjs _readObj;

        /// <summary>
        /// Ts the facade
        /// </summary>
        IFacade _facade;

        /// <summary>
        /// The access
        /// </summary>
        AbsAccessManager _access;

        /// <summary>
        /// The file name
        /// </summary>
        string _fileName;

        /// <summary>
        /// The whole object dictionary
        /// </summary>
        Dictionary<string, MemoryObj> _wholeObjDict = new Dictionary<string, MemoryObj>();


        /// <summary>
        /// The whole write memory object
        /// </summary>
        MemoryObj _wholeWriteMemObj ;

        /// <summary>
        /// The application dictionary
        /// </summary>        
        Dictionary<string, string> _applicationDictionary = new Dictionary<string, string>() { { "1", "Application#01.xml" }, { "6", "Application#06.xml" }, { "12", "Application#12.xml" } };

        /// <summary>
        /// The invaild EBR dictionary
        /// </summary>        
        Dictionary<string, byte> invEBRDict = new Dictionary<string, byte>() { { "Pressure Controlled", 1 }, { "Torque Controlled", 2 }, { "Power Train Controlled", 3 } };

        /// <summary>
        /// The file name
        /// </summary>
        string _fileNameWoExt;

        /// <summary>
        /// The old name
        /// </summary>
        string _oldName = "Configuration";

        /// <summary>
        /// The new name
        /// </summary>
		string _newName = "Configuration";

        /// <summary>
        /// The error shown when the Abs off and default positions are identical
        /// </summary>
        string _absOffError = "The Abs is currently turned off. Please change the Default or off position to start again";

        /// <summary>
        /// Signals the completion of a read request
        /// </summary>
        AutoResetEvent readLock = new AutoResetEvent(false);

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationView"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public ConfigurationView(string fileName)
        {

            // Must run first, because ConstructParameters adds controls to the wrap panels that
            // the XAML creates.
            InitializeComponent();

            _fileNameWithoutExt = "Configuration";
            // _fileName keeps only the name with its extension, for example dir/Config.xml becomes
            // Config.xml. The handlers compare it with MemoryObj.FileName to pick out the
            // responses that belong to this page.
            _fileName = Path.GetFileName(fileName);
            // This extension-less name is what GetNameSpace returns, for example Config for
            // Config.xml.
            _fileNameWoExt = Path.GetFileNameWithoutExtension(fileName);
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
            // The definitions are read for this file and for the name of the protocol connected at
            // construction time, so the parameter set depends on that protocol.
            _readObj = _access.ReadParameterXmls(fileName, _access.GetConnectedProtocol.ToString());
            // The facade handlers are attached before the controls exist. Responses that arrive
            // earlier find no controls, and in the read handler they also find no accumulators.
            _facade.ReadParameterCompleted += (_facade_ReadParameterCompleted);
            _facade.WriteParameterCompleted += (_facade_WriteParameterCompleted);
            _facade.ImportCompleted += (_facade_ImportParameterCompleted);
            // Removing before adding only matches a delegate bound to this same instance, so this
            // view holds at most one subscription to the generic request event.
            _facade.GenericRequestCompleted -= _facade_GenericRequestCompleted;
            _facade.GenericRequestCompleted += _facade_GenericRequestCompleted;
            // OnGlobalImportCompleted depends on waitForGlobalImport, which
            // _facade_ImportParameterCompleted sets beforehand.
            ImportListener.Instance(_access).GlobalImportCompleted += OnGlobalImportCompleted;
            // Controls and dictionaries must be filled before RegisterObserver, because an
            // observer notification can call UpdateObserver, which looks up controls by parameter
            // name.
            ConstructParameters();
            _access.RegisterObserver(this);
            // Sets IsUserAllowed from the current level before the view is loaded.
            UpdateUserLevel(_access.GetUserLevel);
            Loaded += ConfigurationView_Loaded;
            // Bindings in the view resolve against this class's public properties, such as
            // IsWheelSpeedSensorVisible and IsPWMOffsetVisible.
            DataContext = this;
            
        }

        /// <summary>
        /// Facade generic request completed handler
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The e.</param>
        private void _facade_GenericRequestCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            // Only failures are handled here; successful generic responses are ignored.
            if (e.Error != null) { mylog.Error("generic request error : ", e.Error, "_facade_GenericRequestCompleted", 70); }
        }

        /// <summary>
        /// Handles the Loaded event of the UserControl control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ConfigurationView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can also fire for a view that is not shown. An invisible view does not touch
            // the ribbon or terminal and issues no reads.
            if (!IsVisible) { return; }
            _access.SetRibbonStatus(true);
            _access.SetTerminalStatus(true);
            // Reads are started only while online. resetColor is false here, so loading the page
            // does not call ResetProperties.
            if (_access.DeviceState == CommunicationState.Online) { UpdateObserver(TokenSrc(), false); }
        }

        /// <summary>
        /// Global import completed event handler
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnGlobalImportCompleted(object sender, EventArgs e)
        {
            // The flag is set only on the import path, so this check runs only after an import. It
            // reads Can2BaudrateSwitch for ABS3 and Can1BaudrateSwitch for ISOBUS from the
            // controls, then clears the flag so later writes from the view check the rate again.
            if (waitForGlobalImport)
            {
                if (_access.GetConnectedProtocol == RaceAbs_Protocol.ABS3)
                { if (_ControlDictionary.ContainsKey("Can2BaudrateSwitch")) { CheckCanBaudRate(_ControlDictionary["Can2BaudrateSwitch"].GetParameterValue); } }
                else if (_access.GetConnectedProtocol == RaceAbs_Protocol.ISOBUS)
                { if (_ControlDictionary.ContainsKey("Can1BaudrateSwitch")) { CheckCanBaudRate(_ControlDictionary["Can1BaudrateSwitch"].GetParameterValue); } }
                waitForGlobalImport = false;
            }
        }

        /// <summary>
        /// Gets the name of the name space.
        /// </summary>
        /// <value>
        /// The name of the name space.
        /// </value>
        public override string GetNameSpace
        {
            get
            {
                return _fileNameWoExt;
            }
        }

        /// <summary>
        /// Import completed event handler
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event data.</param>
        private void _facade_ImportParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            // The flag is set before delegating. Inside the write handler it suppresses the
            // per-item baud rate check, which OnGlobalImportCompleted then performs once.
            waitForGlobalImport = true;
            // Import results reuse all of the write-completed handling: detecting this file,
            // offline notifications, the re-read and WriteResult marking.
            _facade_WriteParameterCompleted(sender, e);
        }

        /// <summary>
        /// Event handler for Write parameter completed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RaceAbsLogic.Interfaces.AbsCompletedEventArgs" /> instance containing the event data.</param>
        private void _facade_WriteParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            // On error only a log entry is written. No control gets WriteResult and no re-read
            // starts.
            if (e.Error == null)
            {
                bool isWriteCompleted = false;
                // Every item in the batch is inspected, including items of other files. The
                // per-parameter notifications below check only the parameter name, not the file.
                foreach (MemoryObj mem in e.MemoryData)
                {

                    // One item whose FileName matches this page's file is enough to treat the
                    // whole batch as a write for this page.
                    if (_fileName.Equals(mem.FileName)) { isWriteCompleted = true; }
                    if (_access.DeviceState == CommunicationState.Online)
                    {
                        // Only the CAN channel that matters for the connected protocol is
                        // reported: Can2BaudrateSwitch on ABS3 and Can1BaudrateSwitch on ISOBUS.
                        // The name comparison ignores case.
                        if ((mem.ParameterName.Equals("Can2BaudrateSwitch", StringComparison.OrdinalIgnoreCase) && _access.GetConnectedProtocol == RaceAbs_Protocol.ABS3) || (mem.ParameterName.Equals("Can1BaudrateSwitch", StringComparison.OrdinalIgnoreCase) && _access.GetConnectedProtocol == RaceAbs_Protocol.ISOBUS))
                        { 
                            // During an import the flag defers this check to
                            // OnGlobalImportCompleted, so an import reports the baud rate once
                            // rather than once per item.
                            if (!waitForGlobalImport) { CheckCanBaudRate(mem.ValueStr); }                        
                        }
                    }                    

                    if (_access.DeviceState == CommunicationState.Offline)
                    {
                        // Maps the written off-position value to an application file name. For
                        // example, ValueStr "6" gives "Application#06.xml", while any value not
                        // among "1", "6" and "12" sends no notification.
                        if (mem.ParameterName.Equals("OffPostion", StringComparison.OrdinalIgnoreCase) && _applicationDictionary.ContainsKey(mem.ValueStr)) { _access.NotifyAbsOffPosition(_applicationDictionary[mem.ValueStr]); }
                        if (mem.ParameterName.Equals("DefaultPostion", StringComparison.OrdinalIgnoreCase)) {
                            // The block writes Error_Txt, a UI element, so it runs through the
                            // view's Dispatcher. Invoke waits until the block has finished.
                            Dispatcher.Invoke(() =>
                            {
                                // The new default position is compared as a string with the off
                                // control's current value. Equal strings show the off warning; any
                                // difference clears it.
                                if (_ControlDictionary.ContainsKey("OffPostion") && mem.ValueStr.Equals(_ControlDictionary["OffPostion"].GetParameterValue)) { Error_Txt.Text = _absOffError; }
                                else { Error_Txt.Text = ""; }
                            });
                        }
                        // Mirror of the DefaultPostion check: the new off position is compared
                        // with the default control's current value.
                        if (mem.ParameterName.Equals("OffPostion", StringComparison.OrdinalIgnoreCase)) {
                            Dispatcher.Invoke(() =>
                            {
                                if (_ControlDictionary.ContainsKey("DefaultPostion") && mem.ValueStr.Equals(_ControlDictionary["DefaultPostion"].GetParameterValue)) { Error_Txt.Text = _absOffError; }
                                else { Error_Txt.Text = ""; }
                            });
                        }
                        // Maps the EBR type text to its code, for example "Torque Controlled" to
                        // 2. Lookup is case-sensitive, and any other text sends nothing.
                        if (mem.ParameterName.Equals("EBRType", StringComparison.OrdinalIgnoreCase) && invEBRDict.ContainsKey(mem.ValueStr)) { _access.NotifyEBRModification(invEBRDict[mem.ValueStr]); }
                    }                    
                }

                // Offline, this block only logs and marks the controls; online it also re-reads
                // the device groups.
                if (isWriteCompleted)
                {
                    mylog.Status(_access.DeviceState.ToString() + " : Configuration Parameter Write Successful", "_facade_WriteParameterCompleted", 183);
                    // The re-reads are sent back to back without waiting on readLock, unlike in
                    // UpdateObserver. Each response is applied by _facade_ReadParameterCompleted
                    // as it arrives.
                    if (_access.DeviceState == CommunicationState.Online)
                    {
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterCan1")) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterCan1"] }, TokenSrc(), _facade.ReadSessionType); }
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterCan2")) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterCan2"] }, TokenSrc(), _facade.ReadSessionType); }
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterMultiswitch")) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterMultiswitch"] }, TokenSrc(), _facade.ReadSessionType); }
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterDfType")) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterDfType"] }, TokenSrc(), _facade.ReadSessionType); }
                        // Groups such as MCU CAN monitoring, CAN1 cycle time, failure info and
                        // pressure sensor monitoring are read only when the access manager flags
                        // them as required.
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterMCUCanMon") && _access.MCUCanRequired) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterMCUCanMon"] }, TokenSrc(), _facade.ReadSessionType); }
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterPWM1_Duty_Offset")) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterPWM1_Duty_Offset"] }, TokenSrc(), _facade.ReadSessionType); }
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterPWM2_Duty_Offset")) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterPWM2_Duty_Offset"] }, TokenSrc(), _facade.ReadSessionType); }
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterCan1GenericCycleTime") && _access.CAN1CyleTimeRequired) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterCan1GenericCycleTime"] }, TokenSrc(), _facade.ReadSessionType); }
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterFailureInfoOnCan") && _access.FailureInfoOnCANRequired) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterFailureInfoOnCan"] }, TokenSrc(), _facade.ReadSessionType); }
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterEBRType")) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterEBRType"] }, TokenSrc(), _facade.ReadSessionType); }
                        if (_readObj.ReadParameters.ContainsKey("ReadParameterPressureSensorMonitor") && _access.MonitorInfoRequired) { _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters["ReadParameterPressureSensorMonitor"] }, TokenSrc(), _facade.ReadSessionType); }
                    }
                    // Every item whose name has a registered control is marked as written,
                    // including items from other files whose names match a control on this page.
                    foreach (MemoryObj item in e.MemoryData) { if (item != null && _ControlDictionary.ContainsKey(item.ParameterName)) { _ControlDictionary[item.ParameterName].WriteResult(true); } }
                }
            }
            else
            {
                // Only the error is logged; controls keep their pending state because WriteResult
                // is not called.
                mylog.Error("Configuration write error ", e.Error, "_facade_WriteParameterCompleted", 290);
            }
        }

        /// <summary>
        /// True from the import-completed event until OnGlobalImportCompleted clears it. While it
        /// is true, write completions skip the per-item baud rate check.
        /// </summary>
        private bool waitForGlobalImport;

        /// <summary>
        /// Gets the new name of the bin.
        /// </summary>
        /// <value>
        /// Gets the new name of the bin.
        /// </value>
        public override string GetNewName
        {
            get
            {
                // _newName is never reassigned in this class, so it stays "Configuration" for both
                // the open and save handlers.
                return _newName;
                
            }
            
        }

        /// <summary>
        /// Gets the control dictionary.
        /// </summary>
        /// <value>
        /// The control dictionary.
        /// </value>
        public override Dictionary<string, ISubUserControl> GetControlDictionary
        {
            get
            {
                // Returns the live dictionary, not a copy, keyed by parameter name.
                return _ControlDictionary;
            }
        }

        /// <summary>
        /// Gets the memory object dictionary.
        /// </summary>
        /// <value>
        /// <remarks>Memory Object dictionary</remarks>
        /// The memory object dictionary.
        /// </value>
        public override Dictionary<string, MemoryObj> GetMemoryObjDictionary
        {
            get
            {
                // Returns the live dictionary. Reads, offline imports and
                // UpdateLocalObjectsOnOfflineImport overwrite the ValueStr values it holds.
                return _memObjDictionary;
            }
        }

        /// <summary>
        /// Gets the get whole write object.
        /// </summary>
        /// <value>
        /// The get whole write object.
        /// </value>
        public override MemoryObj GetWholeWriteObj
        {
            get
            {
                return _wholeWriteMemObj;
            }
        }

        /// <summary>
        /// Constructs the memory objects and send common information to ViewManager
        /// </summary>
        private void ConstructParameters()
        {
            // Each value of ReadSeperateParameters is a list of parameter definitions. Invisible
            // parameters get no control and no entry in either dictionary.
            _readObj.ReadSeperateParameters.Values.ToList().ForEach((parameterList) =>
            {
                parameterList.ForEach((parameter) =>
                {
                    if (parameter.Visible)
                    {
                        ISubUserControl control;
                        // The display type selects the control class. Each known type copies size,
                        // limits, data type, warning settings and Mantissa from the definition,
                        // and takes its access level from the access manager by file, type and
                        // name.
                        switch (parameter.Display_Type.DisplayTypeName)
                        {
                            case "Measurement_Value":

                                control = new UserControlParameter()
                                {
                                    Name = parameter.ParameterName,
                                    Height = 45,
                                    Width = 335,
                                    Min = parameter.Min,
                                    Max = parameter.Max,
                                    Unit = parameter.Unit,
                                    SetDisplayName = parameter.DisplayName,
                                    SetToolTip = parameter.ToolTip,
                                    DataType = parameter.DataType,
                                    AccessLevel = _access.GetParameterUserLevel(parameter.FileName, parameter.Type, parameter.ParameterName),
                                    ShowWarning = parameter.Showwarning,
                                    WarningMessage = parameter.WarningMessage,
                                    Mantissa = parameter.Mantissa,
                                    MeasurementValueObj = { TextBox_Obj = { FontSize = 18 }, Label_Obj = { FontSize = 15 } }
                                };
                                break;
                            case "Measurement_DropDown":

                                // DisplayArgs must be an ObservableCollection<object>; any other
                                // type makes this cast throw InvalidCastException.
                                control = new UserControlMeasurementDropdown()
                                {
                                    Name = parameter.ParameterName,
                                    Height = 45,
                                    Width = 335,
                                    MeasurementName = parameter.DisplayName,
                                    SetComboBoxItems = (ObservableCollection<object>)parameter.Display_Type.DisplayArgs,
                                    ToolTipString = parameter.ToolTip,
                                    DataType = parameter.DataType,
                                    AccessLevel = _access.GetParameterUserLevel(parameter.FileName, parameter.Type, parameter.ParameterName),
                                    ShowWarning = parameter.Showwarning,
                                    WarningMessage = parameter.WarningMessage,
                                    Mantissa = parameter.Mantissa,
                                    Min = parameter.Min,
                                    Max = parameter.Max,
                                    Label_Obj = { FontSize = 15 },
                                    ValueDropDown = { FontSize = 18, Background = Brushes.White }
                                };
                                break;
                            case "Measurement_Kennlinea":

                                // Curve-style parameters get a smaller control (35 by 325) and no
                                // tooltip.
                                control = new UserControlKennlinea()
                                {
                                    Name = parameter.ParameterName,
                                    Height = 35,
                                    Width = 325,
                                    Min = parameter.Min,
                                    Max = parameter.Max,
                                    Unit = parameter.Unit,
                                    MeasurementName = parameter.DisplayName,
                                    DataType = parameter.DataType,
                                    AccessLevel = _access.GetParameterUserLevel(parameter.FileName, parameter.Type, parameter.ParameterName),
                                    ShowWarning = parameter.Showwarning,
                                    WarningMessage = parameter.WarningMessage,
                                    Mantissa = parameter.Mantissa
                                };
                                break;

                            default:
                                // An unknown display type still gets a control, but a bare
                                // UserControlParameter with none of the parameter's name, limits
                                // or settings.
                                control = new UserControlParameter();
                                break;
                        }
                        // Dictionary.Add throws ArgumentException on a repeated ParameterName, so
                        // names must be unique across all lists in ReadSeperateParameters.
                        _ControlDictionary.Add(parameter.ParameterName, control);
                        // Stores the definition object itself. Later reads and imports update its
                        // ValueStr, and writes start from a shallow copy of it.
                        _memObjDictionary.Add(parameter.ParameterName, parameter);
                        // Every control's write action is routed to
                        // SubControl_WriteParameterFromUser.
                        control.WriteParameterFromUser += SubControl_WriteParameterFromUser;
                        // The group decides the panel, and matching is case-sensitive. Any other
                        // group leaves the control registered in both dictionaries but not placed
                        // on screen.
                        switch (parameter.Group)
                        {
                            case "Configuration":
                                if (control is UserControl) { Configuration_wrappanel.Children.Add(control as UserControl); }
                                break;
                            case "MultiSwitch":
                                if (control is UserControl) { MultiSwitch_wrappanel.Children.Add(control as UserControl); }
                                break;
                            case "WheelSpeadSensor":
                                if (control is UserControl) { SpeedSensor_wrappanel.Children.Add(control as UserControl); }
                                break;
                            case "PwmOffset":
                                if (control is UserControl) { PwmOffset_wrappanel.Children.Add(control as UserControl); }
                                break;
                        }
                    }
                });
            });
            // Each key of ReadAllParameters gets an empty MemoryObj that later collects the data
            // segments read under that name. These accumulators are passed to every write, and
            // TabGotFocusObserver treats one without segments as never read.
            _readObj.ReadAllParameters.Keys.ToList().ForEach(str =>
            {
                _wholeObjDict.Add(str, new MemoryObj(0, 100, 0));

            });
        }
        /// <summary>
        /// Event handler for response recevied from a sub UserControl when write parameter from HMI button is clicked
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        protected override void SubControl_WriteParameterFromUser(object sender, EventArgs e)
        {
            // Senders that are not ISubUserControl are ignored.
            if (sender is ISubUserControl control)
            {
                string strVal = control.GetParameterValue;
                // Name comparisons here ignore case, while the _ControlDictionary lookups use the
                // exact keys "DefaultPostion" and "OffPostion".
                if (control.GetParameterName.Equals("OffPostion", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, choosing off position "6" while the default control also shows
                    // "6" leads to the confirmation prompt.
                    if (_ControlDictionary.ContainsKey("DefaultPostion") && strVal.Equals(_ControlDictionary["DefaultPostion"].GetParameterValue))
                    {
                        // Choosing No puts back the last known value from _memObjDictionary,
                        // resets the control and writes nothing. Choosing Yes shows the warning
                        // text and goes on to the write.
                        if (MessageBox.Show("The Abs Off Position and Abs Default Position are the same. The ABS will not work, Do you really wish to change the value?", "Safety critical parameter", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) { control.UpdateValueString(_memObjDictionary[control.GetParameterName].ValueStr); control.ResetProperties(); return; }
                        else { Error_Txt.Text = _absOffError; }
                    }
                    else { Error_Txt.Text = ""; }
                }
                else if (control.GetParameterName.Equals("DefaultPostion", StringComparison.OrdinalIgnoreCase))
                {
                    if (_ControlDictionary.ContainsKey("OffPostion") && strVal.Equals(_ControlDictionary["OffPostion"].GetParameterValue))
                    {
                        if (MessageBox.Show("The Abs Off Position and Abs Default Position are the same. The ABS will not work, Do you really wish to change the value?", "Safety critical parameter", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) { control.UpdateValueString(_memObjDictionary[control.GetParameterName].ValueStr); control.ResetProperties(); return; }
                        else { Error_Txt.Text = _absOffError; }
                    }
                    else { Error_Txt.Text = ""; }
                }
                // Works on a shallow copy, so the stored definition keeps its old ValueStr until a
                // read or write result changes it.
                var memObj = _memObjDictionary[control.GetParameterName].ShallowCopy();
                memObj.ValueStr = strVal;
                // Write time and modified time are both the current UTC time, and both user fields
                // are the Windows account name. _wholeObjDict must still hold the parameter's
                // name, otherwise the indexer throws KeyNotFoundException.
                _access.WriteParameter(new[] { memObj }, _wholeObjDict[control.GetParameterName], DateTime.UtcNow, DateTime.UtcNow, Environment.UserName, Environment.UserName, TokenSrc(), _facade.WriteSessionType, true);
            }
        }

        /// <summary>
        /// Writes the parameters.
        /// </summary>
        /// <param name="memoryObj">The memory object.</param>
        /// <param name="writeDate">The write date.</param>
        /// <param name="modifiedDate">The modified date.</param>
        /// <param name="userWrite">The user write.</param>
        /// <param name="userModified">The user modified.</param>
        protected override void WriteParameters(MemoryObj[] memoryObj, DateTime writeDate, DateTime modifiedDate, string userWrite, string userModified)
        {
            // Sends one write request per object rather than one batch, each with its own
            // accumulator.
            foreach (MemoryObj obj in memoryObj)
            {
                // Each object's ParameterName must be a key in _wholeObjDict, or the indexer
                // throws KeyNotFoundException.
                _access.WriteParameter(new[] { obj }, _wholeObjDict[obj.ParameterName], writeDate, modifiedDate, userWrite, userModified, TokenSrc(), _facade.WriteSessionType, true);
            }
        }

        /// <summary>
        /// Event handler for read parameter completed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RaceAbsLogic.Interfaces.AbsCompletedEventArgs" /> instance containing the event data.</param>
        void _facade_ReadParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            try
            {
                if (e.Error == null)
                {
                    // Responses that arrive in any state other than Online or Offline are
                    // ignored.
                    if (_access == null) { return; }
                    if (_access.DeviceState != CommunicationState.Online && _access.DeviceState != CommunicationState.Offline) { return; }
                    foreach (MemoryObj memObj in e.MemoryData)
                    {
                        // Only objects of this page's file are applied. RaiseReadcomplete(true)
                        // fires once for each matching object, before its segments are decoded.
                        if (memObj != null && _fileName.Equals(memObj.FileName))
                        {
                            RaiseReadcomplete(true);

                            // Each segment is keyed by control name. The loop runs over a list
                            // copy of DataSegments rather than the live collection.
                            foreach (var CtrlName_DataSegment in memObj.DataSegments.ToList())
                            {
                                string CtrlName = CtrlName_DataSegment.Key;
                                ArraySegment<byte> DataSegment = CtrlName_DataSegment.Value;

                                // Every segment is appended to the accumulator under its name. A
                                // name missing from _wholeObjDict throws, and the catch below logs
                                // it and releases readLock.
                                _wholeObjDict[CtrlName].AddDataSegment(CtrlName, DataSegment.Array, DataSegment.Offset, DataSegment.Count);

                                if (_ControlDictionary.ContainsKey(CtrlName))
                                {
                                    // The converter from this response is installed before the
                                    // value is set, so the new bytes are decoded with it.
                                    _ControlDictionary[CtrlName].UpdateConverter(memObj.SubLookup[CtrlName].AbsConverter);
                                    _ControlDictionary[CtrlName].UpdateValue(ref DataSegment);
                                }

                                // Keeps the decoded user string, using the parameter's own
                                // Mantissa, so a refused off/default change can restore it.
                                if (_memObjDictionary.ContainsKey(CtrlName)) { _memObjDictionary[CtrlName].ValueStr = memObj.SubLookup[CtrlName].AbsConverter.EcuToUser(ref DataSegment, _memObjDictionary[CtrlName].Mantissa); }

                                // Decodes with the response object's Mantissa and maps the result,
                                // for example "12" to "Application#12.xml". Other values send no
                                // notification.
                                if (CtrlName.Equals("OffPostion", StringComparison.OrdinalIgnoreCase) && _applicationDictionary.ContainsKey(memObj.SubLookup[CtrlName].AbsConverter.EcuToUser(ref DataSegment, memObj.Mantissa))) { _access.NotifyAbsOffPosition(_applicationDictionary[memObj.SubLookup[CtrlName].AbsConverter.EcuToUser(ref DataSegment, memObj.Mantissa)]); }
                                if (CtrlName.Equals("EBRType", StringComparison.OrdinalIgnoreCase)) {
                                    // The read path sends the raw first byte of the segment, while
                                    // the write path maps the text through invEBRDict.
                                    _access.NotifyEBRModification(DataSegment.Array[DataSegment.Offset]);
                                }
                               
                                
                                // Only a DefaultPostion read refreshes the off warning; reading
                                // OffPostion alone leaves the text unchanged.
                                if (CtrlName.Equals("DefaultPostion", StringComparison.OrdinalIgnoreCase)) {
                                    Dispatcher.Invoke(() =>
                                    {
                                        if (_ControlDictionary.ContainsKey("OffPostion") && memObj.SubLookup[CtrlName].AbsConverter.EcuToUser(ref DataSegment, memObj.Mantissa).Equals(_ControlDictionary["OffPostion"].GetParameterValue)) { Error_Txt.Text = _absOffError; }
                                        else { Error_Txt.Text = ""; }
                                    });
                                }
                            }

                            // readLock is set once this response's segments are applied, so the
                            // waiting sequence in UpdateObserver does not change _wholeObjDict
                            // while they are.
                            readLock.Set();
                        }
                    }
                }
                else
                {
                    // On a failed read, the error is logged first, then the waiting reader and any
                    // listeners are informed.
                    mylog.Error("Config read warn", e.Error, "_facade_ReadParameterCompleted", 550);
                    // Each returned item of this file releases the waiting sequence and reports
                    // failure, so UpdateObserver does not wait the full 5000 ms. Without memory
                    // data, readLock is not set and the pending wait runs until its timeout.
                    if (e.MemoryData != null) { foreach (MemoryObj item in e.MemoryData) { if (_fileName.Equals(item.FileName)) { readLock.Set(); RaiseReadcomplete(false); } } }
                    else { mylog.Error("config error", e.Error, "_facade_ReadParameterCompleted", 564); RaiseReadcomplete(false); }
                }
            }
            catch (Exception e1)
            {
                // Exceptions are logged and not rethrown, so a faulty segment does not reach the
                // code that raised the event. readLock is released so the waiting sequence moves on
                // at once.
                mylog.Error(e1.Message, e1, "_facade_ReadParameterCompleted", 571);
                readLock.Set();

            }
        }

        /// <summary>
        /// Checks the can base rate and sends broadcast event for change in CAN Baudrate
        /// </summary>
        /// <param name="valueStr">The value string.</param>
        private void CheckCanBaudRate(string valueStr)
        {
            // The value is logged and then forwarded to the access manager as the same string.
            mylog.Info("Checking Can Baud rate - " + valueStr, "CheckCanBaudRate", 581);
            _access.NotifyBaudRateModification(valueStr);
        }
        /// <summary>
        /// Update parameters in configuration/Information function group, when change in comm state is notified
        /// </summary>
        /// <param name="src"></param>
        public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
        {
            // Clears any leftover signal, so the first WaitOne below waits for a new response
            // rather than a Set from an earlier read.
            readLock.Reset();
            // Offline, the three optional controls are enabled and marked as supported, and
            // RaiseReadcomplete(false) is raised before the read sequence starts.
            if (_access.DeviceState == CommunicationState.Offline)
            {
                if (_ControlDictionary.ContainsKey("PressureSensorMonitor"))
                {
                    _ControlDictionary["PressureSensorMonitor"].SetEnable(true); _ControlDictionary["PressureSensorMonitor"].SetVersionEnabled(true);
                }
                if (_ControlDictionary.ContainsKey("MCUCanMonitoring"))
                {
                    _ControlDictionary["MCUCanMonitoring"].SetEnable(true); _ControlDictionary["MCUCanMonitoring"].SetVersionEnabled(true);
                }
                if (_ControlDictionary.ContainsKey("Can1GenericCycleTime"))
                {
                    _ControlDictionary["Can1GenericCycleTime"].SetEnable(true); _ControlDictionary["Can1GenericCycleTime"].SetVersionEnabled(true);
                }

                RaiseReadcomplete(false);
            }
            // Each step sends one read and blocks up to 5000 ms on readLock. AutoResetEvent
            // releases one waiter and then resets, so each wait consumes one response. With all
            // eleven groups present and no responses, the sequence takes about 55 seconds.
            PerformanceUtils.DoAsync(() =>
            {

                if (_readObj.ReadParameters.ContainsKey("ReadParameterCan1"))
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterCan1"] }, src, _facade.ReadSessionType);
                    // WaitOne returns false on timeout. That result is ignored, so the next read
                    // starts anyway.
                    readLock.WaitOne(5000);
                }
                if (_readObj.ReadParameters.ContainsKey("ReadParameterCan2"))
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterCan2"] }, src, _facade.ReadSessionType);
                    readLock.WaitOne(5000);
                }

                if (_readObj.ReadParameters.ContainsKey("ReadParameterMultiswitch"))
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterMultiswitch"] }, src, _facade.ReadSessionType);
                    readLock.WaitOne(5000);

                }
                if (_readObj.ReadParameters.ContainsKey("ReadParameterDfType"))
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterDfType"] }, src, _facade.ReadSessionType);
                    readLock.WaitOne(5000);   
                }
                if (_readObj.ReadParameters.ContainsKey("ReadParameterPWM1_Duty_Offset"))
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterPWM1_Duty_Offset"] }, src, _facade.ReadSessionType);
                    readLock.WaitOne(5000);   
                }
                if (_readObj.ReadParameters.ContainsKey("ReadParameterPWM2_Duty_Offset"))
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterPWM2_Duty_Offset"] }, src, _facade.ReadSessionType);
                    readLock.WaitOne(5000);
                }
                if (_readObj.ReadParameters.ContainsKey("ReadParameterEBRType"))
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterEBRType"] }, src, _facade.ReadSessionType);
                    readLock.WaitOne(5000);
                    
                }
                // Optional group: it is read only when defined and flagged as required. Online,
                // the accumulator is recreated if CleanUpDictionary had removed it, and the
                // control is enabled again. Otherwise CleanUpDictionary clears and disables the
                // control online.
                if (_readObj.ReadParameters.ContainsKey("ReadParameterPressureSensorMonitor") && _access.MonitorInfoRequired)
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterPressureSensorMonitor"] }, src, _facade.ReadSessionType);
                    readLock.WaitOne(5000);
                    if (_access.DeviceState == CommunicationState.Online)
                    {
                        // Recreated with the same constructor arguments as in ConstructParameters,
                        // so later segments and writes have an accumulator again.
                        if (!_wholeObjDict.ContainsKey("PressureSensorMonitor")) { _wholeObjDict.Add("PressureSensorMonitor", new MemoryObj(0, 100, 0)); }
                        if (_ControlDictionary.ContainsKey("PressureSensorMonitor"))
                        {
                            _ControlDictionary["PressureSensorMonitor"].SetEnable(true);
                            _ControlDictionary["PressureSensorMonitor"].SetVersionEnabled(true);
                        }
                    }
                }
                else { CleanUpDictionary("PressureSensorMonitor"); }
                // Same optional-group pattern for MCU CAN monitoring, gated by MCUCanRequired.
                if (_readObj.ReadParameters.ContainsKey("ReadParameterMCUCanMon") && _access.MCUCanRequired)
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterMCUCanMon"] }, src, _facade.ReadSessionType);
                    readLock.WaitOne(5000);
                    if (_access.DeviceState == CommunicationState.Online)
                    {
                        if (!_wholeObjDict.ContainsKey("MCUCanMonitoring")) { _wholeObjDict.Add("MCUCanMonitoring", new MemoryObj(0, 100, 0)); }
                        if (_ControlDictionary.ContainsKey("MCUCanMonitoring"))
                        {
                            _ControlDictionary["MCUCanMonitoring"].SetEnable(true);
                            _ControlDictionary["MCUCanMonitoring"].SetVersionEnabled(true);
                        }
                    }
                }
                else { CleanUpDictionary("MCUCanMonitoring"); }

                // Same pattern for the CAN1 generic cycle time, gated by CAN1CyleTimeRequired.
                if (_readObj.ReadParameters.ContainsKey("ReadParameterCan1GenericCycleTime") && _access.CAN1CyleTimeRequired)
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterCan1GenericCycleTime"] }, src, _facade.ReadSessionType);
                    readLock.WaitOne(5000);
                    if (_access.DeviceState == CommunicationState.Online)
                    {
                        if (!_wholeObjDict.ContainsKey("Can1GenericCycleTime")) { _wholeObjDict.Add("Can1GenericCycleTime", new MemoryObj(0, 100, 0)); }
                        if (_ControlDictionary.ContainsKey("Can1GenericCycleTime"))
                        {
                            _ControlDictionary["Can1GenericCycleTime"].SetEnable(true);
                            _ControlDictionary["Can1GenericCycleTime"].SetVersionEnabled(true);
                        }
                    }
                }
                else { CleanUpDictionary("Can1GenericCycleTime"); }

                // Same pattern for failure info on CAN, gated by FailureInfoOnCANRequired.
                if (_readObj.ReadParameters.ContainsKey("ReadParameterFailureInfoOnCan") && _access.FailureInfoOnCANRequired)
                {
                    _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameterFailureInfoOnCan"] }, src, _facade.ReadSessionType);
                    readLock.WaitOne(5000);
                    if (_access.DeviceState == CommunicationState.Online)
                    {
                        if (!_wholeObjDict.ContainsKey("FailureInfoOnCan")) { _wholeObjDict.Add("FailureInfoOnCan", new MemoryObj(0, 100, 0)); }
                        if (_ControlDictionary.ContainsKey("FailureInfoOnCan"))
                        {
                            _ControlDictionary["FailureInfoOnCan"].SetEnable(true);
                            _ControlDictionary["FailureInfoOnCan"].SetVersionEnabled(true);
                        }
                    }
                }
                else{CleanUpDictionary("FailureInfoOnCan");}

            });

            // ResetProperties runs on the calling thread once DoAsync returns; the call from
            // Loaded passes false to skip it.
            if (resetColor) { ResetProperties(); }
            mylog.Status("Load Configuration parameters", "UpdateObserver", 806);
        }

        /// <summary>
        /// Cleans up dictionary.
        /// </summary>
        /// <param name="key">The key.</param>
        private void CleanUpDictionary(string key)
        {
            // Offline, nothing is removed or disabled, so the optional controls stay as
            // UpdateObserver left them.
            if (_access.DeviceState == CommunicationState.Online)
            {
                // Without its accumulator, writes for this name cannot find one, and
                // TabGotFocusObserver no longer counts it as unread.
                if (_wholeObjDict.ContainsKey(key)) { _wholeObjDict.Remove(key); }
                // The control is cleared to an empty value, disabled and marked as unsupported.
                if (_ControlDictionary.ContainsKey(key)) { _ControlDictionary[key].UpdateValueString(string.Empty); _ControlDictionary[key].SetEnable(false); _ControlDictionary[key].SetVersionEnabled(false); }
            }

        }

        /// <summary>
        /// Tabs the got focus observer.
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.Input.KeyboardFocusChangedEventArgs" /> instance containing the event data.</param>
        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
            // Reacts only while visible and only when focus moves onto a DXTabControl; other focus
            // changes are ignored.
            if (!IsVisible || !(e.NewFocus is DevExpress.Xpf.Core.DXTabControl))
            {
                return;
            }
            if (_wholeObjDict != null)
            {
                // Any accumulator without segments means at least one parameter was never read, so
                // all observers are asked to update again.
                if (_wholeObjDict.Values.Any(x => x.DataSegments.Count == 0)) { _access.NotifyUpdateObservers(); }
            }
        }

        /// <summary>
        /// Updates the user level.
        /// Once user level is updated, the write button events are modified
        /// </summary>
        /// <remarks>
        /// The user can write parameter of access is Vehicle Manufacturer, Developer and Supplier
        /// </remarks>
        /// <param name="level">The level.</param>
        public void UpdateUserLevel(UserLevel level)
        {
            // Every licensed level can write; None cannot.
            IsUserAllowed = level > UserLevel.None ? true : false;
        }

        /// <summary>
        /// Gets the visibility for Wheel Speed Sensor
        /// </summary>
        public Visibility IsWheelSpeedSensorVisible
        {
            get
            {
                // Once hidden on ISOBUS, the field stays Hidden, because nothing in this class
                // sets it back to Visible.
                if(_access.GetConnectedProtocol==RaceAbs_Protocol.ISOBUS) { isWheelSpeedSensorVisible = Visibility.Hidden; }
                return isWheelSpeedSensorVisible;
            }
        }

        /// <summary>
        /// Gets the visibility of PWM offset
        /// </summary>
        public Visibility IsPWMOffsetVisible
        {
            get
            {
                // The inverse of the wheel speed sensor rule: hidden for every protocol except
                // ISOBUS, and never set back to Visible here.
                if(_access.GetConnectedProtocol!=RaceAbs_Protocol.ISOBUS) { isPWMOffsetVisible = Visibility.Hidden; }
                return isPWMOffsetVisible;
            }
        }
        /// <summary>
        /// Backing fields start Visible and can only change to Hidden through the getters above.
        /// </summary>
        Visibility isWheelSpeedSensorVisible = Visibility.Visible;
        Visibility isPWMOffsetVisible = Visibility.Visible;

        /// <summary>
        /// Handles the Click event of the MenuItem_Open control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void MenuItem_Open(object sender, RoutedEventArgs e)
        {
            // Hands the new and old names to the base open handler.
            MenuItem_OpenClick(_newName, _oldName);
        }

        /// <summary>
        /// Handles the Click event of the MenuItem_Save control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void MenuItem_Save(object sender, RoutedEventArgs e)
        {
            // Saves under _newName.
            MenuItem_SaveClick(_newName);
        }

        /// <summary>
        /// Updates the local objects on offline import.
        /// Update is required for Files change event notifications
        /// </summary>
        /// <param name="paramObjects">The parameter objects.</param>
        public override void UpdateLocalObjectsOnOfflineImport(List<MemoryObj> paramObjects)
        {
            // Copies ValueStr only for names this page knows and ignores the rest. Controls are
            // not updated here.
            paramObjects.ForEach(p =>
            {
                if (_memObjDictionary.ContainsKey(p.ParameterName)) { _memObjDictionary[p.ParameterName].ValueStr = p.ValueStr; }
            });
        }

        /// <summary>
        /// Updates the offline updater.
        /// </summary>
        /// <param name="uplist">The uplist.</param>
        /// <returns>status</returns>
        public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
        {
            // The base overload runs first, and its result is the return value unless the loop
            // below throws.
            bool status = UpdateOfflineUpdater(_fileName, uplist);
            try
            {
                // Nothing more happens if the dictionary has no list for this file.
                if (uplist.ContainsKey(_fileName))
                {
                    foreach (MemoryObj memobj in uplist[_fileName])
                    {
                        // Same off-position-to-application mapping as in the write and read
                        // handlers.
                        if (memobj.ParameterName.Equals("OffPostion", StringComparison.OrdinalIgnoreCase) && _applicationDictionary.ContainsKey(memobj.ValueStr)) { _access.NotifyAbsOffPosition(_applicationDictionary[memobj.ValueStr]); }
                        if (memobj.ParameterName.Equals("DefaultPostion", StringComparison.OrdinalIgnoreCase)) {
                            Dispatcher.Invoke(() =>
                            {
                                // The default position is compared with the off control's current
                                // value; equal strings show the off warning.
                                if (_ControlDictionary.ContainsKey("OffPostion") && memobj.ValueStr.Equals(_ControlDictionary["OffPostion"].GetParameterValue)) { Error_Txt.Text = _absOffError; }
                                else { Error_Txt.Text = ""; }
                            });
                        }
                    }
                }
            }
            catch (Exception )
            {
                // Any exception in the loop makes the result false even if the base update
                // succeeded. The exception itself is not logged.
                mylog.Error("Error while setting Function switch props and statuses", "UpdateOfflineUpdater", 930);
                status = false;
            }
            return status;
        }


        /// <summary>
        /// Dump metatdata
        /// </summary>
        public void DumpMetatData()
        {
            mylog.Debug("Fetching meta data from" + GetNameSpace, "DumpMetatData", 938);
            // The base class collects the dump data; this method only adds a debug entry naming
            // the namespace.
            GetDumpData();
        }

        #region ".arxml File save and open operation"
        /// <summary>
        /// Handles the MenuItem_Click event for Save as .arxml File
        /// </summary>
        /// <param name="sender">Contains a reference to the control/object that raised the event.</param>
        /// <param name="e">The event data reports that an event has been raised.</param>
        private void MenuItem_Click_XML_Save(object sender, RoutedEventArgs e)
        {
            // GetNewName returns _newName, so this saves under the same name as MenuItem_Save.
            MenuItem_SaveClick(GetNewName);
        }
        #endregion ".arxml File save and open operation"

        #region ".dcm File save and open operation"
        /// <summary>
        /// Handles the MenuItem_Click event for Save as .dcm File
        /// </summary>
        /// <param name="sender">Contains a reference to the control/object that raised the event.</param>
        /// <param name="e">The event data reports that an event has been raised.</param>
        private void MenuItem_Click_DCM_Save(object sender, RoutedEventArgs e)
        {
            // The name and the "normal" argument are passed unchanged to the base DCM save.
            MenuItem_SaveClick_Dcm(GetNewName, "normal");
        }

        #endregion ".dcm File save and open operation"
    }
}
