/*
 * Presents one device parameter as a WPF drop-down whose items are built from a list of objects,
 * and keeps the shown selection, the value last set by the system and the write path in step.
 * System values arrive through UpdateValue, UpdateValueString and UpdateOfflineValueString, and
 * all of them go through SetValueinDropDown. That method matches the string first against item
 * display texts, then against item keys, and otherwise shows it as free text. A user choice
 * reaches ValueDropDown_SelectionChanged, which raises WriteParameterFromUser only when the choice
 * differs from the stored system value, and WriteResult then colours the box by outcome and device
 * state. Background and foreground brushes are swapped for muted ones whenever the current user
 * level is below the level allowed for the parameter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using RaceAbsLogging;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RaceAbsViewMvvm.Interface;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for UserControlMeasurementDropdown.xaml
    /// </summary>
    /// 
    public partial class UserControlMeasurementDropdown : UserControl, INotifyPropertyChanged, ISubUserControl, IObserver, IRebuildObserver
    {
        /// <summary>
        /// Tooltip text kept without change notification; GetCaption returns it.
        /// </summary>
        private string _toolTip;
        /// <summary>
        /// Placeholder name used until MeasurementName is set; it also appears in trace messages
        /// and in the safety warning text.
        /// </summary>
        private string _measurementName = "Parameter_Name";
        private ObservableCollection<RaceAbsComboxItem> _messValueList = new ObservableCollection<RaceAbsComboxItem>();
        /// <summary>
        /// Both maps are rebuilt together by GetRaceAbsList and hold the same item objects as
        /// MeasurementValueList, so an item found by display text or by key can be assigned
        /// straight to SelectedItem.
        /// </summary>
        private Dictionary<string, RaceAbsComboxItem> _displayvaldict = new Dictionary<string, RaceAbsComboxItem>();
        private Dictionary<string, RaceAbsComboxItem> _keyvaldict = new Dictionary<string, RaceAbsComboxItem>();

        //Differntiate the backgroundcolour
        private SolidColorBrush disabledGreen = (SolidColorBrush)new BrushConverter().ConvertFrom("#D8F8D8");
        private SolidColorBrush disabledOrange = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFD6A6");
        private SolidColorBrush disabledBlack = (SolidColorBrush)new BrushConverter().ConvertFrom("#B9B9B9");

        /// <summary>
        /// Maps each normal brush to its muted counterpart for users below the allowed level, and
        /// disableInvertDictionary maps back; a brush with no entry, such as White or Yellow, is
        /// left as it is by SetColorsBasedOnUserLevel.
        /// </summary>
        Dictionary<Brush, Brush> disableDictionary = new Dictionary<Brush, Brush>();
        Dictionary<Brush, Brush> disableInvertDictionary = new Dictionary<Brush, Brush>();

        /// <summary>
        /// Holds the last value the system set, as display text or as key; "-1" means none has
        /// arrived yet, which Loaded uses to decide whether to reapply a value.
        /// </summary>
        private string _valufromSystem = "-1";

        // Logger implementation
        private Logger mLog = Logger.GetLogger();

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised from ValueDropDown_SelectionChanged when the user picks an item that differs from
        /// the system value; subscribers carry out the actual write.
        /// </summary>
        public event EventHandler WriteParameterFromUser;
        #region constructor

        /// <summary>
        /// Overrided constructor
        /// </summary>
        public UserControlMeasurementDropdown()
        {
            InitializeComponent();

            // The access manager's user level and device state drive enabling, colouring and the
            // write decision throughout the control.
            _access = RaceAbsLogic.AbsAccess.AbsAccessManager.Instance();
            // Registered in the constructor and again on each Loaded. Both Unloaded and
            // DisposeSubControls unregister.
            _access.RegisterObserver(this);



            //changing colour to grey tone disabling foreground and background
            this.Loaded += new System.Windows.RoutedEventHandler(UserControlMeasurementDropdown_Loaded);

            // The three pairs below are exact inverses of the ones in disableInvertDictionary, so
            // muting and then unmuting gives back the original brush.
            disableDictionary.Add(Brushes.LightGreen, disabledGreen);
            disableDictionary.Add(Brushes.DarkOrange, disabledOrange);
            disableDictionary.Add(Brushes.Black, disabledBlack);

            disableInvertDictionary.Add(disabledGreen, Brushes.LightGreen);
            disableInvertDictionary.Add(disabledOrange, Brushes.DarkOrange);
            disableInvertDictionary.Add(disabledBlack, Brushes.Black);

            this.Unloaded += new System.Windows.RoutedEventHandler(UserControlMeasurementDropdown_Unloaded);

            // Binding expressions in the markup resolve against this control's own properties,
            // such as MeasurementName and MeasurementValueList.
            this.DataContext = this;
        }

        private void UserControlMeasurementDropdown_Loaded(object sender, RoutedEventArgs e)
        {
            // Unloaded unregistered the control, so a control loaded again is registered again.
            _access.RegisterObserver(this);
            // Only a value that has already been received is reapplied; the yellow marker of a
            // user edit is cleared first, so the reloaded control shows the system value on white.
            if (!_valufromSystem.Equals("-1"))
            {
                if (ValueDropDown.Background == Brushes.Yellow)
                {
                    ValueDropDown.Background = Brushes.White;
                }
                SetValueinDropDown(_valufromSystem, null);
            }
        }

        #endregion

        /// <summary>
        /// Bounds are kept as strings; MinInt and MaxInt parse them again on every read.
        /// </summary>
        public string Min { get;set; }
        public string Max { get;set; }

        public int MinInt
        {
            get
            {
                // int.TryParse leaves zero on failure, so a missing or non-numeric Min reads as 0;
                // for example, Min "abc" gives MinInt 0.
                int minVal;
                int.TryParse(Min, out minVal);
                return minVal;
            }
        }

        public int MaxInt
        {
            get
            {
                int maxVal;
                int.TryParse(Max, out maxVal);
                return maxVal;
            }
        }

        #region UserControlLoaded EventHandler

        /// <summary>
        /// Eventhandler is used for un-registering the magager.
        /// </summary>
        /// <param name="sender">object.</param>
        /// <param name="e">RoutedEventArgs.</param>
        private void UserControlMeasurementDropdown_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unregistering here stops the manager from notifying a control that has left the
            // visual tree; Loaded registers it again.
            RaceAbsLogic.AbsAccess.AbsAccessManager.Instance().UnregisterObserver(this);

        }

        #endregion

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region Implementation of AbsControl

        /// <summary>
        /// Minimum user level needed to edit this parameter, compared against the manager's current
        /// level.
        /// </summary>
        private RaceAbsLogic.AbsAccess.UserLevel _allowedLevel;
        private RaceAbsLogic.AbsAccess.AbsAccessManager _access;

        /// <summary>
        /// Returns the User Lavel set for this parameter.
        /// </summary>
        public RaceAbsLogic.AbsAccess.UserLevel GetAccessLevel
        {
            get { return _allowedLevel; }
        }

        /// <summary>
        /// Returns the DataType of parameter.
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// returns if the current parameter is safety critical or not.
        /// </summary>
        public bool ShowWarning {get;set;}

        /// <summary>
        /// Returns the message to be displayed for safety critical parameters.
        /// </summary>
        public string WarningMessage {get;set;}

        /// <summary>
        /// Sets the Access Level by checking on current user level
        /// and sets colours to the parameter.
        /// </summary>
        public RaceAbsLogic.AbsAccess.UserLevel AccessLevel
        {
            set
            {
                _allowedLevel = value;
                // Setting the level through this property applies it at once, disabling and muting
                // the combo box if the current user ranks below it; SetAccessLevel stores the
                // level without touching the UI.
                CheckAccessLevel(_access.GetUserLevel);
            }
            get
            {
                return this._allowedLevel;
            }
        }

        /// <summary>
        /// Resets the colour of parameter to default.
        /// </summary>
        public void ResetProperties()
        {
            // BeginInvoke queues the change on the UI thread and returns before the background has
            // actually been reset.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                ValueDropDown.Background = Brushes.White;
            }));
        }

        #endregion

        public RaceAbsComboxItem SelectedDropDownValue
        {
            get { return _dropdownObj; }
            set
            {
                // While this is set, GetParameterValue, GetParameterString and
                // GetParameterCultureInvariantValue return the item's key; while it is null, they
                // return the combo box text.
                _dropdownObj = value;
                this.RaisePropertyChanged("SelectedDropDownValue");
            }
        }


        /// <summary>
        /// Updates the Control Value and Background colour.
        /// </summary>
        /// <param name="dataSegment">ArraySegment.</param>
        public void UpdateValue(ref ArraySegment<byte> dataSegment)
        {
            // Converter must be assigned first, for instance through UpdateConverter; the raw
            // bytes are turned into user text using Mantissa and then matched like any other
            // system value.
            string stringValue = Converter.EcuToUser(ref dataSegment, Mantissa);
            SetValueinDropDown(stringValue, null);
        }

        /// <summary>
        /// Sets the label font.
        /// </summary>
        private int _labelFont = 12;
        private RaceAbsComboxItem _dropdownObj;
        public int LabelFont
        {
            get { return _labelFont; }
            set { _labelFont = value; this.RaisePropertyChanged("LabelFont"); }
        }

        /// <summary>
        /// Set while the safety warning is shown, so that a confirmed choice counts as a user
        /// change in the write check; it is cleared before the write or when the user refuses.
        /// </summary>
        private bool handleUserValue = false;
        private MemoryObj _memoryObj = null;
        /// <summary>
        /// Applies a value coming from the system; obj is passed only by UpdateOfflineValueString
        /// and enables a conversion round trip when the text matches no item.
        /// </summary>
        private void SetValueinDropDown(string val, MemoryObj obj)
        {

            try
            {
                // A null value leaves both the control and the stored system value unchanged.
                if (val == null)
                {
                    return;
                }
                _memoryObj = obj;
                // _valufromSystem must be set before SelectedItem changes, because
                // ValueDropDown_SelectionChanged compares the new item against it to decide whether to
                // write.
                _valufromSystem = val;
                RaceAbsComboxItem item = null;
                if (_displayvaldict.TryGetValue(val, out item))
                {
                    // Dispatcher.Invoke runs the selection synchronously on the UI thread, so
                    // SelectionChanged has finished before this method goes on; because the item
                    // matches _valufromSystem, that handler raises no write.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        ValueDropDown.SelectedItem = item;   
                    }));
                    // The parameter getters return the key of the item now shown.
                    SelectedDropDownValue = item;
                }
                else if (_keyvaldict.TryGetValue(val, out item))
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        ValueDropDown.SelectedItem = item;
                    }));
                    SelectedDropDownValue = item;
                }
                else if (obj != null)
                {
                    // Fallback for offline values: the text is converted to device bytes and back
                    // with the converter for this memory object, and the result is matched again.
                    var conv = _access.GetConnectedProtocolFacade().GetAbsConverter(obj);
                    if (conv != null)
                    {
                        try
                        {
                            // A one-byte buffer receives the encoded value; the recursive call
                            // passes null for obj, so at most one round trip happens and a
                            // still-unmatched result ends as free text.
                            ArraySegment<byte> result = new ArraySegment<byte>(new byte[1]);
                            conv.UserToEcu(val, ref result);
                            SetValueinDropDown(conv.EcuToUser(ref result, Mantissa), null);
                        }
                        catch (Exception)
                        {
                            // When encoding or decoding throws, the raw text is shown in an
                            // editable box and no item is selected, so the getters return that
                            // text.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                ValueDropDown.IsEditable = true;
                                ValueDropDown.Text = val;
                            }));
                            SelectedDropDownValue = null;
                        }
                    }
                    else
                    {
                        // No converter exists for this memory object, so the value is shown
                        // exactly as it came.
                        mLog.Trace(val + " is not found in " + MeasurementName + " dropdown list", "SetValueinDropDown");

                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            ValueDropDown.IsEditable = true;
                            ValueDropDown.Text = val;
                        }));
                        SelectedDropDownValue = null;
                    }
                }
                else
                {
                    // No item matches and no memory object was given; the combo box becomes
                    // editable so the raw text can be displayed, and the getters then return that
                    // text.
                    mLog.Trace(val + " is not found in " + MeasurementName + " dropdown list", "SetValueinDropDown");

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        ValueDropDown.IsEditable = true;
                        ValueDropDown.Text = val;
                    }));
                    SelectedDropDownValue = null;
                }
            }
            catch (Exception catchEx)
            {
                // Any other failure leaves the box empty with no selection, while _valufromSystem
                // keeps the value that was being applied.
                mLog.Error("Error while setting value in drop down", catchEx, "SetValueinDropDown");
                this.Dispatcher.Invoke(new Action(() =>
                {
                    ValueDropDown.SelectedItem = null;
                    ValueDropDown.SelectedIndex = -1;
                    ValueDropDown.Text = "";
                }));
            }
        }

        /// <summary>
        /// Used by UpdateValue to decode device bytes; GetConverter exposes the same instance.
        /// </summary>
        public RaceAbsLogic.Converter.IAbsConverter Converter { get; set; }

        /// <summary>
        /// Updates the Converter property of the parameter.
        /// </summary>
        /// <param name="converter">IAbsConverter Object.</param>
        public void UpdateConverter(RaceAbsLogic.Converter.IAbsConverter converter)
        {
            Converter = converter;
        }

        /// <summary>
        /// Returns the Value of the parameter.
        /// </summary>
        public string GetParameterValue
        {
            get
            {
                string paramVal = string.Empty;
                // Runs on the UI thread because ValueDropDown.Text is a dependency property that
                // may only be read there, which lets worker threads call this getter.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (SelectedDropDownValue != null)
                    {
                        var item = SelectedDropDownValue;
                        if (item != null)
                        {
                            // The key, not the display text, is what identifies the chosen option
                            // to callers.
                            paramVal = item.Key.ToString();
                            return;
                        }

                        paramVal = this.ValueDropDown.Text;
                        return;
                    }
                    paramVal = this.ValueDropDown.Text;
                }));
                return paramVal;
            }
        }

        /// <summary>
        /// Returns the Name of the parameter.
        /// </summary>
        public string MeasurementName
        {
            get { return _measurementName; }
            set { _measurementName = value; RaisePropertyChanged("MeasurementName"); }
        }

        /// <summary>
        /// Sets combobox items for diffrent parameters.
        /// </summary>
        public ObservableCollection<Object> SetComboBoxItems
        {
            set
            {
                // The new items and both lookup maps are built before the old collection is
                // cleared and replaced, and the MeasurementValueList setter raises change
                // notification so the bound list refreshes.
                ObservableCollection<RaceAbsComboxItem> tempStorage = GetRaceAbsList(value);
                _messValueList.Clear();
                MeasurementValueList = tempStorage;
            }
        }

        private ObservableCollection<RaceAbsComboxItem> GetRaceAbsList(ObservableCollection<Object> value)
        {
            // Clearing both maps first means SetValueinDropDown and IsValueValid only match values
            // from the latest item list.
            _keyvaldict.Clear();
            _displayvaldict.Clear();
            var list = new ObservableCollection<RaceAbsComboxItem>();
            for (int i = 0; i < value.Count; i++)
            {
                // Each item is built from the object's string form and its position; the list
                // ["Off","On"] gives two items at positions 0 and 1.
                RaceAbsComboxItem c = new RaceAbsComboxItem(value[i].ToString(), i);
                _keyvaldict.Add(c.Key.ToString(), c);
                // Dictionary.Add throws ArgumentException on a repeated key, so two source objects
                // with the same string form, or two items with the same key, make the whole setter
                // fail.
                _displayvaldict.Add(c.DisplayValue, c);
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Returns the One of the list of combobox values.
        /// </summary>
        public ObservableCollection<RaceAbsComboxItem> MeasurementValueList
        {
            get { return _messValueList; }
            set { _messValueList = value; this.RaisePropertyChanged("MeasurementValueList"); }
        }

        /// <summary>
        /// Property is used to get and set the parameter tooltip.
        /// </summary>
        public string ToolTipString
        {
            get
            {
                return this._toolTip;
            }
            set
            {
                _toolTip = value;
            }
        }

        public int Mantissa { get; set; }

        #region Implementation of IParameterSelection

        /// <summary>
        /// Returns the name of parameter.
        /// </summary>
        public string GetParameterName
        {
            // Uses the control's element Name, which becomes the Name of the Parameter built
            // below.
            get { return this.Name; }
        }

        /// <summary>
        /// Returns the Parameter object.
        /// </summary>
        public RaceAbsLogic.AbsAccess.Parameter GetParameterObject
        {
            get
            {
                // An empty selection with empty text yields no parameter at all, rather than one
                // with an empty value.
                if (string.IsNullOrEmpty(GetParameterString))
                {
                    return null;
                }
                return new RaceAbsLogic.AbsAccess.Parameter { Name = this.GetParameterName, Value = GetParameterString, Text = "" };
            }
        }

        /// <summary>
        /// Returns the caption of the control.
        /// </summary>
        public string GetCaption
        {
            get { return this.ToolTipString; }
        }

        /// <summary>
        /// Returns the Text(Value)  of the control.
        /// </summary>
        private string GetParameterString
        {
            get
            {
                // Unlike GetParameterValue, this reads the combo box text without the dispatcher,
                // so it must run on the UI thread when no item is selected.
                if (SelectedDropDownValue != null)
                {
                    var item = SelectedDropDownValue;
                    if (item != null)
                    {
                        return item.Key.ToString();
                    }

                    return ValueDropDown.Text;
                }
                return ValueDropDown.Text;
            }
        }

        /// <summary>
        /// Returns the value of the parameter in US Culture. Used to Write the values to the Device.
        /// </summary>
        public string GetParameterCultureInvariantValue
        {
            // Returns the same value as GetParameterString, the selected key or else the text, and
            // applies no culture conversion itself.
            get
            {
                string val = string.Empty;
                if (SelectedDropDownValue != null)
                {
                    val = SelectedDropDownValue.Key.ToString();
                }
                else
                {
                    val = ValueDropDown.Text;
                }
                return val;
            }
        }

        #endregion

        public void UpdateSubSubControls(MemoryObj objs, System.Threading.CancellationToken token)
        {
        }

        public void Update(string parameter)
        {
        }

        /// <summary>
        /// Sets the controlEnabled or Disabled.
        /// </summary>
        /// <param name="status">bool.</param>
        public void SetEnable(bool status)
        {
            // Invoke waits until the UI thread has applied the state, so the caller sees it set on
            // return.
            this.Dispatcher.Invoke(new Action(() => this.IsEnabled = status));
        }

        /// <summary>
        /// Returns whether the given value is correct one or not.
        /// </summary>
        /// <param name="val">Value to be validated.</param>
        /// <returns>True is valid or False.</returns>
        public bool IsValueValid(string val)
        {
            // Accepts an item's display text or key first, otherwise an integer within MinInt to
            // MaxInt inclusive; with Min "0" and Max "3", "2" passes while "5" and "x" fail. A
            // null val makes ContainsKey throw ArgumentNullException.
            if (_displayvaldict.ContainsKey(val) || _keyvaldict.ContainsKey(val))
            {
                return true;
            }
            int i;
            if (int.TryParse(val, out i) && (i >= MinInt && i <= MaxInt))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the value to  control.
        /// </summary>
        /// <param name="value">string.</param>
        public void UpdateValueString(string value)
        {
            // Takes the same path as a device value, so a string that matches no item is shown as
            // editable text.
            SetValueinDropDown(value, null);
        }

        /// <summary>
        /// Updates the controlbackground colour based on the result of write operation.
        /// </summary>
        /// <param name="result">bool.</param>
        public void WriteResult(bool result)
        {
            this.Dispatcher.Invoke(new Action(() =>
                                              {
                                                  // The device state is read inside the UI callback,
                                                  // so the colour reflects the state at the moment the
                                                  // callback runs.
                                                  if (RaceAbsLogic.AbsAccess.AbsAccessManager.Instance().DeviceState ==
                                                      RaceAbsLogic.AbsAccess.CommunicationState.Online)
                                                  {
                                                      // Online: green for a confirmed write, yellow for a
                                                      // rejected one.
                                                      if (result)
                                                      {
                                                          ValueDropDown.Background = Brushes.LightGreen;
                                                          this.ToolTip = "Write Successful";
                                                      }
                                                      else
                                                      {
                                                          ValueDropDown.Background = Brushes.Yellow;
                                                          this.ToolTip = "Write unsuccessful";
                                                      }
                                                  }
                                                  else if (RaceAbsLogic.AbsAccess.AbsAccessManager.Instance().DeviceState ==
                                                      RaceAbsLogic.AbsAccess.CommunicationState.Offline)
                                                  {
                                                      // Offline writes are always marked orange here; any
                                                      // other device state leaves the background
                                                      // unchanged.
                                                      ValueDropDown.Background = Brushes.DarkOrange;
                                                      this.ToolTip = "Offline Write Successful";
                                                  }

                                                  // Mutes the new colour when the user level is below
                                                  // the allowed one, so an offline write seen by such
                                                  // a user ends with the muted orange.
                                                  SetColorsBasedOnUserLevel();
                                              }));
        }

        /// <summary>
        /// Updates the Observer for the software notification changes.
        /// </summary>
        /// <param name="resetColor">bool.</param>
        public void UpdateObserver(System.Threading.CancellationTokenSource src, bool resetColor = true)
        {
        }

        /// <summary>
        /// Event is sent for Control Tab key press.
        /// </summary>
        /// <param name="e">KeyboardFocusChangedEventArgs.</param>
        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Sets the ForegroundColor and Background Colour based on the level of User.
        /// </summary>
        private void SetColorsBasedOnUserLevel()
        {
            // Below the allowed level, normal brushes become muted ones; otherwise muted brushes
            // are turned back. For example, a LightGreen background becomes disabledGreen for a
            // lower user and returns to LightGreen once the level suffices.
            if (_access.GetUserLevel < _allowedLevel)
            {
                if (disableDictionary.ContainsKey(ValueDropDown.Background))
                {
                    ValueDropDown.Background = disableDictionary[ValueDropDown.Background];
                }

                if (disableDictionary.ContainsKey(ValueDropDown.Foreground))
                {
                    ValueDropDown.Foreground = disableDictionary[ValueDropDown.Foreground];
                }
            }
            else
            {
                if (disableInvertDictionary.ContainsKey(ValueDropDown.Background))
                {
                    ValueDropDown.Background = disableInvertDictionary[ValueDropDown.Background];
                }

                if (disableInvertDictionary.ContainsKey(ValueDropDown.Foreground))
                {
                    ValueDropDown.Foreground = disableInvertDictionary[ValueDropDown.Foreground];
                }
            }
        }

        /// <summary>
        /// Sets the Black and grey colour scheme to the background of control depending on User Level.
        /// </summary>
        /// <param name="level">UserLevel.</param>
        private void CheckAccessLevel(RaceAbsLogic.AbsAccess.UserLevel level)
        {
            // Only the combo box is disabled; the user control's own IsEnabled stays under the
            // control of SetEnable.
            if (level < _allowedLevel)
            {
                ValueDropDown.IsEnabled = false;
            }
            else
            {
                ValueDropDown.IsEnabled = true;
            }

            SetColorsBasedOnUserLevel();
        }

        /// <summary>
        /// Updates the UserLevel Colours.
        /// </summary>
        /// <param name="level">UserLevel.</param>
        public void UpdateUserLevel(RaceAbsLogic.AbsAccess.UserLevel level)
        {
            // Re-evaluates enabling and colours for the given level against the stored allowed
            // level.
            CheckAccessLevel(level);
        }

        public void SetAccessLevel(RaceAbsLogic.AbsAccess.UserLevel level)
        {
            // Stores the level only; unlike the AccessLevel setter, it neither enables nor
            // recolours the control until CheckAccessLevel runs.
            _allowedLevel = level;
        }

        public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
        {
            return true;
        }

        public void DumpMetatData()
        {
        }

        public string GetCustomControlType()
        {
            // Fixed type tag returned unchanged on every call.
            const string CONTROLTYPE = "FESTWERT";
            return CONTROLTYPE;
        }

        public void UpdateOfflineValueString(string value, MemoryObj obj)
        {
            // Orange is set before the value is applied so that the final call can mute it for
            // users below the allowed level; these brush assignments run on the calling thread,
            // which must be the UI thread.
            ValueDropDown.Background = Brushes.DarkOrange;
            SetValueinDropDown(value, obj);
            SetColorsBasedOnUserLevel();
        }

        public void UpdateMetaEditColor()
        {
            // Yellow marks a user edit; WriteResult replaces it with the outcome colour and Loaded
            // resets it to white.
            ValueDropDown.Background = Brushes.Yellow;
        }

        public void UpdateValue(List<MemoryObj> uplist)
        {
        }

        public void UpdateWithCultureSpecific(string value)
        {
        }

        private void ValueDropDown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cmb = sender as ComboBox;
            if (cmb != null)
            {
                // Guard against handling a selection before any comparison value exists.
                if (_valufromSystem == null) return;
                // An open list means the change comes from the user rather than from
                // SetValueinDropDown, so the edit is marked yellow.
                if (cmb.IsDropDownOpen) { UpdateMetaEditColor(); }
                // Only user selections of safety-critical parameters prompt for confirmation;
                // selections made while the list is closed pass without a prompt.
                if (ShowWarning && cmb.IsDropDownOpen)
                {
                    handleUserValue = true;
                    if (MessageBox.Show(Application.Current.MainWindow, this.MeasurementName + " " + this.WarningMessage, "Safety critical parameter", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                                  == MessageBoxResult.No)
                    {
                        if (e.RemovedItems.Count > 0)
                        {
                            // Restores the previous item; that assignment raises SelectionChanged
                            // again.
                            cmb.SelectedItem = e.RemovedItems[0];
                        }
                        handleUserValue = false;
                        e.Handled = false;
                        return;
                    }
                }
                // Nothing is written when the selection has been cleared.
                if (cmb.SelectedItem != null && e.AddedItems.Count != 0)
                {
                    // The display text of the new item is compared with the system value, and a
                    // match means the system set this item, so no write follows; for example, if
                    // the system value is "On" and the user picks "On" again, nothing is written.
                    if (!((RaceAbsComboxItem)cmb.SelectedItem).DisplayValue.ToString().Equals(_valufromSystem) || (handleUserValue && !((RaceAbsComboxItem)e.AddedItems[0]).DisplayValue.ToString().Equals(_valufromSystem)))
                    {
                        // I tried to call write if the user selection is different , for that the key value is compared
                        // Works for Flashing where in the display value will be wrong and hence this additional condition
                        if (!((RaceAbsComboxItem)cmb.SelectedItem).Key.ToString().Equals(_valufromSystem))
                        {
                            // The selected item is recorded before the write, so the getters hand
                            // the new key to the WriteParameterFromUser handlers.
                            if (e.AddedItems.Count > 0)
                        this.SelectedDropDownValue = e.AddedItems[0] as RaceAbsComboxItem;

                            // When offline, or online over MIC1, the chosen display text becomes
                            // the system value at once, so reselecting it does not write again;
                            // for other online protocols the stored value stays until the system
                            // sends a new one.
                            if (_access.DeviceState == RaceAbsLogic.AbsAccess.CommunicationState.Offline || (_access.DeviceState == RaceAbsLogic.AbsAccess.CommunicationState.Online && _access.GetConnectedProtocol == RaceAbsModel.DeviceService.RaceAbs_Protocol.MIC1))
                            {
                                _valufromSystem = ((RaceAbsComboxItem)cmb.SelectedItem).DisplayValue.ToString();
                            }

                            // write function has to be called after updating the _valfromSystem
                            handleUserValue = false;
                            if (WriteParameterFromUser != null)
                                WriteParameterFromUser(this, new RoutedEventArgs());
                        }
                    }
                }
            }
           
        }

        public void ClearDiagInfo()
        {
        }
        /// <summary>
        /// Defaults to allowed; only SetVersionEnabled changes it.
        /// </summary>
        private bool _versionAllowed=true;
        public bool VersionAllowed
        {
            get { return _versionAllowed; }
           
        }

        public RaceAbsLogic.Converter.IAbsConverter GetConverter
        {
            get { return this.Converter; }
        }

        public void SetVersionEnabled(bool versionEnabled)
        {
            _versionAllowed = versionEnabled;
        }

        public void ShowDisabledAppearance(bool disable)
        {
        }

        public void DisposeSubControls()
        {
            // Delegates made from the same method and target compare equal, so these lines remove
            // the handlers added in the constructor; a later Loaded then cannot register the
            // control again, and the final call unregisters it from the manager.
            this.Loaded -= new System.Windows.RoutedEventHandler(UserControlMeasurementDropdown_Loaded);
            this.Unloaded -= new System.Windows.RoutedEventHandler(UserControlMeasurementDropdown_Unloaded);
            RaceAbsLogic.AbsAccess.AbsAccessManager.Instance().UnregisterObserver(this);
        }

        public string GetValidValue(string val)
        {
            int v;
            if (Int32.TryParse(val, out v))
            {
                int outValue;
                // Clamps to the bounds: with Min "0" and Max "10", "15" returns "10", "-3" returns
                // "0" and "7" returns "7".
                if (v < this.MinInt)
                    outValue = MinInt;
                else if (v > this.MaxInt)
                    outValue = this.MaxInt;
                else
                    outValue = v;

                // The clamped number is formatted with the current culture.
                return outValue.ToString(System.Globalization.CultureInfo.CurrentCulture);
            }
            else
            {
                // Non-integers are not clamped but rejected, with a message that tells the user to
                // fix the errors and import again.
                throw new InvalidOperationException("The value " + val + " for parameter " + this.GetParameterName + " cannot be applied" + Environment.NewLine + " Please fix the errors and import again.");
            }
        }

        private void ValueDropDown_TextInput(object sender, TextCompositionEventArgs e)
        {
        }

        private void ValueDropDown_KeyUp(object sender, KeyEventArgs e)
        {
        }
    }
}
