/*
 * Shows one numeric parameter as an editable text box and tracks whether the typed value still has
 * to be written. Values arrive from the access layer as invariant-culture text or raw bytes and
 * are shown in the current culture with Mantissa decimals. The last confirmed value is kept in
 * OldValue in invariant form. The key handlers compare the typed text with OldValue, reset invalid
 * input and color the box; on Return, after optional confirmation dialogs, the key-down handler
 * raises KeyEntered. WriteResult reports the outcome and, on success, makes the shown value the
 * new OldValue. The control registers with the shared AbsAccessManager at construction and
 * unregisters when unloaded or disposed.
 */
namespace RaceAbsViewMvvm.UserControls
{
    using RaceAbsLogging;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using RaceAbsLogic.AbsAccess;
    using RaceAbsLogic.Response;
    using RaceAbsLogic.Converter;
    using RaceAbsLogic.Interfaces;
    using RaceAbsViewMvvm.Interface;
    using System.Threading;

    public partial class UserControlMeasurementValue : UserControl, INotifyPropertyChanged, ISubUserControl, IDataErrorInfo, IObserver, IRebuildObserver
    {
        #region Private Field
        /// <summary>
        /// Guards _measurementValue and the validation indexer. Monitor locks are reentrant, so the
        /// indexer can read MeasurementValue, which locks the same object, without blocking itself.
        /// </summary>
        private Object _lock = new Object();
        private string _measurementName = "Parameter_Name";
        private Brush _background = Brushes.White;
        /// <summary>
        /// Text as shown in the box, in the current culture and possibly followed by a unit suffix
        /// in parentheses.
        /// </summary>
        private string _measurementValue;
        private bool _validateMeasuredValue = true;
        private string _toolTip;
        private Logger mylog = Logger.GetLogger();
        private int _labelFont = 12;
        private int _valueFont = 14;
        /// <summary>
        /// Visible only while ShowDisabledAppearance(true) is in effect, and exposed through
        /// DisableVisibility.
        /// </summary>
        private Visibility _disableVisibility = Visibility.Hidden;

        /// <summary>
        /// Range limits kept as invariant-culture text; Mindbl and Maxdbl parse them again on every
        /// read.
        /// </summary>
        private string _min;
        private string _max;

        /// <summary>
        /// measurementValue is outside the member variables ECUMIN/ECUMAX range 
        /// </summary>
        private string outsideValueMsg = "Measurement Value is outside range";
        private AbsAccessManager _access;
        /// <summary>
        /// Lowest user level that may edit; CheckAccessLevel compares the current user level
        /// against it.
        /// </summary>
        private UserLevel _allowedLevel;
        /// <summary>
        /// Last confirmed value in invariant-culture form, normalized by the OldValue setter; both
        /// key handlers compare new input against it.
        /// </summary>
        private string _oldValue;
        private bool _versionAllowed= true;
        #endregion
        #region Public Field
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised only from the Return branch of the key-down handler, after all checks and
        /// confirmations have passed.
        /// </summary>
        public event KeyEventHandler KeyEntered;


        #endregion

        #region Constructor
        public UserControlMeasurementValue()
        {
            InitializeComponent();
            // Registers with the shared access manager as an observer; the Unloaded handler undoes
            // this so an unloaded control does not stay registered.
            this._access = AbsAccessManager.Instance();
            this._access.RegisterObserver(this);
            // The control is its own DataContext, so its properties are the binding source for its
            // XAML.
            this.DataContext = this;
            this.Unloaded += this.UserControlMeasurementValue_Unloaded;
        }

        private void UserControlMeasurementValue_Unloaded(object sender, RoutedEventArgs e)
        {
            this._access.UnregisterObserver(this);
        }
        #endregion

        #region Public Properties

        public Visibility DisableVisibility
        {
            get
            {
                return this._disableVisibility;
            }

            set
            {
                this._disableVisibility = value;
                this.RaisePropertyChanged("DisableVisibility");
            }
        }

        public IAbsConverter Converter { get; set; }
        public Brush TextBackGroundColor
        {
            get
            {
                return this._background;
            }
            set
            {
                this._background = value;
                this.RaisePropertyChanged("TextBackGroundColor");
            }
        }

