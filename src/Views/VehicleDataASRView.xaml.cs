/*
 * Shows and edits the ASR parameters of one parameter file as a panel of controls, driven by
 * asynchronous reads and writes through the connected protocol's facade. Each observer update
 * requests the feature flags. The feature reply decides whether the Chassis panel is enabled and,
 * if so, starts the parameter read, whose reply fills the controls and rebuilds a whole-block
 * write object. A user edit writes that one parameter together with the whole-block object, and
 * the write reply marks the controls as written; for KWP or later protocols online, it also reads
 * the block back. Controls and their parameter definitions share the parameter name as key in two
 * dictionaries built once in the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Threading;
using System.ComponentModel;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Response;
using System.Collections.Concurrent;
using RaceAbsViewMvvm.Interface;
using RaceAbsLogging;
using RaceAbsLogic.Interfaces;
using RaceAbsViewMvvm.UserControls;
using System.IO;
using RaceAbsLogic.AbsAccess.DataProcess;
using System.Collections.ObjectModel;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    /// Interaction logic for VehicleDataASRView.xaml
    /// </summary>
    public partial class VehicleDataAsrView : BaseUserControl, IObserver
    {
        /// <summary>
        /// Parameter definitions parsed for this file and protocol; ReadParameters is looked up by
        /// the names of the ReadParameter and ReadFeature keys, and ReadSeperateParameters supplies
        /// the per-parameter definitions.
        /// </summary>
        private ReadParametersObjs _readObj;
        private IFacade _facade;
        private AbsAccessManager _access;
        /// <summary>
        /// Both dictionaries are keyed by parameter name and filled together in
        /// ConstructParameters, so a name registered in one is registered in the other.
        /// </summary>
        private Dictionary<string, ISubUserControl> _controlDictionary = new Dictionary<string, ISubUserControl>();
        private Dictionary<String, MemoryObj> _memObjDictionary = new Dictionary<String, MemoryObj>();
        private Logger mylog = Logger.GetLogger();
        private string _fileName;
        /// <summary>
        /// These names are passed to the base class menu helpers for open and save.
        /// </summary>
        private String _oldName = "userControlVehicleDataASR";
        private String _newName = "VehicleDataASR";
        /// <summary>
        /// Holds the last decoded feature flags and keeps them between replies, so a reply without
        /// a Features segment, or with an error, is judged with the previous flags.
        /// </summary>
        Features features;
        /// <summary>
        /// Holds the result of the last feature check, which is passed to RaiseReadcomplete once
        /// the parameter read replies.
        /// </summary>
        private Boolean enabled;
        /// <summary>
        /// Copy of the whole parameter block from the last successful read, with one segment per
        /// parameter; it stays null until such a read arrives and is sent with every
        /// single-parameter write.
        /// </summary>
        private MemoryObj _wholeWriteMemObj;

        public VehicleDataAsrView(String asrFile)
        {
            InitializeComponent();
            // The name without extension serves as the namespace, while the full file name is
            // matched against the FileName of replies so that only this file's data is taken.
            _fileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(asrFile);
            _fileName = System.IO.Path.GetFileName(asrFile);

            _access = AbsAccessManager.Instance();
            _facade =  _access.GetConnectedProtocolFacade();
            // Definitions are chosen by the file and the connected protocol's name, and they must
            // be loaded before ConstructParameters runs below.
            _readObj = _access.ReadParameterXmls(asrFile, _access.GetConnectedProtocol.ToString());
            _facade.ReadParameterCompleted += new ReadParameterCompletedEventHandler(_facade_ReadParameterCompleted);
            _facade.WriteParameterCompleted += new WriteParameterCompletedEventHandler(_facade_WriteParameterCompleted);
            // Import completion goes to the write handler, so an import that carries this file
            // updates the controls the same way a user write does.
            _facade.ImportCompleted += new ImportCompletedEventHandler(_facade_WriteParameterCompleted);
            _facade.ReadFeaturesCompleted += new ReadFeaturesCompletedEventHandler(_facade_ReadFeaturesCompleted);

            // Controls are built before the observer is registered, so both dictionaries are
            // filled before any update starts a read.
            ConstructParameters();
            _access.RegisterObserver(this);
            UpdateUserLevel(_access.GetUserLevel);
            // Unloaded unregisters the observer and Loaded registers it again, as a tab switch
            // unloads the page; the facade event handlers stay attached until DisposeSubControls
            // runs.
            this.Unloaded += VehicleDataAsrView_Unloaded;
            // The null-conditional call keeps a reload after DisposeSubControls from throwing,
            // since that method sets _access to null.
            this.Loaded += (s, e) => _access?.RegisterObserver(this);
            // Bindings in the XAML resolve against this view.
            this.DataContext = this;
        }

        public override String GetNewName
        {
            get { return _newName; }
        }

        public override String GetNameSpace
        {
            get
            {
               return _fileNameWithoutExt;
            }
        }

        /// <summary>
        /// Decodes the Features flags from the feature reply, then either enables the panel and
        /// starts the parameter read, or disables the panel.
        /// </summary>
        private void _facade_ReadFeaturesCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (e.Error == null)
            {
                // Outside Online the handler returns here, so the panel's
                // enabled state and the parameter read are left untouched.
                if (_access.DeviceState != CommunicationState.Online) 
                    return;
                // Each segment is walked by name. Only the segment named after the Features key is
                // converted from ECU to user units with the object's mantissa and then cast to the
                // Features flags.
                foreach (MemoryObj memObj in e.MemoryData)
                {
                    if (memObj != null)
                    {
                        IDictionaryEnumerator dicEnumerator = (IDictionaryEnumerator)memObj.DataSegments.GetEnumerator();
                        while (dicEnumerator.MoveNext())
                        {
                            String parameterName = (string)dicEnumerator.Key;
                            ArraySegment<byte> arr = (ArraySegment<byte>)dicEnumerator.Value;
                            if (parameterName == FeaturesUtilities.AbsReadParameterKeyEnum.Features.ToString())
                            {
                                features = (Features)Convert.ToUInt16(memObj.SubLookup[parameterName].AbsConverter.EcuToUser(ref arr, memObj.Mantissa));
                            }
                        }

                    }
                }
            }
            else
            {
                mylog.Error("read features error : ", e.Error);
            }
            // Online, the panel is enabled and read even when the unit does not report ASR.
            if (_access.isFeatureActive(features, Features.ASR) || _access.DeviceState == CommunicationState.Online)
            {
                // Dispatcher.Invoke runs the panel change on the UI thread, whatever thread raised
                // the event; the enabled flag is set before the read starts so that the read's
                // completion reports it.
                this.Dispatcher.Invoke(() => { Chassis_wrappanel.IsEnabled = true; });
                enabled = true;
                // The read uses the facade's read session type, and its reply arrives in
                // _facade_ReadParameterCompleted.
                _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters[FeaturesUtilities.AbsReadParameterKeyEnum.ReadParameter.ToString()] }, null, _facade.ReadSessionType);
            }
            else
            {
                enabled = false;
                this.Dispatcher.Invoke(() => { Chassis_wrappanel.IsEnabled = false; });
            }
        }

        /// <summary>
        /// Handles both write and import completions; a reply counts for this view only if one of
        /// its objects carries this view's file name.
        /// </summary>
        void _facade_WriteParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (e.Error == null)
            {
                Boolean found = false;
                foreach (MemoryObj wroteObj in e.MemoryData)
                {
                    if (wroteObj != null && _fileName.Equals(wroteObj.FileName))
                    {
                        mylog.Status(_access.DeviceState + " : ASR parameter write successful");
                        found = true;
                        break;
                    }
                }

                // A reply with no matching object changes nothing here.
                if (found)
                {
                    // After a successful write, only KWP and later protocols in Online state
                    // read the block back to refresh the controls.
                    if ((_access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.KWP) && (_access.DeviceState == CommunicationState.Online))
                    {
                        _access.ReadParameter(new MemoryObj[] { _readObj.ReadParameters[FeaturesUtilities.AbsReadParameterKeyEnum.ReadParameter.ToString()] }, null, _facade.ReadSessionType);
                    }

                    // Controls are matched by parameter name alone and told that the write
                    // succeeded.
                    foreach (MemoryObj wroteObj in e.MemoryData)
                    {
                        if (wroteObj != null)
                        {
                            if (_controlDictionary.ContainsKey(wroteObj.ParameterName))
                                _controlDictionary[wroteObj.ParameterName].WriteResult(true);
                        }
                    }
                }
            }
            else
            {
                // Errors are only logged, and no control receives a write result.
                mylog.Error("write parameter error : ", e.Error);
            }
        }
        void VehicleDataAsrView_Unloaded(object sender, RoutedEventArgs e)
        {
            _access?.UnregisterObserver(this);
        }

        /// <summary>
        /// Detaches this view from the facade events and clears both references; the null checks
        /// let it run more than once without error.
        /// </summary>
        public void DisposeSubControls()
        {
            if (_facade != null)
            {
                // Removing a newly created delegate works because delegates compare equal by
                // target and method, so this removes the handler added in the constructor.
                _facade.ReadParameterCompleted -= new ReadParameterCompletedEventHandler(_facade_ReadParameterCompleted);
                _facade.WriteParameterCompleted -= new WriteParameterCompletedEventHandler(_facade_WriteParameterCompleted);
                _facade.ImportCompleted -= new ImportCompletedEventHandler(_facade_WriteParameterCompleted);
                _facade.ReadFeaturesCompleted -= new ReadFeaturesCompletedEventHandler(_facade_ReadFeaturesCompleted);
                _facade = null;
            }
            if (_access != null)
            {
                // The base overload receives this view while _access is still set.
                DisposeSubControls(this);
                _access = null;
            }
        }

        /// <summary>
        /// Rebuilds the whole-block object from the parameter reply and pushes each segment into
        /// its control.
        /// </summary>
        private void _facade_ReadParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            try
            {
                if (e.Error == null)
                {
                    foreach (MemoryObj memObj in e.MemoryData)
                    {
                        if (memObj != null && memObj.FileName.Equals(_fileName))
                        {
                            // The block length is converted to a byte, so a block longer than 255
                            // bytes throws OverflowException, which the catch below logs; for
                            // example, a 40-byte block gives MemoryObj(0, 40).
                            _wholeWriteMemObj = new MemoryObj(0, Convert.ToByte(memObj.Data.Length));
                            // The first segment's whole underlying array, not just its slice, is
                            // loaded at offset 0, and the loop re-adds each parameter with its
                            // original offset and count; for example, a segment at offset 4 with
                            // count 2 maps bytes 4 and 5 of that array.
                            _wholeWriteMemObj.UpdateDataArray(memObj.DataSegments.Values.ToList()[0].Array, 0);
                            foreach (KeyValuePair<String, ArraySegment<Byte>> pair in memObj.DataSegments.ToList())
                            {
                                String pName = pair.Key;
                                ArraySegment<Byte> dataSeg = pair.Value;
                                _wholeWriteMemObj.AddDataSegment(pName, dataSeg.Offset, dataSeg.Count);
                                if (_controlDictionary.ContainsKey(pName))
                                {
                                    // The converter is updated before the value, so the control
                                    // turns the new bytes into user units with this reply's
                                    // converter.
                                    _controlDictionary[pName].UpdateConverter(memObj.SubLookup[pName].AbsConverter);                                    
                                    _controlDictionary[pName].UpdateValue(ref dataSeg);
                                }
                            }
                            // Raised once per matching object, after all of its segments are
                            // applied.
                            RaiseReadcomplete(enabled);
                        }
                    }
                }
                else
                {
                    // On error, the controls keep their old values, yet read-complete is still
                    // raised for each object of this file.
                    mylog.Warn("read parameter warn : ", e.Error); 
                    if (e.MemoryData != null)
                    {
                        foreach (MemoryObj memObj in e.MemoryData)
                        {
                            if (_fileName.Equals(memObj.FileName))
                            {
                                RaiseReadcomplete(enabled);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an empty segment list or an oversized block, is logged
                // instead of leaving the handler.
                mylog.Error((ex.Message), ex);
            }
        }

        /// <summary>
        /// Builds one control per visible parameter definition and registers it in both
        /// dictionaries; invisible parameters get no control and cannot be written from this view.
        /// </summary>
        private void ConstructParameters()
        {

            _readObj.ReadSeperateParameters.Values.ToList().ForEach(parameterList =>
            {
                parameterList.ForEach(parameter =>
                {
                    if (parameter.Visible)
                    {
                        ISubUserControl subUserControl;
                        // The display type name picks the control; any other name gets a bare
                        // UserControlParameter with none of the definition's settings.
                        switch (parameter.Display_Type.DisplayTypeName)
                        {
                            case "Measurement_Value":
                                subUserControl = new UserControlParameter()
                                {
                                    Name = parameter.ParameterName,
                                    Height = 50,
                                    Width = 400,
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
                                    
                                    MeasurementValueObj = {TextBox_Obj ={FontSize = 18},Label_Obj = {FontSize = 15 } }
                                };
                                break;
                            case "Measurement_DropDown":
                                subUserControl = new UserControlMeasurementDropdown()
                                {
                                    Name = parameter.ParameterName,
                                    Height = 50,
                                    Width = 400,
                                    MeasurementName = parameter.DisplayName,
                                    SetComboBoxItems = (ObservableCollection<Object>)parameter.Display_Type.DisplayArgs,
                                    ToolTipString = parameter.ToolTip,
                                    DataType = parameter.DataType,
                                    AccessLevel = _access.GetParameterUserLevel(parameter.FileName, parameter.Type, parameter.ParameterName),
                                    ShowWarning = parameter.Showwarning,
                                    WarningMessage = parameter.WarningMessage,
                                    Mantissa = parameter.Mantissa,
                                    Label_Obj = { FontSize = 15 },
                                    ValueDropDown = { FontSize = 18 }
                                };
                                break; 
                            default:
                                subUserControl = new UserControlParameter();
                                break;
                        }
                        // Dictionary.Add throws ArgumentException on a duplicate parameter name,
                        // and that exception propagates out of the constructor.
                        _controlDictionary.Add(parameter.ParameterName, subUserControl);
                        _memObjDictionary.Add(parameter.ParameterName, parameter);
                        // Every control, whether shown or not, is wired to the write handler.
                        subUserControl.WriteParameterFromUser += SubControl_WriteParameterFromUser;

                        // Only controls of the Chassis group are placed on the panel; the others
                        // exist in the dictionaries but are not displayed.
                        if (parameter.Group == "Chassis" && subUserControl != null)
                        {
                            Chassis_wrappanel.Children.Add((UIElement)subUserControl);
                        }
                    }
                });
            });
        }

        public override Dictionary<String, ISubUserControl> GetControlDictionary
        {
            get { return _controlDictionary; }
        }

        /// <summary>
        /// Turns a control's edit into a device write: the definition is found by the control's
        /// parameter name, its ValueStr is set from the control, and the write is sent with the
        /// whole-block object, the current UTC time twice and the Windows user name twice.
        /// </summary>
        protected override void SubControl_WriteParameterFromUser(object sender, EventArgs e)
        {
            ISubUserControl ctrl = sender as ISubUserControl;
            if (ctrl != null)
            {
                // The indexer throws KeyNotFoundException if ConstructParameters never registered
                // this name.
                MemoryObj memObj = _memObjDictionary[ctrl.GetParameterName];
                memObj.ValueStr = ctrl.GetParameterValue;
                // _wholeWriteMemObj is still null if no parameter read for this file has succeeded
                // yet.
                _access.WriteParameter(new MemoryObj[] { memObj }, _wholeWriteMemObj, DateTime.UtcNow, DateTime.UtcNow, Environment.UserName, Environment.UserName, TokenSrc(), _facade.WriteSessionType, true);
            }
        }

        /// <summary>
        /// Updates the controls on receive for new values
        /// </summary>
        /// <param name="src"></param>
        /// <param name="resetColor">False - No reset on control values</param>
        public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
        {
            // Online, read-complete is first raised with false, and it is raised again with the
            // feature result once the parameter read replies.
            if (_access.DeviceState == CommunicationState.Online)
            {
                RaiseReadcomplete(false);
            }
            // The feature request starts the chain of feature reply, parameter read and control
            // updates; ResetProperties is called right after the request is issued.
            _access.ReadFeature(new MemoryObj[] { _readObj.ReadParameters[FeaturesUtilities.AbsReadParameterKeyEnum.ReadFeature.ToString()] }, _facade.ReadSessionType);
            if (resetColor)
            {
                ResetProperties();
            }

            mylog.Status("Load vehicle ASR parameters");
        }

        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
            mylog.Status("Vehicle ASR Data Loaded");
        }

        /// <summary>
        /// Open and save menu items pass this view's names to the base helpers, and the DCM save
        /// passes "normal" as its mode.
        /// </summary>
        private void MenuItem_OpenClick(object sender, RoutedEventArgs e)
        {
            MenuItem_OpenClick(_newName, _oldName);
        }

        public override Dictionary<String, MemoryObj> GetMemoryObjDictionary
        {
            get { return _memObjDictionary; }
        }

        public override MemoryObj GetWholeWriteObj
        {
            get { return _wholeWriteMemObj; }
        }

        void MenuItem_SaveClick(object sender, RoutedEventArgs e)
        {
        }

        public void UpdateUserLevel(UserLevel level)
        {
            // Editing is allowed for every licensed level (above None).
            IsUserAllowed = level > UserLevel.None;
        }

        public Boolean UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
        {
            // Delegates to the base overload with this view's file name.
            return UpdateOfflineUpdater(_fileName, uplist);
        }

        public void DumpMetatData()
        {
            mylog.Debug("Fetching meta data from" + GetNameSpace);
            GetDumpData();
        }

        private void MenuItem_Click_XML_Save(object sender, RoutedEventArgs e)
        {
            MenuItem_SaveClick(_newName);
        }

        private void MenuItem_Click_DCM_Save(object sender, RoutedEventArgs e)
        {
            MenuItem_SaveClick_Dcm(_newName,"normal");
        }
    }
}
