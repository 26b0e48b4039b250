/*
 * Shows the vehicle data of one parameter file as grouped controls and keeps them in step with the
 * connected device. The constructor reads the parameter set and subscribes one read handler to
 * both parameter and sensor completions and one write handler to both write and import
 * completions. It then builds the controls in ConstructParameters and registers as an observer.
 * Read results update the controls and, for whole block reads, rebuild _wholeWriteMemObj. User
 * edits reach SubControl_WriteParameterFromUser, which writes the value together with that object.
 * UpdateObserverAsync orders a whole read before a sensor read through the reset event, and
 * DisposeSubControls undoes the subscriptions and registrations.
 */
namespace RaceAbsViewMvvm.Views
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using RaceAbsLogging;
    using RaceAbsLogic.AbsAccess;
    using RaceAbsLogic.Interfaces;
    using RaceAbsLogic.Response;
    using RaceAbsViewMvvm.Interface;
    using RaceAbsViewMvvm.UserControls;
    using System.Windows;

    public partial class VehicleDataAbsView : BaseUserControl, IObserver, IRebuildObserver
    {
        /// <summary>
        /// Rebuilt from each whole block read of this file and handed to every write. It stays null
        /// until the first such read, and TabGotFocusObserver tests this to decide whether all
        /// observers must update.
        /// </summary>
        MemoryObj _wholeWriteMemObj;
        /// <summary>
        /// Parameter objects read from the parameter xml.
        /// </summary>
        private ReadParametersObjs _readObj;

        private IFacade _facade;

        private AbsAccessManager _access;

        /// <summary>
        /// Keyed by ParameterName. It holds only visible parameters and shares its keys with
        /// _memObjDictionary.
        /// </summary>
        private Dictionary<string, ISubUserControl> _controlDictionary = new Dictionary<string, ISubUserControl>();

        /// <summary>
        /// Control Dictionary with memory paramteres sorted according to group.
        /// </summary>
        private Dictionary<string, MemoryObj> _memObjDictionary = new Dictionary<string, MemoryObj>();

        /// <summary>
        ///    Instance veriable of logger class
        /// </summary>
        private Logger mylog = Logger.GetLogger();

        /// <summary>
        /// Old name of the user Control
        /// </summary>
        private string _oldName = @"userControlVehicleDataABS";

        /// <summary>
        /// New name of the user Control
        /// </summary>
        private string _newName = @"VehicleData";

        /// <summary>
        /// Object for creatin AutoresetEvent class
        /// </summary>
        private AutoResetEvent reset = new AutoResetEvent(false);

        /// <summary>
        /// Object for creating lock
        /// </summary>
        private object lockObj = new object();

        /// <summary>
        /// Namespace of the user control
        /// </summary>
        string _nameSpace;

        /// <summary>
        /// File name of the parameter file
        /// </summary>
        private string _fileName;

        /// <summary>
        /// Initializes a new instance of the VehicleDataAbsView class
        /// </summary>
        public VehicleDataAbsView(string absFile)
        {
            // InitializeComponent has to come first so that Chassis_wrappanel, Brake_wrappanel and
            // System_wrappanel exist when ConstructParameters fills them.
            this.InitializeComponent();

            // _fileName keeps the extension and is compared with MemoryObj.FileName in the
            // handlers. The name without extension is what GetNameSpace returns.
            this._fileName = Path.GetFileName(absFile);
            this._fileNameWithoutExt = Path.GetFileNameWithoutExtension(absFile);

            // Creating an object accessing AbsAccessManager class
            this._access = AbsAccessManager.Instance();

            // Initialising instance variable of IFacade
            this._facade = this._access.GetConnectedProtocolFacade();

            // The device name is upper-cased and appended to the new name. For example, a device
            // named abc gives "VehicleDataABC".
            this._nameSpace = this._facade.DeviceName().ToUpper();
            this._newName += this._facade.DeviceName().ToUpper();

            // Intialising instance variables of XmlWriterReaderHandler class
            this._readObj = this._access.ReadParameterXmls(absFile, this._access.GetConnectedProtocol.ToString());

            // Subscribing events registered
            this._facade.ReadParameterCompleted -= this._facade_ReadParameterCompleted;

            this._facade.ReadParameterCompleted += this._facade_ReadParameterCompleted;

            // Sensor results go to the same handler as parameter results, and the handler tells
            // them apart by Type.
            this._facade.ReadSensorCompleted -= this._facade_ReadParameterCompleted;

            this._facade.ReadSensorCompleted += this._facade_ReadParameterCompleted;

            this._facade.WriteParameterCompleted -= this._facade_WriteParameterCompleted;

            this._facade.WriteParameterCompleted += this._facade_WriteParameterCompleted;

            // Import completions are handled like write completions, so an import for this file
            // also triggers the whole read and marks controls as written.
            this._facade.ImportCompleted -= this._facade_WriteParameterCompleted;

            this._facade.ImportCompleted += this._facade_WriteParameterCompleted;

            this._facade.GenericRequestCompleted -= this._facade_GenericRequestCompleted;

            this._facade.GenericRequestCompleted += this._facade_GenericRequestCompleted;

            this.ConstructParameters();

            // Registration follows ConstructParameters, so read results reach dictionaries that
            // are already filled. Both registrations are undone in DisposeSubControls.
            this._access.RegisterObserver(this);

            this._access.RegisterLayoutObserver(this);

            // Sets IsUserAllowed from the user level that is current at construction.
            this.UpdateUserLevel(this._access.GetUserLevel);

            // required for accessing ribbon buttons.
            this.DataContext = this;
        }

        private void _facade_GenericRequestCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            // Errors of generic requests are only logged.
            if (e.Error != null)
            {
                this.mylog.Error("generic request error : ", e.Error, "_facade_GenericRequestCompleted", 71);
            }
        }

        /// <summary>
        /// General method after write response. Needed if Whole data read is enabled.
        /// </summary>
        private void _facade_WriteParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (e.Error == null)
            {
                // A completion concerns this view only if a written object names this file. The
                // status line is logged once, for the first match.
                bool atleastOneTrue = false;

                foreach(MemoryObj MemObj in e.MemoryData)
                {
                    if (MemObj != null && this._fileName.Equals(MemObj.FileName))
                    {
                        this.mylog.Status(this._access.DeviceState.ToString() + " --> " + this._facade.DeviceName() + " parameter write successful", "_facade_WriteParameterCompleted", 84);
                        atleastOneTrue = true;
                        break;
                    }
                }

                // in 251 whole read update all paramters and not only written values
                if (atleastOneTrue)
                {
                    // The whole block is read again only for KWP or later with the device in Online
                    // state and a whole read entry in the set, so every control reflects the unit
                    // after the write.
                    if (this._access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.KWP && _access.DeviceState == CommunicationState.Online
                        && this._readObj.ReadParameters.ContainsKey("ReadParameter"))
                    {
                        this._access.ReadParameter(new MemoryObj[] { this._readObj.ReadParameters["ReadParameter"] }, TokenSrc(), _facade.ReadSessionType);
                    }

                    // After the whole read is requested, every non-null returned object whose
                    // ParameterName has a control marks that control as written.
                    foreach (MemoryObj memObj in e.MemoryData)
                    {
                        if (memObj == null)
                        {
                            continue;
                        }
                        if (this._controlDictionary.ContainsKey(memObj.ParameterName))
                        {
                            this._controlDictionary[memObj.ParameterName].WriteResult(true);
                        }
                    }
                }
            }
            else
            {
                // A failed write or import is only logged, and no control receives a WriteResult
                // call.
                this.mylog.Error("write vehicle parameter error : ", e.Error, "_facade_WriteParameterCompleted", 109);
            }
        }

        /// <summary>
        /// Returns the name of the User Control
        /// </summary>
        public string GetOldName
        {
            get
            {
                return this._oldName;
            }
        }

        /// <summary>
        /// The open and save menu handlers use this as the data name. It is _newName with the
        /// upper-cased device name appended.
        /// </summary>
        public override string GetNewName
        {
            get
            {
                return this._newName;
            }
        }

        /// <summary>
        /// Returns the namespace of the User Control
        /// </summary>
        public override string GetNameSpace
        {
            get
            {
                return this._fileNameWithoutExt;
            }
        }

        /// <summary>
        /// Returns the control dictionary.
        /// </summary>
        public override Dictionary<string, ISubUserControl> GetControlDictionary
        {
            get
            {
                return this._controlDictionary;
            }
        }


        /// <summary>
        /// Exposes _wholeWriteMemObj, which is null until a whole read of this file completes.
        /// </summary>
        public override MemoryObj GetWholeWriteObj
        {
            get
            {
                return _wholeWriteMemObj;
            }
        }
        /// <summary>
        /// Event registered to update the control value should be registered to device when the device is connected and also to be linked to file name.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">incoming read values</param>
        private void _facade_ReadParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            try
            {
                if (e.Error == null)
                {
                    // Successful results are accepted in Online state; in any other
                    // state they are dropped.
                    if (this._access == null || this._access.DeviceState != CommunicationState.Online)
                    {
                        return;
                    }

                    // Every non-null result of this file is processed. A completion that holds
                    // both a whole read and a sensor read therefore updates controls from both.
                    foreach (MemoryObj cMemoryObject in e.MemoryData)
                    {
                        if (cMemoryObject != null && cMemoryObject.FileName.Equals(this._fileName))
                        {
                            // no need for doing this for each entry for whole read.
                            if (cMemoryObject.Type.Equals("ReadParameter"))
                            {
                                // The length goes through Convert.ToByte, so data longer than 255
                                // bytes raises OverflowException. The catch below logs it, and no
                                // controls are updated from this completion's entries from that
                                // point on. The block ID is fixed at 100 here.
                                this._wholeWriteMemObj = new MemoryObj(0, Convert.ToByte(cMemoryObject.Data.Length), 100);
                                // The object is filled from the backing array of the first
                                // segment, starting at position 0. The segments added below record
                                // each parameter's offset and count in it.
                                this._wholeWriteMemObj.UpdateDataArray(cMemoryObject.DataSegments.Values.ToList()[0].Array, 0);
                            }

                            // for each data item update the corresponidng control data.
                            foreach (KeyValuePair<string, ArraySegment<byte>> memPair in cMemoryObject.DataSegments.ToList())
                            {
                                string paraName = memPair.Key;
                                ArraySegment<byte> paraValue = memPair.Value;

                                // This guard matches the one above, so AddDataSegment is called
                                // only when _wholeWriteMemObj was just rebuilt for this result.
                                if(cMemoryObject.Type.Equals("ReadParameter"))
                                this._wholeWriteMemObj.AddDataSegment(paraName, paraValue.Offset, paraValue.Count);

                                if (this._controlDictionary.ContainsKey(paraName))
                                {
                                    // The converter is set before the value, so the value is
                                    // handled with this result's converter.
                                    this._controlDictionary[paraName].UpdateConverter(cMemoryObject.SubLookup[paraName].AbsConverter);
                                    // The segment is a view over the result's array. For example,
                                    // Offset 10 and Count 4 give the control the four bytes
                                    // starting at index 10.
                                    this._controlDictionary[paraName].UpdateValue(ref paraValue);
                                }
                            }

                            // _reset is signalled and a successful completion is raised once for
                            // each matching result, even if no segment matched a control. The
                            // signal releases the worker that is waiting in UpdateObserverAsync.
                            this.reset.Set();
                            this.RaiseReadcomplete(true);
                        }
                    }
                }
                else
                {
                    this.mylog.Error("read ecu error : ", e.Error, "_facade_ReadParameterCompleted", 199);
                    // For each returned object of this file, the waiting worker is released and a
                    // failed completion is raised.
                    if (e.MemoryData != null)
                    {
                        foreach (MemoryObj memObj in e.MemoryData)
                        {
                            if (this._fileName.Equals(memObj.FileName))
                            {
                                this.reset.Set();
                                this.RaiseReadcomplete(false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown to the facade.
                this.mylog.Error(ex.Message, ex, "_facade_ReadParameterCompleted", 216);
            }
        }

        /// <summary>
        /// Function for constructing parameters like checkbox, etc..
        /// </summary>
        private void ConstructParameters()
        {
            // Every list in ReadSeperateParameters is visited. ToList builds a new list of the
            // values, and the lambdas run over that list.
            this._readObj.ReadSeperateParameters.Values.ToList().ForEach((parameterList) =>
            {
                parameterList.ForEach((parameter) =>
                {
                    // Invisible parameters get no control and no entry in either dictionary. Their
                    // read segments are therefore skipped, and they cannot be written from this
                    // view.
                    if (parameter.Visible)
                    {

                        // Temporary object for calling the UserControls.
                        ISubUserControl newControl;
                        // The display type name chooses the control. An unknown name gives a
                        // default UserControlParameter that carries none of the parameter's
                        // settings.
                        switch (parameter.Display_Type.DisplayTypeName)
                        {
                            case "Measurement_Value":
                                // MeasurementValueObj = { ... } is a nested initializer. It sets
                                // ValueFont and LabelFont on the existing object instead of
                                // assigning a new one.
                                newControl = new UserControlParameter()
                                {
                                    Name = parameter.ParameterName,
                                    Height = 50,
                                    Width = 400,
                                    Min = parameter.Min,
                                    Max = parameter.Max,
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                    VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                                    MinHeight = 30,
                                    MinWidth = 300,
                                    Unit = parameter.Unit,
                                    SetDisplayName = parameter.DisplayName,
                                    SetToolTip = parameter.ToolTip,
                                    DataType = parameter.DataType,
                                    AccessLevel = this._access.GetParameterUserLevel(parameter.FileName, parameter.Type, parameter.ParameterName),
                                    ShowWarning = parameter.Showwarning,
                                    WarningMessage = parameter.WarningMessage,
                                    Mantissa = parameter.Mantissa,
                                    MeasurementValueObj = { ValueFont = 20, LabelFont = 15 }
                                };
                                break;
                            case "Measurement_DropDown":
                                // ValueDropDown = { ... } likewise sets FontSize and Background on
                                // the control's existing dropdown. DisplayArgs must be an
                                // ObservableCollection<object> of the items, or the cast throws.
                                newControl = new UserControlMeasurementDropdown()
                                {
                                    Name = parameter.ParameterName,
                                    Height = 50,
                                    Width = 400,
                                    Min = parameter.Min,
                                    Max = parameter.Max,
                                    MeasurementName = parameter.DisplayName,
                                    SetComboBoxItems = (ObservableCollection<object>)parameter.Display_Type.DisplayArgs,
                                    ToolTipString = parameter.ToolTip,
                                    DataType = parameter.DataType,
                                    AccessLevel = this._access.GetParameterUserLevel(parameter.FileName, parameter.Type, parameter.ParameterName),
                                    ShowWarning = parameter.Showwarning,
                                    WarningMessage = parameter.WarningMessage,
                                    Mantissa = parameter.Mantissa,
                                    LabelFont = 15,
                                    ValueDropDown = { FontSize = 18, Background = Brushes.White }
                                };

                                break;
                            case "Measurement_Kennlinea":

                                // The width grows with the column count held in the first
                                // DisplayArgs item. It is 335 px for up to five columns and 60 px
                                // more for each extra column, capped at 1000 px.
                                int hpix, vcolcount;

                                hpix = 335;
                                vcolcount = Convert.ToInt32(((ObservableCollection<object>)parameter.Display_Type.DisplayArgs)[0]);
                                if (vcolcount > 5)
                                {
                                    // For example, 8 columns give (8 - 5) * 60 + 335 = 515. 16
                                    // columns give 995, and 17 columns would give 1055, so the cap
                                    // below applies from 17 columns on.
                                    hpix = (vcolcount - 5) * 60 + hpix;
                                }
                                if (hpix > 1000)
                                {
                                    hpix = 1000;
                                }
                                newControl = new UserControlKennlinea()
                                {
                                    Name = parameter.ParameterName,
                                    Height = 45,
                                    Width = hpix,
                                    Min = parameter.Min,
                                    Max = parameter.Max,
                                    Unit = parameter.Unit,
                                    MeasurementName = parameter.DisplayName,
                                    DataType = parameter.DataType,
                                    AccessLevel = this._access.GetParameterUserLevel(parameter.FileName, parameter.Type, parameter.ParameterName),
                                    ShowWarning = parameter.Showwarning,
                                    WarningMessage = parameter.WarningMessage,
                                    Mantissa = parameter.Mantissa,
                                    ToolTipString = parameter.ToolTip,
                                    ColumnCount = vcolcount,
                                };
                                break;
                            default:
                                newControl = new UserControlParameter();
                                break;
                        }

                        // Add throws ArgumentException for a ParameterName already seen among the
                        // visible parameters, which ends construction inside the constructor.
                        this._controlDictionary.Add(parameter.ParameterName, newControl);
                        this._memObjDictionary.Add(parameter.ParameterName, parameter);

                        if (newControl != null)
                        {
                            // Every control's write request goes to
                            // SubControl_WriteParameterFromUser, which looks up its MemoryObj by
                            // name.
                            newControl.WriteParameterFromUser += this.SubControl_WriteParameterFromUser;

                            FrameworkElement control = newControl as FrameworkElement;
                            // Left alignment overrides the Stretch set in the initializers.
                            control.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                            // Chassis, Brake and System each have a panel. Controls of any other
                            // group stay in the dictionaries but are not shown.
                            switch (parameter.Group)
                            {
                                case "Chassis":
                                    this.Chassis_wrappanel.Children.Add(control);
                                    break;
                                case "Brake":
                                    this.Brake_wrappanel.Children.Add(control);
                                    break;
                                case "System":
                                    this.System_wrappanel.Children.Add(control);
                                    break;
                            }
                        }
                    }
                });
            });
        }





        /// <summary>
        /// intercepting write event
        /// </summary>
        protected override void SubControl_WriteParameterFromUser(object sender, EventArgs e)
        {
            ISubUserControl uc = sender as ISubUserControl;
            if (uc != null)
            {
                // Both dictionaries were filled together with the same keys in
                // ConstructParameters, so every control built there finds its MemoryObj.
                MemoryObj mo = this._memObjDictionary[uc.GetParameterName];
                // Invariant culture fixes the decimal separator as a dot. For example, 2.75 is
                // stored as "2.75" whatever the user's locale.
                mo.ValueStr = uc.GetParameterValue.ToString(CultureInfo.InvariantCulture);
                mylog.Debug("writing value " + mo.ValueStr, "SubControl_WriteParameterFromUser", 318);
                // _wholeWriteMemObj is passed as it stands and is null before the first whole
                // read. The result arrives through _facade_WriteParameterCompleted.
                this._access.WriteParameter(new MemoryObj[] { mo }, this._wholeWriteMemObj, DateTime.UtcNow, DateTime.UtcNow, Environment.UserName, Environment.UserName, TokenSrc(), _facade.WriteSessionType, true);
            }
        }

        /// <summary>
        /// Dispose the object during the removal of the tab.
        /// </summary>
        public void DisposeSubControls()
        {
            if (this._facade != null)
            {
                // Each handler is removed from every event it was added to, including
                // ReadSensorCompleted and ImportCompleted. A handler left attached would keep
                // calling into this removed view.
                this._facade.ReadParameterCompleted -= this._facade_ReadParameterCompleted;

                this._facade.ReadSensorCompleted -= this._facade_ReadParameterCompleted;

                this._facade.WriteParameterCompleted -= this._facade_WriteParameterCompleted;
                
                this._facade.ImportCompleted -= this._facade_WriteParameterCompleted;

                this._facade.GenericRequestCompleted -= this._facade_GenericRequestCompleted;
                // Setting the fields to null makes a repeated call skip both blocks, and a late
                // read result returns at the _access null check.
                this._facade = null;
            }

            if (this._access != null)
            {
                this._access.UnregisterObserver(this);

                this._access.UnRegisterLayoutObserver(this);

                this._access = null;
            }

            // The base overload runs last, after the view has been detached.
            this.DisposeSubControls(this);
        }

        /// <summary>
        /// UpdateObserver for UPDATE COMMAND
        /// </summary>
        public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
        {
            // Online, a failed read complete is raised before the new read is requested.
            if (_access.DeviceState == CommunicationState.Online)
            {
                this.RaiseReadcomplete(false);
            }

            // The read requests below go out whatever the device state. Only the failed completion
            // above depends on Online.
            this.mylog.Debug("Read Request from vehicle data " + this._fileName, "UpdateObserver", 351);
            if (this._readObj.ReadParameters.ContainsKey("ReadParameter"))
            {
                // Both reads are requested back to back, without waiting. UpdateObserverAsync is
                // the variant that waits.
                this._access.ReadParameter(new MemoryObj[] { this._readObj.ReadParameters["ReadParameter"] }, src, this._facade.ReadSessionType);
            }

            if (this._readObj.ReadParameters.ContainsKey("ReadSensor"))
            {
                this._access.ReadSensor(new MemoryObj[] { this._readObj.ReadParameters["ReadSensor"] }, src, this._facade.ReadSessionType);
            }

            // ResetProperties runs right after the requests are issued, not after their results
            // arrive.
            if (resetColor)
            {
                this.ResetProperties();
            }

            this.mylog.Status("Vehicle read Data notified", "UpdateObserver", 363);
        }

        /// <summary>
        /// Reads the vehicle data on a worker thread.
        /// </summary>
        public void UpdateObserverAsync(CancellationTokenSource src, bool resetColor = true)
        {
            // The event is reset before the worker is queued, so a signal from an earlier read
            // cannot release the coming wait at once.
            this.reset.Reset();

            if (_access.DeviceState == CommunicationState.Online)
            {
                this.RaiseReadcomplete(false);
            }

            this.mylog.Debug("Read Request from vehicle data " + this._fileName, "UpdateObserverAsync", 375);

            // The reads run on a thread-pool thread so that the wait below does not block the
            // calling thread.
            ThreadPool.QueueUserWorkItem((a) =>
                {

                    if (this._readObj.ReadParameters.ContainsKey("ReadParameter"))
                    {
                        this._access.ReadParameter(new MemoryObj[] { this._readObj.ReadParameters["ReadParameter"] }, src, this._facade.ReadSessionType);
                        // Waits up to 5000 ms for _facade_ReadParameterCompleted to signal, so the
                        // sensor read follows the whole read. After a timeout the sensor read is
                        // requested anyway.
                        this.reset.WaitOne(5000);
                    }

                    if (this._readObj.ReadParameters.ContainsKey("ReadSensor"))
                    {
                        this._access.ReadSensor(new MemoryObj[] { this._readObj.ReadParameters["ReadSensor"] }, src, this._facade.ReadSessionType);
                    }
                });

            // ResetProperties runs on the calling thread at once, before the worker's reads have
            // finished.
            if (resetColor)
            {
                this.ResetProperties();
            }
            this.mylog.Status("Vehicle Data updated", "UpdateObserverAsync", 393);
        }

        /// <summary>
        /// Observer method. identifying TabGotFocus Event
        /// </summary>
        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
            // The ribbon and the terminal are enabled whenever the tab gets focus, whatever the
            // device state.
            this._access.SetRibbonStatus(true);
            this._access.SetTerminalStatus(true);

            // Outside Online state nothing is read when the tab gets focus.
            if (this._access.DeviceState == CommunicationState.Online)
            {
                // For KWP or later, when no whole write object exists yet, all observers are asked
                // to update. Otherwise only this view reads again, without resetting colours.
                if (this._access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.KWP)
                {
                    if (this._wholeWriteMemObj == null)
                    {
                        this._access.NotifyUpdateObservers();
                    }
                    else
                    {
                        this.UpdateObserverAsync(TokenSrc(), false);
                    }
                }
                else
                {
                    this.UpdateObserverAsync(TokenSrc(), false);
                }
            }
            this.mylog.Status("Vehicle Data Loaded", "TabGotFocusObserver", 424);
        }

        /// <summary>
        /// Event Handler for Open Button Click
        /// </summary>
        private void MenuItem_OpenClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Passes the device-specific new name and the fixed old name to the base open handler.
            base.MenuItem_OpenClick(GetNewName, this._oldName);
        }

        /// <summary>
        /// Returns the sorted memory paramteres group wise.
        /// </summary>        
        public override Dictionary<string, MemoryObj> GetMemoryObjDictionary
        {
            get
            {
                return this._memObjDictionary;
            }
        }

        /// <summary>
        /// Event handler for Save Button Click
        /// </summary>
        private void MenuItem_SaveClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // The save item uses the device-specific new name.
            base.MenuItem_SaveClick(GetNewName);
        }

        /// <summary>
        /// Update user level.
        /// </summary>
        public void UpdateUserLevel(UserLevel level)
        {
            // Editing is allowed for every licensed level (above None).
            this.IsUserAllowed = level > UserLevel.None;
        }

        /// <summary>
        /// Offline updater parameters status update
        /// </summary>        
        public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
        {
            // The base overload does the work, given this view's file name with its extension.
            return this.UpdateOfflineUpdater(this._fileName, uplist);
        }

        public void DumpMetatData()
        {
            this.mylog.Debug("Fetching meta data from" + this.GetNameSpace, "DumpMetatData", 457);
            // The dump itself is done by the base GetDumpData, after the namespace is logged.
            this.GetDumpData();

        }


        private void MenuItem_Click_XML_Save(object sender, System.Windows.RoutedEventArgs e)
        {
            // Makes the same base call as MenuItem_SaveClick.
            base.MenuItem_SaveClick(GetNewName);
        }

        private void MenuItem_Click_DCM_Save(object sender, System.Windows.RoutedEventArgs e)
        {
            // The DCM save passes the mode string "normal" together with the new name.
            base.MenuItem_SaveClick_Dcm(GetNewName, "normal");
        }


    }
}