        public void ResetProperties()
        {
            // BeginInvoke queues the reset on the UI thread without waiting, so this may be called
            // from any thread and the reset happens later.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.TextBackGroundColor = Brushes.White;
                this.TextBox_Obj.ToolTip = "";
            }));
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            // Copies the handler to a local so a subscriber removed on another thread between the
            // null check and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        public bool ShowWarning { get; set; }

        public string WarningMessage { get; set;  }

        /// <summary>
        ///  Lowest user level that may edit this param
        /// </summary>
        public UserLevel AccessLevel
        {
            get
            {
                return this._allowedLevel;
            }
            set
            {
                this._allowedLevel = value;
                // Applies the new limit at once against the current user level, enabling or
                // disabling the text box; SetAccessLevel stores the level without this check.
                this.CheckAccessLevel(this._access.GetUserLevel);
            }
        }

        public string MeasurementName
        {
            get
            {
                return this._measurementName;
            }

            set
            {
                this._measurementName = value;
                this.RaisePropertyChanged("MeasurementName");
            }
        }

        public string MeasurementValue
        {
            get
            {
                lock (this._lock)
                {
                    {
                        return this._measurementValue;
                    }
                }
            }

            set
            {
                lock (this._lock)
                {
                    // PropertyChanged is raised while the lock is held, so its handlers run inside
                    // the lock.
                    this._measurementValue = value;
                    this.RaisePropertyChanged("MeasurementValue");
                }
            }
        }

        /// <summary>
        /// Use this property to compare if the measurement value is equal to last written value[this is passed 
        /// to the ECU for write purpose]. If they are same no need to ask for the write activity
        /// </summary>
        public string OldValue
        {
            get
            {
                return _oldValue;
            }
            set
            {
                // Stored in invariant form: with Mantissa 2 and a culture using a comma, "1,5"
                // becomes "1.50". Text that does not parse is kept unchanged.
                _oldValue = GetInvariateCulture(value);
            }
        }

        /// <summary>
        /// Tool tip text to display
        /// </summary>
        public string ToolTipString
        {
            get
            {
                return _toolTip;
            }
            set
            {
                _toolTip = value;
            }
        }

        public bool ValidateMeasuredValue
        {
            get
            {
                return _validateMeasuredValue;
            }
            set
            {
                _validateMeasuredValue = value;
            }
        }
        public string GetParameterValue
        {
            get
            {
                // A null value gives an empty string here, while GetParameterCultureInvariantValue
                // gives null. Otherwise the conversion is the same as GetInvariateCulture.
                if (this.MeasurementValue != null)
                {
                    double val1;
                    if (double.TryParse(this.MeasurementValue, NumberStyles.Float, CultureInfo.CurrentCulture, out val1))
                    {
                        return val1.ToString(string.Format("F{0}", Mantissa), CultureInfo.InvariantCulture);
                    }
                    return this.MeasurementValue;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string GetParameterName
        {
            get
            {
                return this.Name;
            }
        }
        public Parameter GetParameterObject
        {
            get
            {
                // No Parameter is built for a null or empty value, so callers get null instead of
                // a Parameter with no value.
                if (!string.IsNullOrEmpty(this.GetParameterCultureInvariantValue))
                {
                    return new Parameter { Name = this.GetParameterName,Value=this.GetParameterCultureInvariantValue,Text=""};
                }
                else
                    return null;
            }
        }

        public string GetCaption
        {
            get
            {
                return this.ToolTipString;
            }
        }

        public string Error
        {
            get
            {
                return null;
            }
        }

        private string GetInvariateCulture(string value)
        {
            double val1;
            // Parses with the current culture and formats with the invariant one, rounded to
            // Mantissa decimals: with Mantissa 1 under a comma culture, "2,345" becomes "2.3".
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out val1))
            {
                return val1.ToString(string.Format("F{0}",Mantissa), CultureInfo.InvariantCulture);
            }
            return value;
        }


        #endregion

        public string GetParameterCultureInvariantValue
        {
            get
            {
                return GetInvariateCulture(MeasurementValue);
            }
        }
        
        public UserLevel GetAccessLevel
        {
            get
            {
                return this._allowedLevel;
            }
        }
        
        #region Private Methods
        
        /// <summary>
        /// IDataErrorInfo lookup. Only the MeasurementValue column is checked, and only when
        /// ValidateMeasuredValue is true. An empty string gives an error, a null or unparsable
        /// value gives none, and a parsed value outside Mindbl..Maxdbl gives the range message and
        /// also puts it on the tool tip.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // Acquire lock
                lock (this._lock)
                {
                    string result = string.Empty;
                    if (columnName == "MeasurementValue")
                    {

                        if (ValidateMeasuredValue)
                        {
                            if (this.MeasurementValue == "")
                            {
                                result = "Measurement Value can not be empty";
                            }
                            else
                            {
                                double myVal;
                                bool parsed = double.TryParse(this.MeasurementValue, NumberStyles.Float, CultureInfo.CurrentCulture, out myVal);
                                if (parsed)
                                {
                                    if (myVal < this.Mindbl || myVal > this.Maxdbl)
                                    {
                                        this.TextBox_Obj.ToolTip = this.outsideValueMsg;
                                        result = this.outsideValueMsg;
                                    }
                                    else
                                    {
                                        // Clears the tool tip only when it holds the range
                                        // message, so status texts set by the key handlers or
                                        // WriteResult survive a valid value.
                                        if ((this.TextBox_Obj.ToolTip != null) && (this.TextBox_Obj.ToolTip.Equals(this.outsideValueMsg)))
                                        {
                                            this.TextBox_Obj.ToolTip = string.Empty;
                                        }
                                    }
                                }

                                
                            }
                        }
                    }

                    return result;
                }
            }
        }


        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Tab, left Shift and Return only move the caret to the end; the value checks below
            // run for every other key.
            if(e.Key == Key.Tab || e.Key == Key.LeftShift || e.Key == Key.Return)
            {
                TextBox_Obj.CaretIndex = Int16.MaxValue;
                return;
            }
            // Do a value validity check
            if (this._measurementValue == null)
            {
                return;
            }

            // OldValue is invariant and the box text is culture-specific, so the old value is
            // converted before comparing. Equal text or equal numbers leave the color and tool tip
            // as they are.
            string val = GetCultureSpecific(this.OldValue);

            if (this.OldValue != null)
            {
                if (this._measurementValue.Equals(val, StringComparison.OrdinalIgnoreCase) || CompareDouble(this._measurementValue, val))
                {
                    return;
                }
            }

            double myOldValue;
            bool parsedOldValue = double.TryParse(this.OldValue, NumberStyles.Float, CultureInfo.InvariantCulture, out myOldValue);

                double myValue;
                bool parsed = double.TryParse(this._measurementValue, NumberStyles.Float, CultureInfo.CurrentCulture, out myValue);
            // Text that neither parses nor matches the partial-number pattern is replaced by the
            // old value. Empty text and partial input such as "-" are let through so typing can
            // continue.
            if (!parsed && !string.IsNullOrEmpty(this._measurementValue) && !IsApprovedString(this._measurementValue, true))
            {
                mylog.Debug("Invalid value reset to original"+this._measurementValue);
                UpdateWithCultureSpecific(OldValue);
                this.TextBackGroundColor = Brushes.White;
                this.TextBox_Obj.ToolTip = "Invalid value reset to original";
                return;
            }

            // A value numerically equal to OldValue needs no write, so the box goes back to white.
            if (myValue == myOldValue && parsed && parsedOldValue)
            {
                mylog.Debug("Same value as old "+myOldValue.ToString()+"new "+_measurementValue);
                this.TextBackGroundColor = Brushes.White;
                this.TextBox_Obj.ToolTip = "No new value to write";
                return;
            }

            // Any other change marks the box yellow until WriteResult or a reset changes it. The
            // key-down handler treats yellow as the pending state.
            this.TextBackGroundColor = Brushes.Yellow;
            this.TextBox_Obj.ToolTip = "Write Incomplete";
        }

        private bool CompareDouble(string nVal, string oVal)
        {
            double rVal1;
            // Both strings are parsed with the current culture; if either fails the result is
            // false, even for identical text.
            bool isValid1 = double.TryParse(nVal, NumberStyles.Float, CultureInfo.CurrentCulture, out rVal1);
            double rVal2;
            bool isValid2 = double.TryParse(oVal, NumberStyles.Float, CultureInfo.CurrentCulture, out rVal2);
            if (isValid1 && isValid2 && rVal1 == rVal2)
                return true;
            else
                return false;
        }
        
        private bool IsApprovedString(string measurementValue, bool allowNullString = true)
        {
            if (String.IsNullOrEmpty(measurementValue) && allowNullString)
            {
                return true;
            }

            var match = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Matches partial numbers with the current decimal separator. With a comma separator,
            // "-", "12", "12," and ",5" pass, while "1e5" and "12.5" fail.
            string pattern = string.Format(@"^(\-)*[0-9]*(?:\{0}[0-9]*)?$",match);
            if (Regex.Match(measurementValue, pattern, RegexOptions.IgnoreCase).Success)
            {
                return true;
            }
            return false;
        }

        #endregion
        public int Mantissa { get; set; }

        public string Min 
        {
            get
            {
                return _min;
            }
            set
            {
                _min = value;
            }
        }

        public string Max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }

        public double Mindbl
        {
            get
            {
                double val;
                // A null or unparsable Min leaves val at 0, so the lower limit becomes 0. The
                // result is rounded to two decimals: "3.14159" gives 3.14.
                double.TryParse(this.Min, NumberStyles.Float, CultureInfo.InvariantCulture, out val);

                return Math.Round(val, 2);
            }
        }

        public double Maxdbl
        {
            get
            {
                double val;
                // Same rule as Mindbl: a null or unparsable Max gives an upper limit of 0.
                double.TryParse(this.Max, NumberStyles.Float, CultureInfo.InvariantCulture, out val);
                return Math.Round(val, 2);
            }
        }

        public void UpdateValue(ref ArraySegment<byte> dataSegment)
        {
            // Converter must have been set through UpdateConverter or the property before raw data
            // arrives. The converted text is then formatted for display, and OldValue is not
            // changed here.
            this.UpdateWithCultureSpecific(this.Converter.EcuToUser(ref dataSegment, this.Mantissa));
        }

        public void UpdateConverter(IAbsConverter converter)
        {
            this.Converter = converter;
        }

        public void SetEnable(bool status)
        {
            // Queued on the UI thread without waiting, so callers on other threads return before
            // IsEnabled changes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.IsEnabled = status;
            }));
        }

        public bool IsValueValid(string val)
        {
            return true;
        }

        public void UpdateValueString(string value)
        {
            UpdateWithCultureSpecific(value);
            // Also records the value as the last confirmed one, trimmed and normalized by the
            // OldValue setter, so the key handlers treat it as unchanged. Null becomes an empty
            // string.
            this.OldValue = string.IsNullOrEmpty(value)? string.Empty: value.Trim();
        }

        public void WriteResult(bool result)
        {
            // Invoke waits for the UI thread, so the color, tool tip and OldValue are updated
            // before this method returns.
            Dispatcher.Invoke(new Action(() =>
            {
                if (result)
                {
                    // A successful write in any state other than Online or Offline leaves the
                    // color and tool tip unchanged, but still updates OldValue.
                    if (_access.DeviceState == CommunicationState.Online)
                    {
                        this.TextBackGroundColor = Brushes.LightGreen;
                        this.TextBox_Obj.ToolTip = "Write Successful";
                    }
                    else if(_access.DeviceState == CommunicationState.Offline)
                    {
                        this.TextBackGroundColor = Brushes.DarkOrange;
                        this.TextBox_Obj.ToolTip = "Offline Write Successful";
                    }
                    // The setter converts the shown culture-specific text to invariant form, so
                    // the written value becomes the reference for the next comparison. A failed
                    // write keeps the old reference.
                    this.OldValue = this.MeasurementValue;
                }
                else
                {
                    this.TextBackGroundColor = Brushes.Yellow;
                    this.TextBox_Obj.ToolTip = "Write failed try again";
                }
            }));

        }
