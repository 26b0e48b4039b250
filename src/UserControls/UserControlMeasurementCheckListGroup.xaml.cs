/*
 * Edits one byte through a list of checkboxes, each item a VAFDisplayArgs that owns the bits in
 * its VAF_ID. Values coming in from a device read, an offline string or hex text all pass through
 * UpdateValueinControl, which stores ComputedByte and sets each item's IsChecked from its bits
 * while readOnGoing mutes the change handler. A user toggle reaches CheckBox_PropertyChanged,
 * which sets or clears that item's bits, checks the result against MAXCheckValue and raises
 * WriteParameterFromUser if the byte changed. The byte is read back as two hex digits; user level
 * and device software version decide what is enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RaceAbsLogging;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogic.VAF;
using RaceAbsViewMvvm.Interface;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// CheckBox related VAF implementation
    /// </summary>
    public partial class UserControlMeasurementCheckListGroup : UserControl, INotifyPropertyChanged, ISubUserControl, IObserver, IRebuildObserver
    {
        #region Constructor VAF 
        /// <summary>
        /// Constructor
        /// </summary>
        public UserControlMeasurementCheckListGroup()
        {
            InitializeComponent();
            _access = AbsAccessManager.Instance();
        }

        #endregion

        #region Private Member

        Dictionary<string, ISubUserControl> _controlDictionary = new Dictionary<string, ISubUserControl>();
        /// <summary>
        /// Highest byte value accepted; 123 is 0x7B in hex.
        /// </summary>
        private const int MAXCheckValue = 123;

        /// <summary>
        /// Byte currently shown by the checkboxes; GetParameterValue formats it and user toggles
        /// start from it.
        /// </summary>
        private byte ComputedByte;
        private string _measurementName;
        RaceAbsLogging.Logger mylog = Logger.GetLogger();

        private AbsAccessManager _access;
        private UserLevel _allowedLevel;
        /// <summary>
        /// True only while UpdateValueinControl sets IsChecked, so the resulting change events are
        /// not taken as user edits.
        /// </summary>
        private bool readOnGoing;
        #endregion

        #region Public Methods

        /// <summary>
        /// Every loop in this class skips items that are not VAFDisplayArgs, so only those take
        /// part in the byte.
        /// </summary>
        public void AddCheckListGroup(ObservableCollection<object> checkList)
        {
            VAFListBox.ItemsSource = checkList;
        }
        #endregion

        /// <summary>
        /// The list is enabled only when the given level is at least the required _allowedLevel.
        /// </summary>
        void CheckAccessLevel(UserLevel level)
        {
            if (level < _allowedLevel)
                VAFListBox.IsEnabled = false;
            else
                VAFListBox.IsEnabled = true;
        }

        #region ISubUserControl Members

        public void UpdateUserLevel(UserLevel level)
        {
            CheckAccessLevel(level);
        }

        public bool ShowWarning
        {
            get;
            set;
        }

        public string WarningMessage
        {
            get;
            set;
        }

        public UserLevel AccessLevel
        {
            get
            {
                return _allowedLevel;
            }
            set
            {
                _allowedLevel = value;
                // Setting the required level at once re-evaluates it against the current user's
                // level.
                CheckAccessLevel(_access.GetUserLevel);
            }
        }

        #endregion
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler eh = PropertyChanged;
            if (eh != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                eh(this, e);
            }

        }

        #region Public Properties
        public string MeasurementName
        {
            get { return _measurementName; }
            set
            {
                _measurementName = value;
                RaisePropertyChanged("MeasurementName");
            }
        }

        #endregion

        #region ISubUserControl Members

        public string GetParameterValue
        {
            // return bit pattern VAF
            get
            {
                // "X2" gives two uppercase hex digits, e.g. 10 becomes "0A".
                return ComputedByte.ToString("X2");
            }
        }

        #region Implements IParameterGroup - LOI 1015
        public string GetParameterName
        {
            get { return this.Name; }
        }

        public Parameter GetParameterObject
        {
            get
            {
                if (!string.IsNullOrEmpty(GetParameterValue))
                {
                    // The parameter is named after the control's Name.
                    return new Parameter()
                    {
                        Name = GetParameterName,
                        Value = GetParameterValue,
                        Text = "VAF Check box",
                    };
                }
                else
                {
                    return null;
                }
            }
        }
        #endregion

        #endregion
        #region ISubUserControl Members


        /// <summary>
        /// A new delegate for the same method and target removes the one added in
        /// VAFListBox_Loaded.
        /// </summary>
        public void DisposeSubControls()
        {
            foreach (object results in VAFListBox.Items)
            {
                VAFDisplayArgs args = results as VAFDisplayArgs;
                if (args != null)
                {
                    args.PropertyChanged -= new PropertyChangedEventHandler(CheckBox_PropertyChanged);
                }
            }
        }

        #endregion

        #region ISubUserControl Members

        public void ResetProperties()
        {
            // Posted to the dispatcher so it can be called from any thread.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                VAFListBox.Background = Brushes.White;
                this.ToolTip = "";
            }));
        }

        #endregion
        #region ISubUserControl Members

        public void SetVersionEnabled(bool versionEnabled)
        {
            // Only acts while the device is online; offline, items keep their state. An item
            // needing a newer version than the device has becomes enabled as !versionEnabled, so
            // passing true disables it; other items are enabled.
            foreach (object results in VAFListBox.ItemsSource)
            {
                VAFDisplayArgs args = results as VAFDisplayArgs;

                if (args != null && _access.DeviceState == CommunicationState.Online)
                {
                    if (_access.CurrentDeviceVersion < args.GetSupportSoftwareVersion)
                        args.IsEnabled = !versionEnabled;
                    else
                        args.IsEnabled = true;
                }
            }
        }

        #endregion

        #region ISubUserControl Members

        public IAbsConverter Converter
        {
            get;
            set;
        }

        public IAbsConverter GetConverter
        {
            get { return Converter; }
        }
        #endregion

        #region ISubUserControl Members

        public void UpdateConverter(IAbsConverter converter)
        {
            Converter = converter;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler WriteParameterFromUser;

        #endregion

        public void UpdateOfflineValueString(string value, MemoryObj obj)
        {
            // An empty value becomes "0", which unchecks every item; DarkOrange marks the list as
            // holding an offline value.
            if (string.IsNullOrEmpty(value))
                value = "0";

            VAFListBox.Background = Brushes.DarkOrange;

            // byte.Parse throws on text that is not hex or is above FF.
            byte updatevalue = byte.Parse(value, System.Globalization.NumberStyles.HexNumber);
            UpdateValueinControl(updatevalue);
        }

        public void UpdateValue(ref ArraySegment<byte> dataSegment)
        {
            // Only the first byte of the segment is used.
            byte value = dataSegment.Array[dataSegment.Offset];
            UpdateValueinControl(value);
        }

        void UpdateValueinControl(byte output)
        {
            try
            {
                // Set before any IsChecked change and cleared in finally, so the handler is muted
                // even if an item throws.
                readOnGoing = true;
                // The user control value is update from outside, perhaps a "Reset all control btn"
                ComputedByte = output;

                mylog.Trace("Read value  VAF 0" + output.ToString(), "UpdateValueinControl", 259);
                foreach (object result in VAFListBox.ItemsSource)
                {
                    VAFDisplayArgs args = result as VAFDisplayArgs;
                    if (args != null)
                    {
                        // An item is checked when any of its bits is set: VAF_ID 0x06 with value
                        // 0x02 gives checked.
                        args.IsChecked = ((output & args.VAF_ID) > 0);
                    }
                }
            }
            finally
            {
                readOnGoing = false;
            }
        }

        public void WriteResult(bool result)
        {
            // Invoke blocks the caller until the UI is updated: green when online, orange when
            // offline, no change in any other state.
            Dispatcher.Invoke(new System.Action(() =>
            {
                if (_access.DeviceState == CommunicationState.Online)
                {
                    VAFListBox.Background = Brushes.LightGreen;
                    this.ToolTip = "Write Successful";
                }
                else if (_access.DeviceState == CommunicationState.Offline)
                {
                    VAFListBox.Background = Brushes.DarkOrange;
                    this.ToolTip = "Offline Write Successful";
                }
            }));
        }

        #region ISubUserControl Members

        public UserLevel GetAccessLevel
        {
            get { return _allowedLevel; }
        }

        public string GetCaption
        {
            get { return MeasurementName; }
        }

        public string GetParameterCultureInvariantValue
        {
            get { return GetParameterValue; }
        }

        /// <summary>
        /// The items carry the software versions they need (see SetVersionEnabled); the group
        /// itself is shown for every version.
        /// </summary>
        public bool VersionAllowed
        {
            get { return true; }
        }

        public string GetCustomControlType()
        {
            return "FESTWERT";
        }

        /// <summary>
        /// A valid value is a byte in hex, e.g. "2A", no greater than MAXCheckValue.
        /// </summary>
        public bool IsValueValid(string val)
        {
            byte value;
            // "7B" is valid; "7C" is above the maximum and "G1" is not hex, so both are invalid.
            return byte.TryParse(val, System.Globalization.NumberStyles.HexNumber, null, out value) && value <= MAXCheckValue;
        }

        /// <summary>
        /// A hex byte above MAXCheckValue is limited to it; anything else that is no hex byte
        /// throws, which aborts the import.
        /// </summary>
        public string GetValidValue(string val)
        {
            byte value;
            if (byte.TryParse(val, System.Globalization.NumberStyles.HexNumber, null, out value))
            {
                // "FF" is limited to "7B"; "1A" stays "1A".
                return Math.Min(value, (byte)MAXCheckValue).ToString("X2");
            }
            throw new InvalidOperationException("The value " + val + " for parameter " + this.GetParameterName + " cannot be applied" + Environment.NewLine + " Please fix the errors and import again.");
        }

        public void UpdateValueString(string value)
        {
            // No range check here; non-hex text throws from byte.Parse.
            UpdateValueinControl(byte.Parse(value, System.Globalization.NumberStyles.HexNumber));
        }

        public void SetEnable(bool status)
        {
            Dispatcher.BeginInvoke(new Action(() => this.IsEnabled = status));
        }

        public void ShowDisabledAppearance(bool disable)
        {
        }

        public void UpdateSubSubControls(MemoryObj objs, System.Threading.CancellationToken token)
        {
        }

        public void UpdateValue(List<MemoryObj> uplist)
        {
        }

        public void ClearDiagInfo()
        {
        }

        #endregion

        #region IObserver Members

        public void UpdateObserver(System.Threading.CancellationTokenSource src, bool resetColor = true)
        {
        }

        public void TabGotFocusObserver(System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
        }

        public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
        {
            return true;
        }

        public void DumpMetatData()
        {
        }

        #endregion

        /// <summary>
        /// Removing before adding keeps repeated Loaded events from attaching the handler twice.
        /// </summary>
        private void VAFListBox_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (object result in VAFListBox.Items)
            {
                VAFDisplayArgs args = result as VAFDisplayArgs;
                if (args != null)
                {
                    args.PropertyChanged -= new PropertyChangedEventHandler(CheckBox_PropertyChanged);
                    args.PropertyChanged += new PropertyChangedEventHandler(CheckBox_PropertyChanged);
                }
            }
        }

        void CheckBox_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "IsChecked")
                {
                    // Reading the value generates bit changed events for all checkboxes.
                    if (readOnGoing)
                    {
                        // Changes made by UpdateValueinControl are ignored here, so a read never
                        // triggers a write.
                        return;
                    }

                    VAFDisplayArgs results = sender as VAFDisplayArgs;
                    if (results != null)
                    {
                        byte buffer = ComputedByte;
                        if (results.IsChecked)
                        {
                            // Checked before the OR, so with a byte already at or above the
                            // maximum no further box can be checked. With 0x7B as maximum, 0x03
                            // plus VAF_ID 0x78 gives 0x7B and passes; 0x03 plus 0x80 gives 0x83
                            // and throws below.
                            if (buffer >= MAXCheckValue)
                                throw new Exception("Computed VAF byte is already at MAX VAF");

                            buffer |= results.VAF_ID;
                            mylog.Trace("is checked " + buffer.ToString() + " " + results.VAF_Name, "CheckBox_PropertyChanged", 355);

                            if (buffer > MAXCheckValue)
                                throw new Exception("Computed VAF byte is greater than MAX VAF");
                        }
                        else if (!results.IsChecked)
                        {
                            // Clears the item's bits, set or not: 0x05 without 0x04 gives 0x01,
                            // and 0x01 without 0x06 stays 0x01.
                            buffer &= (byte)~results.VAF_ID;
                            mylog.Trace("is not checked " + buffer.ToString() + " " + results.VAF_Name, "CheckBox_PropertyChanged", 362);
                            if (buffer > MAXCheckValue)
                                throw new Exception("Computed VAF byte is greater than MAX VAF");
                        }

                        if (buffer > MAXCheckValue)
                            throw new Exception("Computed VAF byte is greater than MAX VAF");

                        // The write is raised only when the byte actually changes, so checking an
                        // item whose bits are already set raises nothing.
                        if (ComputedByte != buffer)
                        {
                            ComputedByte = buffer;
                            if (WriteParameterFromUser != null)
                            {
                                WriteParameterFromUser(this, new RoutedEventArgs());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the range checks leaves ComputedByte unchanged and raises no
                // write. After the binding's update the checkboxes are set back to ComputedByte
                // and the user is told why. Nothing propagates to the binding.
                mylog.Error(ex.Message, "CheckBox_PropertyChanged", 383);
                // Posted so the reset runs after the current change has finished rather than
                // inside it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateValueinControl(ComputedByte);
                    MessageBox.Show(ex.Message, MeasurementName, MessageBoxButton.OK, MessageBoxImage.Warning);
                }));
            }
        }
    }
}
