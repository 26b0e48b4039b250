/*
 * Wraps one editable measurement field, MeasurementValueObj, as a parameter editor. The limits,
 * unit, warnings, access level and decimal count set here are kept locally and passed down to that
 * child. When the user confirms an entry, the key handler parses it by DataType ("Double", "Hex",
 * or anything else treated as a number). It then clamps the entry to Min/Max or reverts it to the
 * child's OldValue, and raises WriteParameterFromUser for accepted values. Raw byte data arrives
 * through UpdateValue and the converter set by UpdateConverter, while IsValueValid and
 * GetValidValue check or clamp text from other sources. SetMeasurementValue is the shared path
 * that updates both the shown text and OldValue, the revert target for later bad input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using RaceAbsViewMvvm.Interface;
using RaceAbsLogic.Converter;
using RaceAbsLogging;
using RaceAbsLogic.Response;
using RaceAbsLogic.AbsAccess;
using System.Windows.Input;
using System.Threading;
using RaceAbsLogic.Interfaces;
using System.Linq;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for UserControlParameter.xaml
    /// </summary>
    public partial class UserControlParameter : UserControl, INotifyPropertyChanged, ISubUserControl, IRebuildObserver
    {
        private string _min;
        private string _max;
        private string _unit;
        private bool _showWarning;
        private string _warningMessage;
        private UserLevel _accessLevel;
        /// <summary>
        /// Decimal places used for rounding and formatting. The default of 2 stays local: the child
        /// only receives a value once the Mantissa setter runs.
        /// </summary>
        private int _mantissa=2;
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler WriteParameterFromUser;
        /// <summary>
        /// Starts true, and only SetVersionEnabled changes it.
        /// </summary>
        private bool _versionAllowed=true;

        public UserControlParameter()
        {
            InitializeComponent();
            // Every confirmed edit in the child field is routed to MeasurementValueObj_KeyEntered;
            // DisposeSubControls removes this subscription.
            MeasurementValueObj.KeyEntered += MeasurementValueObj_KeyEntered;
            // Binding expressions in the XAML resolve against this control's own properties.
            DataContext = this;
        }

        /// <summary>
        /// Validates the child's current text by DataType after a key entry. For numbers,
        /// out-of-range input is replaced by the limit text and the event is still raised: with Min
        /// "0" and Max "100", entering "150" shows "100" and notifies. Unparseable text is reverted
        /// to OldValue without notifying.
        /// </summary>
        void MeasurementValueObj_KeyEntered(object sender, KeyEventArgs e)
        {
          
        
            switch (DataType)
            {
                case "Double":
                    double inputValue;
                    // The entry is parsed with the current culture, so under a comma-decimal
                    // culture "3,5" is 3.5. Mindbl and Maxdbl, by contrast, come from invariant
                    // text.
                    if (double.TryParse(MeasurementValueObj.MeasurementValue, NumberStyles.Float, CultureInfo.CurrentCulture, out inputValue))
                    {
                        if (inputValue < Mindbl)
                        {
                            // Min is shown exactly as stored, and SetMeasurementValue also makes
                            // it the new OldValue.
                            SetMeasurementValue = Min;
                        }
                        else if (inputValue > Maxdbl)
                        {
                            SetMeasurementValue = Max;
                        }
                        // Raised for in-range and clamped values alike; only unparseable text
                        // skips it.
                        RaiseParameterModified();
                    }

                    else
                        SetMeasurementValue = MeasurementValueObj.OldValue;
                    break;
                case "Hex":
                    // A leading minus is rejected outright, because the hyphens removed below are
                    // treated as grouping separators, not as a sign. The text goes back to
                    // OldValue.
                    if (MeasurementValueObj.MeasurementValue.StartsWith("-"))
                        MeasurementValueObj.UpdateWithCultureSpecific(MeasurementValueObj.OldValue);
                    else
                    {
                        int hexVal;
                        // Hyphens are stripped so grouped text parses, e.g. "00-50-03-3A" becomes
                        // "0050033A". More than eight significant hex digits overflow int, so
                        // TryParse fails and the text is reverted.
                        if (int.TryParse((MeasurementValueObj.MeasurementValue.Trim().Replace("-", "")), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out hexVal))
                        {
                            // Min and Max are read as base-16 strings here. An out-of-range entry
                            // is replaced by the limit in hyphen-grouped form: Max "00FF" with
                            // entry "01-00" (256) shows "00-FF". No event is raised in these two
                            // branches.
                            if (hexVal > Convert.ToInt32(Max, 16))
                            {
                                SetMeasurementValue = GetHexDisplayFormat(Max);
                            }

                            else if (hexVal < Convert.ToInt32(Min, 16))
                            {
                                SetMeasurementValue = GetHexDisplayFormat(Min); ;
                            }

                            else
                            {
                                // Only an accepted in-range hex entry is recorded as the new
                                // revert target before notifying.
                                MeasurementValueObj.OldValue = MeasurementValueObj.MeasurementValue.Trim();
                                RaiseParameterModified();
                            }
                        }
                        else
                        {
                            MeasurementValueObj.UpdateWithCultureSpecific(MeasurementValueObj.OldValue);
                        }
                    }
                    break;
                // Any other DataType, including null, gets the same numeric handling as "Double".
                default:
                    double dVal;
                    if (double.TryParse(MeasurementValueObj.MeasurementValue, NumberStyles.Float, CultureInfo.CurrentCulture, out dVal))
                    {
                        if (dVal < Mindbl)
                        {
                            SetMeasurementValue = Min;
                        }
                        else if (dVal > Maxdbl)
                        {
                            SetMeasurementValue = Max;
                        }
                        RaiseParameterModified();
                    }
                    else
                        SetMeasurementValue = MeasurementValueObj.OldValue;
                    break;

            }
        }


        #region IUpdateSubControl Members


        /// <summary>
        /// Undoes the offline marking set by UpdateOfflineValueString. BeginInvoke queues the
        /// change on the UI thread and returns at once, so this may be called from a worker thread.
        /// </summary>
        public void ResetProperties()
        {
            this.Dispatcher.BeginInvoke(new Action(() => {
                // Color reset
                MeasurementValueObj.TextBackGroundColor = Brushes.White;
                MeasurementValueObj.TextBox_Obj.ToolTip = "";
            }), new object[] { });
        }

        #endregion

        #region ISubUserControl Members

        private void RaiseParameterModified()
        {
            if (WriteParameterFromUser != null)
            {
                WriteParameterFromUser(this, new EventArgs());
            }
        }
        /// <summary>
        /// Insert a hyphen after each pair of characters to make the value easy to read
        /// e.g, 0050033A-> 00-50-03-3A
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        private string GetHexDisplayFormat(string hex)
        {
            // With odd-length input the last group is a single character, e.g. "ABC" gives "AB-C".
            return string.Join("-", SplitParts(hex, 2));
        }



        public bool ShowWarning
        {
            get { return _showWarning; }
            // Like WarningMessage, AccessLevel and Mantissa below, this keeps a local copy for the
            // getter and forwards the value to the child field.
            set { _showWarning = value; MeasurementValueObj.ShowWarning = value; }
        }

        public string WarningMessage
        {
            get { return _warningMessage; }
            set { _warningMessage = value; MeasurementValueObj.WarningMessage = value; }
        }

        public UserLevel AccessLevel
        {
            get { return _accessLevel; }
            set { _accessLevel = value; MeasurementValueObj.AccessLevel = value; }
        }


        public int Mantissa
        {
            get { return _mantissa; }

            set { _mantissa = value; MeasurementValueObj.Mantissa = value; }
        }

        /// <summary>
        /// Split string to substring for specified lengths
        /// eg. SplitParts("ABCDEF00", 2) returns "AB","CD","EF","00"
        /// </summary>
        /// <param name="str"> String to split</param>
        /// <param name="partLength"> Character length for each substring</param>
        /// <returns></returns>
        public static IEnumerable<string> SplitParts(string str, int partLength)
        {
            // Because SplitParts is an iterator, these argument checks run only when the result is
            // first enumerated, not when the method is called.
            if (str == null)
                throw new ArgumentNullException("s");
            if (partLength <= 0)
                throw new ArgumentException("Part length has to be positive.", "partLength");
            // The last part is shorter when the length is not a multiple of partLength, and an
            // empty string yields no parts.
            for (var i = 0; i < str.Length; i += partLength)
                yield return str.Substring(i, Math.Min(partLength, str.Length - i));
        }

        #endregion

        #region ISubControl Members

        public IAbsConverter Converter { get; set; }

        public UserLevel GetAccessLevel
        {
            get { return MeasurementValueObj.GetAccessLevel; }
        }

        /// <summary>
        /// Parses in the current culture and returns invariant text with Mantissa decimals. For
        /// example, "3,14159" under a comma culture with Mantissa 2 gives "3.14". Hex and
        /// unparseable text are returned unchanged, and null gives an empty string.
        /// </summary>
        public string GetParameterValue
        {
            get
            {
                if (MeasurementValueObj.MeasurementValue != null)
                {
                    double result;
                    if (DataType != "Hex" && double.TryParse(MeasurementValueObj.MeasurementValue, NumberStyles.Float, CultureInfo.CurrentCulture, out result))
                        return result.ToString(string.Format("F{0}", Mantissa), CultureInfo.InvariantCulture);
                    else
                        return MeasurementValueObj.MeasurementValue;
                }

                else
                    return string.Empty;
            }
        }

        public string DataType { get; set; }

        /// <summary>
        /// Copying the handler to a local means an unsubscribe on another thread between the null
        /// check and the call cannot lead to invoking null.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// Builds the range label from the current values on every read. With no unit or "no unit"
        /// it shows just the rounded bounds, and a "Hex" unit shows Min and Max unrounded. Any
        /// other unit is appended: Min "-1.234", Max "250", Mantissa 2 and unit "bar" give
        /// "[-1.23...250](bar)" in a point-decimal culture.
        /// </summary>
        public string MeasurementLimit
        {
            get
            {
                if (_unit == null || _unit.Equals("no unit", StringComparison.OrdinalIgnoreCase))
                    return string.Format("[{0:}...{1}]", MinRound.ToString(CultureInfo.CurrentCulture), MaxRound.ToString(CultureInfo.CurrentCulture));
                else if (_unit.Equals("Hex", StringComparison.OrdinalIgnoreCase))
                    return string.Format("[{0}...{1}]({2})", Min, Max, _unit);
                else
                    return string.Format("[{0}...{1}]({2})", MinRound.ToString(CultureInfo.CurrentCulture), MaxRound.ToString(CultureInfo.CurrentCulture), _unit);
            }
        }

        public string MinRound
        {
            // Math.Round uses round-half-to-even by default, and ToString() formats with the
            // current culture.
            get { return Math.Round(Mindbl, Mantissa).ToString(); }
        }

        public string MaxRound
        {
            get { return Math.Round(Maxdbl, Mantissa).ToString(); }
        }

        public string Min
        {
            get
            {
                return _min;
            }
            set
            {
                // The value is pushed to the child first, then stored. Min stays text here and is
                // read as an invariant number by Mindbl, or as base-16 by the hex paths.
                MeasurementValueObj.Min = value;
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
                // Same forwarding as Min.
                MeasurementValueObj.Max = value;
                _max = value;

            }
        }

        /// <summary>
        /// A missing or non-numeric Min makes TryParse yield 0, so the lower limit becomes 0. For
        /// example, "abc" or the comma form "1,5" both give Mindbl 0, because Float does not allow
        /// thousands separators.
        /// </summary>
        public double Mindbl
        {
            get
            {
                double result;
                double.TryParse(Min, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
                return result;
            }
        }
        /// <summary>
        /// Same invariant parse as Mindbl, also falling back to 0 when the parse fails.
        /// </summary>
        public double Maxdbl
        {
            get
            {
                double result;
                double.TryParse(Max, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
                return result;
            }
        }

        /// <summary>
        /// No change notification is raised here; MeasurementLimit reads _unit each time it is
        /// evaluated.
        /// </summary>
        public string Unit
        {
            get
            {
                return _unit;
            }
            set
            {
                _unit = value;

            }
        }

        public IAbsConverter GetConverter
        {
            get { return this.Converter; }
        }

        public string SetToolTip
        {
            set { MeasurementValueObj.ToolTipString = value; }
        }

        /// <summary>
        /// Unlike GetParameterValue, this ignores DataType and parse failures. Text that does not
        /// parse as a decimal number, and null text, come out as zero, e.g. "0.00" with Mantissa 2.
        /// </summary>
        public string GetParameterCultureInvariantValue
        {
            get
            {
                double result;
                double.TryParse(MeasurementValueObj.MeasurementValue, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
                return result.ToString(string.Format("F{0}", Mantissa), CultureInfo.InvariantCulture);
            }
        }

        public void UpdateValue(ref ArraySegment<Byte> dataSegment)
        {
            // Converter must be assigned, through UpdateConverter or the Converter property,
            // before this is called. The converted text also becomes OldValue.
            SetMeasurementValue = this.Converter.EcuToUser(ref dataSegment, Mantissa);
        }

        public void UpdateConverter(IAbsConverter converter)
        {
            this.Converter = converter;
        }

        public void UpdateSubSubControls(MemoryObj objs, CancellationToken token)
        {
        }

        public void Update(string parameter)
        {
        }


        public string SetDisplayName
        {
            set { MeasurementValueObj.MeasurementName = value; }
        }

        /// <summary>
        /// Write-only path shared by the key handler, byte updates and offline values. value must
        /// not be null since it is trimmed. OldValue keeps the trimmed text, while the display
        /// receives the culture-specific form.
        /// </summary>
        public string SetMeasurementValue
        {
            set
            {
                //update dispay text according selected language 
                MeasurementValueObj.UpdateWithCultureSpecific(value);
                MeasurementValueObj.OldValue = value.Trim();
            }
        }

        /// <summary>
        /// Marks the value with an orange background and an "Offline Value" tooltip until
        /// ResetProperties clears them. Unlike ResetProperties it touches the UI directly, so it
        /// must run on the UI thread.
        /// </summary>
        public void UpdateOfflineValueString(string value, MemoryObj obj)
        {
            SetMeasurementValue = value;
            MeasurementValueObj.TextBackGroundColor = Brushes.DarkOrange;
            MeasurementValueObj.TextBox_Obj.ToolTip = "Offline Value";
        }

        public string GetParameterName
        {
            get { return this.Name; }
        }

        /// <summary>
        /// Takes the child's Parameter and overwrites its Name with this control's Name; a null
        /// from the child is passed through unchanged.
        /// </summary>
        public Parameter GetParameterObject
        {
            get
            {
                Parameter p = MeasurementValueObj.GetParameterObject;
                if (p!=null)                    
                    p.Name = GetParameterName;
                return p;
            }
        }

        public string GetCaption { get { return MeasurementValueObj.GetCaption; } }

        public void SetEnable(bool status)
        {
            // Invoke blocks the caller until the UI thread has applied the change, unlike the
            // BeginInvoke calls in ResetProperties and WriteResult.
            this.Dispatcher.Invoke(new Action(() => this.IsEnabled = status));
        }

        /// <summary>
        /// Checks text without changing the display. Commas become points and the text is parsed
        /// invariantly, so "3,5" is 3.5 in any culture, but grouped input such as "1,000.5" becomes
        /// "1.000.5" and fails.
        /// </summary>
        public bool IsValueValid(string val)
        {
            val = val.Replace(",", ".");
            switch (DataType)
            {
                case "Double":
                    double inputValue;
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out inputValue))
                    {
                        // A value counts as too small only if it is below both the exact and the
                        // rounded minimum. With Min "0.004" and child Mantissa 2 the rounded
                        // minimum is 0.00, so 0 is accepted. Rounding uses the child's Mantissa,
                        // not this control's field.
                        if ((inputValue < Mindbl) && (inputValue < Math.Round(Mindbl, MeasurementValueObj.Mantissa)))
                        {
                            return false;
                        }
                        else if ((inputValue > Maxdbl) && (inputValue > Math.Round(Maxdbl, MeasurementValueObj.Mantissa)))
                        {
                            return false;
                        }
                        return true;
                    }

                    else
                        return false;

                // Same hex rules as the key handler, and the comma replacement above applies here
                // too.
                case "Hex":
                    if (val.StartsWith("-"))
                        return false;
                    else
                    {
                        int hexVal;
                        if (int.TryParse((val.Trim().Replace("-", "")), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out hexVal))
                        {
                            if (hexVal > Convert.ToInt32(Max, 16))
                            {
                                return false;
                            }

                            else if (hexVal < Convert.ToInt32(Min, 16))
                            {
                                return false;
                            }

                            else
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }

                // Unlike the key handler, any DataType other than "Double" or "Hex" is rejected.
                default:
                    return false;

            }
        }

        public void UpdateValueString(string value)
        {
            SetMeasurementValue = value;
        }
        public void WriteResult(bool result)
        {
            // Forwarded to the UI thread asynchronously, so callers on other threads do not wait.
            Dispatcher.BeginInvoke(new Action(() => {
                MeasurementValueObj.WriteResult(result);
            }), new object[] { });
        }

        public void SetAccessLevel(UserLevel level)
        {
            MeasurementValueObj.SetAccessLevel(level);
        }

        public string GetCustomControlType()
        {
            // Fixed type tag for this kind of control.
            return "FESTWERT";
        }

        #endregion

        public void UpdateValue(List<MemoryObj> uplist)
        {
        }

        public void UpdateWithCultureSpecific(string value)
        {
        }

        public void ClearDiagInfo()
        {
        }

        public bool VersionAllowed { get { return _versionAllowed; } }

        public void SetVersionEnabled(bool versionEnabled)
        {
            _versionAllowed = versionEnabled;
        }

        public void ShowDisabledAppearance(bool disable)
        {

        }

        public void DisposeSubControls()
        {
            // After unsubscribing, key entries in the child no longer raise
            // WriteParameterFromUser.
            MeasurementValueObj.KeyEntered -= MeasurementValueObj_KeyEntered;
            MeasurementValueObj.DisposeSubControls();
        }

        /// <summary>
        /// Returns text clamped to the limits instead of a yes/no answer, and throws when the text
        /// cannot be parsed. For doubles the result is the rounded bound in current-culture form:
        /// Max "99.999" with child Mantissa 2 and input "150" returns "100".
        /// </summary>
        public string GetValidValue(string val)
        {
            val = val.Replace(",", ".");
            switch (DataType)
            {
                case "Double":
                    double inputValue;
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out inputValue))
                    {
                        double validValue;
                        if ((inputValue < Mindbl) && (inputValue < Math.Round(Mindbl, MeasurementValueObj.Mantissa)))
                        {
                            validValue = Math.Round(Mindbl, MeasurementValueObj.Mantissa);
                        }
                        else if ((inputValue > Maxdbl) && (inputValue > Math.Round(Maxdbl, MeasurementValueObj.Mantissa)))
                        {
                            validValue = Math.Round(Maxdbl, MeasurementValueObj.Mantissa);
                        }
                        else
                        {
                            validValue = inputValue;
                        }
                        return validValue.ToString(CultureInfo.CurrentCulture);
                    }
                    else
                        throw new Exception(GetParameterName + " has an invalid value, please review the XML file and try again.");

                case "Hex":
                    // A leading minus is passed back unchanged here, while IsValueValid rejects
                    // it.
                    if (val.StartsWith("-"))
                        return val;
                    else
                    {
                        int hexVal;
                        if (int.TryParse((val.Trim().Replace("-", "")), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out hexVal))
                        {
                            // Out-of-range hex returns the raw Max or Min string, not the
                            // hyphen-grouped form used by the key handler.
                            if (hexVal > Convert.ToInt32(Max, 16))
                            {
                                return Max;
                            } 
                            else if (hexVal < Convert.ToInt32(Min, 16)) 
                            { 
                                return Min; 
                            }
                            else 
                            { 
                                // In-range text is returned with commas already replaced by
                                // points.
                                return val;
                            }
                        }
                        else
                        {
                            throw new Exception(MeasurementValueObj.GetParameterName + " has a invalid value, please review the XML file and try again."); 

                        }
                    }
                // Other DataTypes are returned unchecked, apart from the comma replacement.
                default:
                    return val;
            }
        }
    }
}