#pragma warning disable 0067
            public event EventHandler WriteParameterFromUser;
        #pragma warning restore 0067
        public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
        {
        }

        private void CheckAccessLevel(RaceAbsLogic.AbsAccess.UserLevel level)
        {
            // Relies on the numeric order of UserLevel. A level below _allowedLevel disables only
            // the text box, not the whole control.
            if (level < this._allowedLevel)
            {
                this.TextBox_Obj.IsEnabled = false;
            }
            else
            {
                this.TextBox_Obj.IsEnabled = true;
            }
        }

        public void UpdateUserLevel(RaceAbsLogic.AbsAccess.UserLevel level)
        {
            // Re-applies the stored limit against the level passed in.
            CheckAccessLevel(level);
        }
        /// <summary>
        /// Allowed userlevel
        /// </summary>
        /// <param name="level"></param>
        public void SetAccessLevel(RaceAbsLogic.AbsAccess.UserLevel level)
        {
            // Stores the limit without touching the text box, unlike the AccessLevel setter; the
            // next UpdateUserLevel call applies it.
            this._allowedLevel = level;
        }

        public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
        {
            return true;
        }

        public void DumpMetatData()
        {
        }

        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
        }

        public void UpdateSubSubControls(MemoryObj objs, CancellationToken token)
        {
        }

        public void UpdateValue(List<MemoryObj> uplist)
        {
        }

        public void ClearDiagInfo()
        {
        }

        /// <summary>
        /// Every value is valid here (see IsValueValid), so the value is taken as it is.
        /// </summary>
        public string GetValidValue(string val)
        {
            return val;
        }

        public int LabelFont
        {
            get
            {
                return this._labelFont;
            }
            set
            {
                this._labelFont = value;
                this.RaisePropertyChanged("LabelFont");
            }
        }

        public int ValueFont
        {
            get
            {
                return this._valueFont;
            }
            set
            {
                this._valueFont = value;
                this.RaisePropertyChanged("ValueFont");
            }
        }

        public string GetCustomControlType()
        {
            return "FESTWERT";
        }

        public void UpdateOfflineValueString(string value, MemoryObj obj)
        {
            // Sets the shown text exactly as given, without the culture formatting of
            // UpdateWithCultureSpecific and without changing OldValue.
            this.MeasurementValue = value;
        }

        private void TextBox_Obj_KeyDown(object sender, KeyEventArgs e)
        {
            // The current color and tool tip are kept so the early exits below can restore them.
            var backUp = this.TextBackGroundColor;
            var toolTip = this.TextBox_Obj.ToolTip;

            double myOldValue;
            // OldValue is parsed as invariant and the box text as current culture, matching how
            // each one is stored.
            bool parsedOldValue = double.TryParse(this.OldValue, NumberStyles.Float, CultureInfo.InvariantCulture, out myOldValue);

            double myValue;
            bool parsed = double.TryParse(this._measurementValue, NumberStyles.Float, CultureInfo.CurrentCulture, out myValue);

            // Invalid text is replaced by the old value. The previous color is restored unless it
            // was yellow; in that case the box turns white because the pending edit is gone.
            if (!parsed && !string.IsNullOrEmpty(this._measurementValue) && !IsApprovedString(this._measurementValue, true))
            {
                UpdateWithCultureSpecific(OldValue);
                mylog.Debug("Parse failed :" + this._measurementValue);
                if (backUp != Brushes.Yellow)
                {
                    this.TextBackGroundColor = backUp;
                }
                else
                {
                    this.TextBackGroundColor = Brushes.White;
                }
                this.TextBox_Obj.ToolTip = toolTip;
                return;
            }

            // For the same number as OldValue, a yellow box turns white with a message and a
            // status log entry; any other appearance is kept.
            if (myValue == myOldValue && parsed && parsedOldValue)
            {
                mylog.Debug("Same value as old :" + myOldValue.ToString() + "new " + _measurementValue);
                mylog.Status("No new value to write");
                if (backUp != Brushes.Yellow)
                {
                    this.TextBackGroundColor = backUp;
                    this.TextBox_Obj.ToolTip = toolTip;
                    return;
                }
                this.TextBackGroundColor = Brushes.White;
                this.TextBox_Obj.ToolTip = "No new value to write";
                return;
            }

            // Only Return can lead to KeyEntered; for other keys the handler ends after the checks
            // above.
            if (e.Key == Key.Return)
            {
                // Checks the value already stored, not the new entry. For an Oem user, a stored
                // value outside the limits needs confirmation before it is replaced. An unparsable
                // old value counts as 0 here.
                if (myOldValue < Mindbl || myOldValue > Maxdbl)
                {
                    if (_access.GetUserLevel == UserLevel.Oem)
                    {
                        var result = MessageBox.Show(Application.Current.MainWindow, MeasurementName + " is outside the OEM application range, Are you sure you want to overwrite this value set by Ixdalin ?", "Parameter value outside range", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (result == MessageBoxResult.No)
                        {
                            if (this.OldValue != null)
                            {
                                this.TextBackGroundColor = Brushes.White;
                                this.TextBox_Obj.ToolTip = "Write a new value";
                                UpdateWithCultureSpecific(OldValue);
                            }
                            return;
                        }
                    }
                }

                // With ShowWarning set, confirming raises KeyEntered even when the text matches
                // OldValue, because the text comparison below runs only without the warning.
                // Declining restores OldValue.
                if (this.ShowWarning)
                {
                    var result = MessageBox.Show(Application.Current.MainWindow, this.MeasurementName+" "+this.WarningMessage, "Safety critical parameter", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        if (this.KeyEntered != null)
                        {
                            this.KeyEntered(this, e);
                        }
                    }
                    else
                    {
                        if (this.OldValue != null)
                        {
                            this.TextBackGroundColor = Brushes.White;
                            this.TextBox_Obj.ToolTip = "Write a new value";
                            UpdateWithCultureSpecific(OldValue);
                        }
                        return;
                    }
                }
                else if (this.OldValue != null && this._measurementValue.Equals(GetCultureSpecific(this.OldValue), StringComparison.OrdinalIgnoreCase))
                {
                    // Text equal to the culture-specific form of OldValue means there is nothing
                    // to write.
                    this.TextBackGroundColor = Brushes.White;
                    this.TextBox_Obj.ToolTip = "Write a new value";
                    mylog.Status("No new value to write!!" + this.OldValue + " new " + this._measurementValue);
                    return;
                }
                else if (this.KeyEntered != null)
                {
                    // All checks passed, so subscribers get the Return key event. The box keeps
                    // its color until WriteResult reports.
                    this.KeyEntered(this, e);
                }
            }
        }

        public void UpdateWithCultureSpecific(string value)
        {
            var suffix = string.Empty;
            var val = value;
            double rVal;

            try
            {
                // Splits off a trailing unit part, so "12.5 (bar)" gives "12.5" and "(bar)".
                // Contains guarantees IndexOf is at least 0, so Math.Max does not alter it.
                if (!string.IsNullOrEmpty(value) && value.Contains("("))
                {
                    val = value.Substring(0, Math.Max(value.IndexOf('('), 0)).Trim();
                    suffix = value.Substring(Math.Max(value.IndexOf('('), 0));
                }
            }
            catch (Exception ex)
            {
                mylog.Error(ex.Message, ex);
                val = value;
            }

            // Parses as invariant, allowing no exponent or thousands separators. With Mantissa 1
            // under a comma culture, "12.5 (bar)" is shown as "12,5 (bar)". Text that does not
            // parse is shown unchanged, suffix included.
            if (double.TryParse(val, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out rVal))
            {
                MeasurementValue = rVal.ToString(string.Format("F{0}", Mantissa), CultureInfo.CurrentCulture) + (!string.IsNullOrEmpty(suffix)? " "+suffix:string.Empty);
            }
            else
            {
                MeasurementValue = value;
            }
            // Invoke blocks until the UI thread has run this. When the box has focus, the caret is
            // moved to the end of the new text.
            Dispatcher.Invoke(() =>
            {
                if (TextBox_Obj.IsFocused)
                {
                    TextBox_Obj.CaretIndex = Int16.MaxValue;
                }
            });
        }

        public string GetCultureSpecific(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // Null or empty maps to "0", so comparisons against an unset OldValue compare with
                // zero.
                return "0";
            }

            double rVal;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out rVal))
            {
                // Converts invariant text to the current culture with Mantissa decimals, the
                // reverse of GetInvariateCulture: "1.5" with Mantissa 2 under a comma culture
                // becomes "1,50".
                return rVal.ToString(string.Format("F{0}", Mantissa), CultureInfo.CurrentCulture);
            }

            return value;
        }

        public bool VersionAllowed => this._versionAllowed;
        public IAbsConverter GetConverter => Converter;

        public void SetVersionEnabled(bool versionEnabled)
        {
            this._versionAllowed = versionEnabled;
        }
        public void ShowDisabledAppearance(bool disable)
        {

            mylog.Debug("disabled view implemented");
            // SetEnable queues its own BeginInvoke, so IsEnabled changes in a later dispatcher
            // pass than DisableVisibility.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (disable)
                {
                    SetEnable(false);
                    DisableVisibility = Visibility.Visible;
                }
                else
                {
                    SetEnable(true);
                    DisableVisibility = Visibility.Hidden;
                }
            }));
        }

        public void DisposeSubControls()
        {
            // Detaches the Unloaded handler and unregisters at once, so disposal does not have to
            // wait for the control to unload.
            Unloaded -= UserControlMeasurementValue_Unloaded;
            this._access.UnregisterObserver(this);
        }
    }
}
