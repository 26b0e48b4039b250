using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsViewMvvm.Interface;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// A characteristic curve (Kennlinie): one row of values, a text box for each point. The
    /// value is the points separated by spaces, in the invariant culture, as the converters
    /// and the DCM export write curves. A curve comes as a pair of controls, the X points in
    /// "name_X" and the values in "name_Y".
    /// </summary>
    public partial class UserControlKennlinea : UserControl, INotifyPropertyChanged, ISubUserControl, IRebuildObserver
    {
        private readonly AbsAccessManager _access = AbsAccessManager.Instance();
        private string _measurementName;
        private string _oldValue = string.Empty;
        private UserLevel _accessLevel;
        private int _columnCount;
        private bool _versionAllowed = true;

        public UserControlKennlinea()
        {
            InitializeComponent();
            ItemArray = new List<ArrayHolder> { new ArrayHolder { Values = new string[0] } };
            // The label binds to MeasurementName and ToolTipString.
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler WriteParameterFromUser;

        #region Properties

        /// <summary>The rows of the curve; the first holds the points as shown.</summary>
        public List<ArrayHolder> ItemArray { get; }

        /// <summary>The number of points shown until the unit's value arrives.</summary>
        public int ColumnCount
        {
            get { return _columnCount; }
            set
            {
                _columnCount = value;
                ShowValues(new string[value]);
            }
        }

        public string MeasurementName
        {
            get { return _measurementName; }
            set
            {
                _measurementName = value;
                RaisePropertyChanged("MeasurementName");
            }
        }

        public string ToolTipString { get; set; }

        /// <summary>The lowest value of a point, in the invariant culture; empty for none.</summary>
        public string Min { get; set; }

        /// <summary>The highest value of a point, in the invariant culture; empty for none.</summary>
        public string Max { get; set; }

        public string Unit { get; set; }

        public string DataType { get; set; }

        /// <summary>Decimals of the points.</summary>
        public int Mantissa { get; set; }

        /// <summary>A changed curve is written only after the user confirmed <see cref="WarningMessage"/>.</summary>
        public bool ShowWarning { get; set; }

        public string WarningMessage { get; set; }

        /// <summary>The lowest user level that may change the curve.</summary>
        public UserLevel AccessLevel
        {
            get { return _accessLevel; }
            set
            {
                _accessLevel = value;
                Values_Grid.IsEnabled = _access.GetUserLevel >= value;
            }
        }

        public IAbsConverter Converter { get; set; }

        #endregion

        #region ISubUserControl Members

        public UserLevel GetAccessLevel => _accessLevel;

        public string GetParameterName => Name;

        public Parameter GetParameterObject => new Parameter { Name = GetParameterName, Value = GetParameterValue, Text = MeasurementName };

        public string GetParameterValue => string.Join(" ", ItemArray[0].Values);

        public string GetParameterCultureInvariantValue => GetParameterValue;

        public string GetCaption => MeasurementName;

        public bool VersionAllowed => _versionAllowed;

        public void UpdateConverter(IAbsConverter converter)
        {
            Converter = converter;
        }

        public void UpdateSubSubControls(MemoryObj obj, CancellationToken token)
        {
        }

        public void UpdateValue(ref ArraySegment<byte> dataSegment)
        {
            UpdateValueString(Converter.EcuToUser(ref dataSegment, Mantissa));
        }

        public void UpdateValue(List<MemoryObj> uplist)
        {
        }

        public void SetEnable(bool status)
        {
            Dispatcher.BeginInvoke(new Action(() => IsEnabled = status));
        }

        /// <summary>
        /// Valid are as many numbers as the curve has points, each within Min and Max.
        /// </summary>
        public bool IsValueValid(string val)
        {
            string[] parts = SplitValues(val);
            int count = ItemArray[0].Values.Length;
            if (count > 0 && parts.Length != count)
            {
                return false;
            }

            return parts.All(part =>
            {
                double number;
                return double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                    && number >= Limit(Min, double.MinValue) && number <= Limit(Max, double.MaxValue);
            });
        }

        /// <summary>
        /// Each point is limited to Min and Max; a point that is no number throws, which aborts
        /// the import.
        /// </summary>
        public string GetValidValue(string val)
        {
            return string.Join(" ", SplitValues(val).Select(part =>
            {
                double number;
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    throw new InvalidOperationException("The value " + val + " for parameter " + GetParameterName + " cannot be applied" + Environment.NewLine + " Please fix the errors and import again.");
                }

                number = Math.Min(Math.Max(number, Limit(Min, double.MinValue)), Limit(Max, double.MaxValue));
                return number.ToString("F" + Mantissa, CultureInfo.InvariantCulture);
            }));
        }

        /// <summary>Shows the curve and takes it as the value last written.</summary>
        public void UpdateValueString(string value)
        {
            _oldValue = string.Join(" ", SplitValues(value));
            Dispatcher.BeginInvoke(new Action(() => ShowValues(SplitValues(value))));
        }

        public void WriteResult(bool result)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (result)
                {
                    if (_access.DeviceState == CommunicationState.Online)
                    {
                        SetBackground(Brushes.LightGreen, "Write Successful");
                    }
                    else if (_access.DeviceState == CommunicationState.Offline)
                    {
                        SetBackground(Brushes.DarkOrange, "Offline Write Successful");
                    }
                    _oldValue = GetParameterValue;
                }
                else
                {
                    SetBackground(Brushes.Yellow, "Write failed try again");
                }
            }));
        }

        /// <summary>The DCM block type of a curve.</summary>
        public string GetCustomControlType()
        {
            return "KENNLINIE";
        }

        public void UpdateOfflineValueString(string value, MemoryObj obj)
        {
            UpdateValueString(value);
            Dispatcher.BeginInvoke(new Action(() => SetBackground(Brushes.DarkOrange, "Offline Value")));
        }

        public void ResetProperties()
        {
            Dispatcher.BeginInvoke(new Action(() => SetBackground(Brushes.White, "")));
        }

        public void ClearDiagInfo()
        {
        }

        public void ShowDisabledAppearance(bool disable)
        {
            SetEnable(!disable);
        }

        public void SetVersionEnabled(bool versionEnabled)
        {
            _versionAllowed = versionEnabled;
        }

        #endregion

        /// <summary>The curve holds no subscriptions outside itself.</summary>
        public void DisposeSubControls()
        {
        }

        private static string[] SplitValues(string value)
        {
            return (value ?? string.Empty).Replace(',', '.').Split(new[] { ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static double Limit(string limit, double none)
        {
            double value;
            return double.TryParse(limit, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : none;
        }

        /// <summary>Puts the points into the first row and into the text boxes, one box a point.</summary>
        private void ShowValues(string[] values)
        {
            ItemArray[0].Values = values;
            if (Values_Grid.Children.Count != values.Length)
            {
                Values_Grid.Children.Clear();
                for (int i = 0; i < values.Length; i++)
                {
                    var box = new TextBox { TextAlignment = TextAlignment.Right };
                    box.KeyDown += Value_KeyDown;
                    Values_Grid.Children.Add(box);
                }
            }

            for (int i = 0; i < values.Length; i++)
            {
                ((TextBox)Values_Grid.Children[i]).Text = values[i];
            }
        }

        private void SetBackground(Brush brush, string toolTip)
        {
            foreach (TextBox box in Values_Grid.Children)
            {
                box.Background = brush;
            }
            Values_Grid.ToolTip = toolTip;
        }

        /// <summary>
        /// Return takes the points of the boxes: a valid, changed curve is written, anything else
        /// goes back to the points shown before.
        /// </summary>
        private void Value_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            string value = string.Join(" ", Values_Grid.Children.OfType<TextBox>().Select(box => box.Text.Trim().Replace(',', '.')));
            if (value == _oldValue)
            {
                return;
            }

            if (!IsValueValid(value) || (ShowWarning && MessageBox.Show(Application.Current.MainWindow, MeasurementName + " " + WarningMessage,
                "Safety critical parameter", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes))
            {
                ShowValues(ItemArray[0].Values);
                SetBackground(Brushes.White, "Write a new value");
                return;
            }

            ItemArray[0].Values = SplitValues(value);
            SetBackground(Brushes.Yellow, "Write Incomplete");
            WriteParameterFromUser?.Invoke(this, EventArgs.Empty);
        }

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
