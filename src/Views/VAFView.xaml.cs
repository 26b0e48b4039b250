/*
 * Builds a tab of parameter controls from one parameter file and keeps them in step with the
 * connected device. The constructor loads the file's parameter set through AbsAccessManager,
 * subscribes to the facade's completion events, builds one sub control per parameter in
 * ConstructParameters and then registers as an observer. UpdateObserver, UpdateObserverAsync and
 * TabGotFocusObserver request reads. _facade_ReadParameterCompleted pushes the returned segments
 * into the controls held in _controlDictionary and rebuilds _wholeWriteMemObj, which writes later
 * pass along. The AutoResetEvent _reset ties a read completion to the worker thread in
 * UpdateObserverAsync, and DisposeSubControls undoes the subscriptions and registrations.
 */
namespace RaceAbsViewMvvm.Views
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using RaceAbsLogging;
    using RaceAbsLogic.AbsAccess;
    using RaceAbsLogic.Interfaces;
    using RaceAbsLogic.Response;
    using RaceAbsViewMvvm.Interface;
    using RaceAbsViewMvvm.UserControls;

    /// <summary>
    /// Interaction logic for VAFView.xaml
    /// </summary>
    public partial class VAFView : BaseUserControl, IObserver, IDisposable, IRebuildObserver
    {
        // Instance variable of IFacade
        private IFacade _facade;

        // Instance variable of AbsAccessManager
        private AbsAccessManager _access;

        /// <summary>
        /// xmlReader instance variable
        /// </summary>
        private ReadParametersObjs _readObj;

        /// <summary>
        ///    Instance veriable of logger class
        /// </summary>
        private Logger mylog = Logger.GetLogger();

        /// <summary>
        /// Control Dictionary with sub controls sorted according to parameter name.
        /// </summary>
        private Dictionary<string, ISubUserControl> _controlDictionary = new Dictionary<string, ISubUserControl>();

        /// <summary>
        /// Control Dictionary with memory paramteres sorted according to group.
        /// </summary>
        private Dictionary<string, MemoryObj> _memObjDictionary = new Dictionary<string, MemoryObj>();

        /// <summary>
        /// Object for creatin AutoresetEvent class
        /// </summary>
        private AutoResetEvent _reset = new AutoResetEvent(false);

        /// <summary>
        /// VAF view instance
        /// </summary>
        private static VAFView _vaf;

        /// <summary>
        /// Offline File name.
        /// </summary>
        private string _filePath;

        /// <summary>
        /// Filename
        /// </summary>
        string _fileName;

        /// <summary>
        /// Newname 
        /// </summary>
        string _newName;

        /// <summary>
        /// Whole dataset memory object.
        /// </summary>
        MemoryObj _wholeWriteMemObj;

        /// <summary>
        /// whether device is offline or not
        /// </summary>
        bool isDeviceOffline;

        /// <summary>
        /// oem dropdown datasource.
        /// </summary>
        ObservableCollection<Object> _oem_DataSource;
        /// <summary>
        /// Initializes a new instance of the VAFView class.
        /// </summary>
        public VAFView(string file)
        {
            // InitializeComponent has to run first so that named XAML elements such as
            // VAF_wrappanel exist before ConstructParameters adds controls to them.
            InitializeComponent();

            // The full path is kept for ReadParameterXmls below. The comparisons in the handlers
            // use only the bare file name.
            this._filePath = file;

            // The file name with extension is what MemoryObj.FileName and the offline updater's
            // keys hold.
            this._fileName = System.IO.Path.GetFileName(file);

            // The facade and the parameter set both come from this access manager, so the view is
            // bound to the protocol that is connected when it is built.
            this._access = AbsAccessManager.Instance();

            this._facade = this._access.GetConnectedProtocolFacade();

            // The parameter set is read for the file path and the connected protocol's name. Its
            // ReadSeperateParameters feed ConstructParameters, and its ReadParameters supply the
            // "ReadParameter" and "ReadSensor" requests.
            this._readObj = this._access.ReadParameterXmls(this._filePath, _access.GetConnectedProtocol.ToString());

            this._facade.ReadParameterCompleted -= this._facade_ReadParameterCompleted;

            this._facade.ReadParameterCompleted += this._facade_ReadParameterCompleted;

            this._facade.WriteParameterCompleted -= this._facade_WriteParameterCompleted;

            this._facade.WriteParameterCompleted += this._facade_WriteParameterCompleted;

            this._facade.DeviceNotAckowledging -= this._facade_DeviceNotAckowledging;

            this._facade.DeviceNotAckowledging += this._facade_DeviceNotAckowledging;

            this._facade.GenericRequestCompleted -= this._facade_GenericRequestCompleted;

            this._facade.GenericRequestCompleted += this._facade_GenericRequestCompleted;

            // Controls are built before registration, so read results that reach this view find
            // _controlDictionary and _memObjDictionary already filled.
            this.ConstructParameters();

            // Both registrations, like the four event subscriptions above, are undone in
            // DisposeSubControls.
            this._access.RegisterObserver(this);

            this._access.RegisterLayoutObserver(this);
        }

        /// <summary>
        /// Gets the namespace of the view.
        /// </summary>
        public override string GetNameSpace
        {
            get
            {
                return this._fileNameWithoutExt;
            }
        }


        /// <summary>
        /// Kept to avoid creation of more than one VAF Tabs
        /// </summary>
        public static bool AllowVAFViewCreation
        {
            get
            {
                return false;
            }
        }


        /// <summary>
        /// Creates one sub control for each parameter object in every list of
        /// ReadSeperateParameters. Each control and its MemoryObj are filed under the parameter
        /// name in the two dictionaries.
        /// </summary>
        private void ConstructParameters()
        {
            // Any is used here as a loop. Both lambdas return false, so Any never finds a match
            // and visits every entry and every parameter in it.
            this._readObj.ReadSeperateParameters.Any((paraEntry) =>
            {
                paraEntry.Value.Any((memoryParameters) =>
                {
                        ISubUserControl newControl;
                        // The display type name picks the control. Measurement_Value gives a
                        // numeric parameter control and Measurement_DropDown a dropdown whose
                        // items are the DisplayArgs. Any other name gives a default
                        // UserControlParameter that carries none of the parameter's settings.
                        switch (memoryParameters.Display_Type.DisplayTypeName)
                        {
                            case "Measurement_Value":
                                // Each control takes its limits, unit, data type, mantissa and
                                // warning settings from the parameter. Its access level comes from
                                // the access manager, looked up by file name, parameter type and
                                // parameter name.
                                newControl = new UserControlParameter()
                                {
                                    Name = memoryParameters.ParameterName,
                                    Height = 50,
                                    Width = 250,
                                    Min = memoryParameters.Min,
                                    Max = memoryParameters.Max,
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    VerticalContentAlignment = VerticalAlignment.Stretch,
                                    MinHeight = 30,
                                    MinWidth = 250,
                                    Unit = memoryParameters.Unit,
                                    SetDisplayName = memoryParameters.DisplayName,
                                    SetToolTip = memoryParameters.ToolTip,
                                    DataType = memoryParameters.DataType,
                                    AccessLevel = this._access.GetParameterUserLevel(memoryParameters.FileName, memoryParameters.Type, memoryParameters.ParameterName),
                                    ShowWarning = memoryParameters.Showwarning,
                                    WarningMessage = memoryParameters.WarningMessage,
                                    Mantissa = memoryParameters.Mantissa
                                };
                                break;
                            case "Measurement_DropDown":
                                // DisplayArgs is cast to ObservableCollection<object>. A
                                // DisplayArgs of any other type makes the cast throw, which stops
                                // construction.
                                newControl = new UserControlMeasurementDropdown()
                                {
                                    Name = memoryParameters.ParameterName,
                                    Height = 50,
                                    Width = 250,
                                    Min = memoryParameters.Min,
                                    Max = memoryParameters.Max,
                                    MeasurementName = memoryParameters.DisplayName,
                                    SetComboBoxItems = (ObservableCollection<object>)memoryParameters.Display_Type.DisplayArgs,
                                    ToolTipString = memoryParameters.ToolTip,
                                    DataType = memoryParameters.DataType,
                                    AccessLevel = this._access.GetParameterUserLevel(memoryParameters.FileName, memoryParameters.Type, memoryParameters.ParameterName),
                                    ShowWarning = memoryParameters.Showwarning,
                                    WarningMessage = memoryParameters.WarningMessage,
                                    Mantissa = memoryParameters.Mantissa
                                };
                                break;
                            default:
                                newControl = new UserControlParameter();
                                break;
                        }
                        // Add throws ArgumentException when a ParameterName is already present, so
                        // names must be unique across all lists of the file. The exception leaves
                        // the constructor.
                        this._controlDictionary.Add(memoryParameters.ParameterName, newControl);
                        // The MemoryObj kept here is the object that later gets a ValueStr and is
                        // passed to WriteParameter.
                        this._memObjDictionary.Add(memoryParameters.ParameterName, memoryParameters);


                        if (newControl != null)
                        {
                            FrameworkElement control = newControl as FrameworkElement;
                            // Left alignment overrides the Stretch set in the initializers, so the
                            // controls pack from the left of the wrap panel.
                            control.HorizontalAlignment = HorizontalAlignment.Left;
                            // Only the VAF group is placed on screen. Controls of other groups
                            // stay in the dictionaries and still receive values, but they are not
                            // shown.
                            switch (memoryParameters.Group)
                            {
                                case "VAF":
                                    VAF_wrappanel.Children.Add(control);
                                    break;
                            }
                        }

                    
                    return false;
                });
                return false;
            });


        }


        /// <summary>
        /// is device offline
        /// </summary>
        public bool IsDeviceOffline { get => isDeviceOffline; set => isDeviceOffline = value; }

        /// <summary>
        /// General method after write response. Needed if Whole data read is enabled.
        /// </summary>
        private void _facade_WriteParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            try
            {
                if (e.Error == null)
                {
                    // The completion concerns this view only if at least one written object names
                    // this view's file. The status line is logged once, for the first match.
                    bool atleastOneTrue = false;

                    foreach (MemoryObj MemObj in e.MemoryData)
                    {
                        if (MemObj != null && this._fileName.Equals(MemObj.FileName))
                        {
                            this.mylog.Status(this._access.DeviceState.ToString() + " --> " + this._facade.DeviceName() + " WriteParameterCompleted...", "_facade_WriteParameterCompleted", 223);
                            atleastOneTrue = true;
                            break;
                        }
                    }

                    // in 251 whole read update all paramters and not only written values
                    if (atleastOneTrue)
                    {
                        // Because && binds tighter than ||, a protocol of KWP or later triggers
                        // the whole read whatever the device state. The Online check applies only
                        // to the KWP1281 comparison.
                        if ((this._access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.KWP || this._access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.KWP1281 && _access.DeviceState == CommunicationState.Online)
                            && this._readObj.ReadParameters.ContainsKey("ReadParameter"))
                        {
                            // The whole parameter block is read again, so every control shows what
                            // the unit now holds, not only the written values.
                            MemoryObj[] wholeread = new MemoryObj[] { this._readObj.ReadParameters["ReadParameter"] };
                            // The result of this read arrives through
                            // _facade_ReadParameterCompleted, which refreshes every control and
                            // rebuilds _wholeWriteMemObj.
                            this._access.ReadParameter(wholeread, TokenSrc(), _facade.ReadSessionType);
                        }

                        // WriteResult(true) is called on the control of each non-null written
                        // object whose ParameterName is a key of _controlDictionary. Names without
                        // a control are skipped.
                        foreach (MemoryObj writtenObj in e.MemoryData)
                        {
                            if (writtenObj == null)
                            {
                                continue;
                            }

                            if (_controlDictionary.ContainsKey(writtenObj.ParameterName))
                            {
                                this._controlDictionary[writtenObj.ParameterName].WriteResult(true);
                            }
                        }
                    }
                }
                else
                {
                    // A failed write is only logged, and no control gets a WriteResult call.
                    this.mylog.Error("WriteParameterCompleted Error : ", e.Error, "_facade_WriteParameterCompleted", 275);
                }
            }
            catch (Exception ex)
            {
                // Any exception raised inside the handler is logged and not rethrown, so it does
                // not propagate back into the facade's event raising.
                this.mylog.Error(ex.Message, ex, "_facade_WriteParameterCompleted", 280);
            }
        }

        /// <summary>
        /// to indicate CAN2 comm is changed.
        /// </summary>
        private void _access_CommunicationStateChanged(object sender, DeviceStateArgs e)
        {
            // The device counts as online only in Online state; every other state marks it offline.
            if (_access.DeviceState == CommunicationState.Online && this.FindName("uc_vaf_id") != null)
            {
                this.IsDeviceOffline = false;
            }
            else
            {
                this.IsDeviceOffline = true;
            }
        }

        /// <summary>
        /// Handler for Read Parameter.
        /// </summary>
        private void _facade_ReadParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            try
            {
                // sometimes an exception might be occurred during an ongoing read event.
                if (e.Error == null)
                {
                    // A successful result is dropped unless the device is in Online state, which
                    // also leaves the offline flag unchanged.
                    if (_access == null || this._access.DeviceState != CommunicationState.Online)
                    {
                        return;
                    }

                    // Counts the segments that matched a control. Zero means the read produced
                    // nothing this view can show.
                    int downloadCount = 0;

                    foreach (MemoryObj memObj in e.MemoryData)
                    {
                        // Only results of the whole block read are taken here. Sensor and other
                        // typed results are skipped, and the break at the end of the loop stops
                        // processing after the first whole read.
                        if (memObj == null || !memObj.Type.Equals("ReadParameter"))
                        {
                            continue;
                        }

                            // The whole write object is rebuilt from each whole read with 0, the
                            // returned data length and the result's BlockID. It is then filled
                            // from the backing array of the first data segment, starting at
                            // position 0.
                            this._wholeWriteMemObj = new MemoryObj(0, Convert.ToUInt32(memObj.Data.Length), memObj.BlockID);
                            this._wholeWriteMemObj.UpdateDataArray(memObj.DataSegments.Values.ToList()[0].Array, 0);

                            // Every segment's name, offset and count go into the whole write
                            // object, whether or not a control shows that segment. Only segments
                            // whose name is a control key update a control.
                            foreach (KeyValuePair<string, ArraySegment<byte>> segment in memObj.DataSegments.ToList())
                            {
                                string key = segment.Key;
                                ArraySegment<byte> val = segment.Value;

                                this._wholeWriteMemObj.AddDataSegment(key, val.Offset, val.Count);
                                if (this._controlDictionary.ContainsKey(key))
                                {
                                    // The converter is set before the value, so the value is
                                    // handled with the converter from this result's SubLookup
                                    // entry.
                                    this._controlDictionary[key].UpdateConverter(memObj.SubLookup[key].AbsConverter);
                                    // An ArraySegment is a view over the result's array. For
                                    // example, Offset 4 and Count 2 give the control bytes 4 and 5
                                    // of that array.
                                    this._controlDictionary[key].UpdateValue(ref val);
                                    ++downloadCount;
                                }
                            }

                            // Only a read that updated at least one control releases the worker in
                            // UpdateObserverAsync and raises a successful read completion. With no
                            // match the view is marked offline, this result does not release the
                            // worker, and the worker may wait out its 3000 ms timeout.
                            if (downloadCount > 0)
                            {
                                this._reset.Set();
                                RaiseReadcomplete(true);
                                IsDeviceOffline = false;
                            }
                            else
                            {
                                IsDeviceOffline = true;
                            }
                            break;
                    }
                }
                else
                {
                    IsDeviceOffline = true;
                    this.mylog.Error("ReadParameterCompleted error : ", e.Error, "_facade_ReadParameterCompleted", 374);

                    // For each returned object of this file, a failed completion is raised and
                    // _reset is signalled. This frees the waiting worker without its 3000 ms
                    // timeout.
                    if (e.MemoryData != null)
                    {
                        foreach (MemoryObj memObj in e.MemoryData)
                        {
                            if (this._fileName.Equals(memObj.FileName))
                            {
                                this._reset.Set();
                                RaiseReadcomplete(false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown to the facade.
                this.mylog.Error(ex.Message, ex, "_facade_ReadParameterCompleted", 389);
            }
        }

        /// <summary>
        /// Handler for Device not acknowdleg.
        /// </summary>
        private void _facade_DeviceNotAckowledging(object sender, string e)
        {
            this.mylog.Debug(e + " Not Acknowledging", "_facade_DeviceNotAckowledging", 398);
        }

        /// <summary>
        /// general event indication response.
        /// </summary>
        private void _facade_GenericRequestCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (e.Error != null)
            {
                this.mylog.Error("generic request error : ", e.Error, "_facade_GenericRequestCompleted", 412);
            }
        }

        /// <summary>
        /// OEM file load button clicked.
        /// </summary>
        private void LoadOEMButton_Click(object sender, RoutedEventArgs e)
        {
            this.OEM_GroupBox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// OEM file open list button clicked.
        /// </summary>        
        private void OpenOEMListButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog comes from the access manager's DialogService. A file that is already
            // loaded is refused with a message, and the method returns without refreshing the
            // list.
            System.Windows.Forms.OpenFileDialog ofd = this._access.DialogService.OEM_FileDialog;

            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (AbsAccessManager.IsOEMLoaded(ofd.FileName))
                {
                    MessageBox.Show(string.Format("{0} File already loaded. cannot open again.", ofd.FileName));
                    return;
                }
                // CreateVAF receives the chosen path.
                this._access.CreateVAF(ofd.FileName);
            }

            // This is reached after CreateVAF and also after a cancelled dialog, so the group box
            // and its rows match the OEM names loaded at this moment.
            this.InitializeOEMList();
        }

        /// <summary>
        /// OEM VALUE WRITE.
        /// </summary>        
        private void SubControl_WriteParameterFromUser(object sender, EventArgs e)
        {
            // Only senders that implement ISubUserControl are handled. Any other sender is
            // ignored.
            ISubUserControl uc = sender as ISubUserControl;
            if (uc != null)
            {
                // Both dictionaries were filled with the same keys in ConstructParameters, so a
                // control built there finds its MemoryObj here.
                MemoryObj mo = this._memObjDictionary[uc.GetParameterName];
                // Invariant culture keeps the decimal separator a dot whatever the user's locale.
                // For example, 1.5 becomes "1.5" and not "1,5".
                mo.ValueStr = uc.GetParameterValue.ToString(CultureInfo.InvariantCulture);
                this.mylog.Debug("writing value " + mo.ValueStr, "SubControl_WriteParameterFromUser", 458);
                // _wholeWriteMemObj is passed as it stands and is null before the first whole read
                // completes. The time stamps and user name are each taken at the moment of writing
                // and passed twice. The result comes back through _facade_WriteParameterCompleted.
                this._access.WriteParameter(new MemoryObj[] { mo }, this._wholeWriteMemObj, DateTime.UtcNow, DateTime.UtcNow, Environment.UserName, Environment.UserName, TokenSrc(), _facade.WriteSessionType, true);
            }
        }

        /// <summary>
        /// Load itself 
        /// </summary>        
        public static VAFView GetVAF(string file)
        {
                // Every call builds a new view and replaces the static reference, so _vaf holds
                // only the most recently created view until Dispose clears it.
                _vaf = new VAFView(file);
            return _vaf;
        }

        /// <summary>
        /// OEM initialize.
        /// </summary>        
        private void InitializeOEMList()
        {
            // The group box is shown first and collapsed again when no OEM file names exist.
            this.OEM_GroupBox.Visibility = Visibility.Visible;

            if (this._access.GetOEMFileNames != null && this._access.GetOEMFileNames.Count != 0)
            {
                // The rows are built anew from all loaded OEM files each time.
                this.OEM_DataSource = new ObservableCollection<object>();
                this._access.GetOEMFileNames.ForEach((entry) =>
                {
                    // Each row has four cells that start as "~". The first three are filled from
                    // the name, and the fourth keeps "~".
                    ObservableCollection<object> objCollection = new ObservableCollection<object>() {"~", "~", "~", "~" };

                    // Entries are split on '#', and the first three parts fill the row. For
                    // example, "A#B#C#D" gives A, B, C and "~". An entry with fewer than three
                    // parts throws IndexOutOfRangeException.
                    string[] strNameSplit = entry.Split(new char[] { '#' });

                    objCollection[0] = strNameSplit[0];
                    objCollection[1] = strNameSplit[1];
                    objCollection[2] = strNameSplit[2];

                    this._oem_DataSource.Add(objCollection);
                });
            }
            else
            {
                this.OEM_GroupBox.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// OEM datasource.
        /// </summary>
        public ObservableCollection<object> OEM_DataSource 

        {
            get
            {
                return this._oem_DataSource;
            }

            set
            {
                // The setter stores the new collection only when it is a different reference. It
                // raises no change notification itself.
                if (value != this._oem_DataSource)
                {
                    this._oem_DataSource = value;
                }
            }
        }
        public ObservableCollection<object> VAF_Version_DataSource {

            get
            {
                return null;
            }

        }
        /// <summary>
        /// Dump metadata
        /// </summary>
        public void DumpMetatData()
        {
            // Only the namespace is logged here; nothing else is gathered.
            this.mylog.Debug("Fetching meta data from" + this.GetNameSpace, "DumpMetatData", 574);
        }

        #region Observer and Notifier Handling

        /// <summary>
        /// updating the values in sub user controls.
        /// </summary>
        public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
        {
            // Only Online counts as connected. In any other state the view is
            // marked offline, but the reads below are still requested.
            if (_access.DeviceState != CommunicationState.Online)
            {
                IsDeviceOffline = true;
            }
            // Each read is requested only when the parameter set has that entry. The results come
            // back through the facade's completion events.
            if (this._readObj.ReadParameters.ContainsKey("ReadParameter"))
            {
                // The whole read and the sensor read are requested back to back here, without
                // waiting for the first to finish. UpdateObserverAsync is the variant that waits.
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
                ResetProperties();
            }

            this.mylog.Status("Notification Sent", "UpdateObserver", 612);
        }

        /// <summary>
        /// This is updated when last time device disconnection has been happened.
        /// Since it will be synchronized at that time
        /// </summary>        
        public void UpdateObserverAsync(CancellationTokenSource src, bool resetColor = true)
        {
            // The event is reset before the worker is queued, so a signal left over from an
            // earlier read cannot release the coming wait at once.
            this._reset.Reset();

            if (_access.DeviceState != CommunicationState.Online)
            {
                IsDeviceOffline = true;
            }

            // The reads run on a thread-pool thread so that the wait below does not block the
            // calling thread.
            ThreadPool.QueueUserWorkItem((a) =>
            {
                if (this._readObj.ReadParameters.ContainsKey("ReadParameter"))
                {
                    this._access.ReadParameter(new MemoryObj[] { this._readObj.ReadParameters["ReadParameter"] }, src, this._facade.ReadSessionType);
                    this.mylog.Status("Reset activated", "UpdateObserverAsync", 633);
                    // Blocks for up to 3000 ms until _facade_ReadParameterCompleted signals
                    // _reset, so the sensor read is requested after the whole read answers. On a
                    // timeout the worker carries on anyway, and the bool that WaitOne returns is
                    // not checked.
                    this._reset.WaitOne(3000);
                    this.mylog.Status("Wait released", "UpdateObserverAsync", 635);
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
                ResetProperties();
            }
            this.mylog.Status("Notification Sent", "UpdateObserverAsync", 649);
        }

        /// <summary>
        /// Load Memory parameters when loaded
        /// </summary>
        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
            // The ribbon and the terminal are enabled whenever the tab gets focus, whatever the
            // device state.
            this._access.SetRibbonStatus(true);

            this._access.SetTerminalStatus(true);

            // The view counts as connected only in Online state and when the XAML element named
            // uc_vaf_id is found.
            if (this._access.DeviceState == CommunicationState.Online && this.FindName("uc_vaf_id") != null)
            {
                this.IsDeviceOffline = false;

                // For KWP or later, when no whole write object exists yet, all registered
                // observers are asked to update. Otherwise only this view reads again, without
                // resetting colours.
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
            else
            {
                this.IsDeviceOffline = true;
            }

            this.mylog.Status("Vehicle Data TabGotFocusObserver", "TabGotFocusObserver", 675);


        }


        /// <summary>
        /// Dictionary of memory parameters and controls.
        /// </summary>
        public override Dictionary<string, ISubUserControl> GetControlDictionary
        {
            get
            {
                return this._controlDictionary;
            }
        }
        #endregion


        /// <summary>
        /// Update user level.
        /// </summary>
        public void UpdateUserLevel(UserLevel level)
        {
        }

        /// <summary>
        /// Update Offline Updater for project creation.
        /// </summary>        
        public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
        {
            // The base overload does the work, given this view's file name with its extension.
            return this.UpdateOfflineUpdater(this._fileName, uplist);
        }

        /// <summary>
        /// Disposing sub controls updater and self object.
        /// </summary>
        public void DisposeSubControls()
        {
            // Handlers are removed before the fields are set to null. Once _access is null, a read
            // result still in flight returns at the null check in _facade_ReadParameterCompleted.
            if (this._facade != null)
            {
                this._facade.ReadParameterCompleted -= this._facade_ReadParameterCompleted;

                this._facade.WriteParameterCompleted -= this._facade_WriteParameterCompleted;

                this._facade.DeviceNotAckowledging -= this._facade_DeviceNotAckowledging;

                this._facade.GenericRequestCompleted -= this._facade_GenericRequestCompleted;

                // Setting the fields to null makes a second call skip both blocks.
                this._facade = null;
            }

            if (this._access != null)
            {
                this._access.UnregisterObserver(this);

                this._access.UnRegisterLayoutObserver(this);

                this._access = null;
            }

            // The base overload runs last, after this view has been detached from the facade and
            // the access manager.
            this.DisposeSubControls(this);
        }

        /// <summary>
        /// Dispose self object and references.
        /// </summary>
        public void Dispose()
        {
            // Only the static reference is cleared. Event handlers and observer registrations are
            // removed by DisposeSubControls, not here.
            _vaf = null;
        }
    }
}
