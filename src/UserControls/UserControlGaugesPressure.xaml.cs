/*
 * Shows a pressure reading as a gauge needle bound to NeedleValue through the XAML, with a
 * settable Unit string alongside. Live bytes are decoded to text by the assigned converter and
 * then parsed with invariant culture into a double. Text that fails to parse is logged and sets
 * the needle to zero. Unlike the plain gauge, enabling is queued on the control's dispatcher, so
 * it can be requested from any thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RaceAbsLogging;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Response;
using RaceAbsViewMvvm.Interface;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for UserControlGaugesPressure.xaml
    /// </summary>
    public partial class UserControlGaugesPressure : UserControl, INotifyPropertyChanged, ISubUserControl
    {
        private double _needleValue;
        private Logger mylog = Logger.GetLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="UserControlGaugesPressure" /> class.
        /// </summary>
        public UserControlGaugesPressure()
        {
            this.InitializeComponent();

            // Makes the XAML bind NeedleValue against this instance.
            this.DataContext = this;
        }

        /// <summary>
        /// Set through UpdateConverter. UpdateValue dereferences it without a check, so it has to
        /// be assigned before the first live update.
        /// </summary>
        public IAbsConverter Converter { get; set; }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public double NeedleValue
        {
            get
            {
                return _needleValue;
            }

            set
            {
                _needleValue = value;

                RaisePropertyChanged("NeedleValue");
            }
        }

        public string GetParameterValue
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public string GetParameterName
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public Parameter GetParameterObject
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public UserLevel GetAccessLevel
        {
            get
            {
                return UserLevel.Base;
            }
        }

        public IAbsConverter GetConverter
        {
            get
            {
                return Converter;
            }
        }

        public string GetCaption
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// A plain auto-property that raises no change notification, so a binding only sees the
        /// value present when it first reads it.
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// Raises nothing when no handler is attached.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);

                PropertyChanged(this, e);
            }
        }

        public void UpdateValue(ref ArraySegment<byte> dataSegment)
        {
            // The converter's string output goes through the same invariant-culture parse as
            // offline text.
            var val = Converter.EcuToUser(ref dataSegment, 2);

            UpdateWithCultureSpecific(val);
        }

        public void UpdateConverter(IAbsConverter converter)
        {
            this.Converter = converter;
        }

        public void UpdateSubSubControls(MemoryObj objs, CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public void ResetProperties()
        {
        }

        public void Update(string parameter)
        {
            throw new NotImplementedException();
        }

        public void SetEnable(bool status)
        {
            // BeginInvoke queues the change on the UI thread and returns at once, so IsEnabled may
            // still hold its old value right after this call.
            this.Dispatcher.BeginInvoke(new Action(() => {
                this.IsEnabled = status;
            }));
            
        }

        public string GetParameterCultureInvariantValue
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Accepts every string.
        /// </summary>
        public bool IsValueValid(string val)
        {
            return true;
        }

        public void UpdateValueString(string value)
        {
            throw new NotImplementedException();
        }

        public void WriteResult(bool result)
        {
            throw new NotImplementedException();
        }

        public void SetAccessLevel(RaceAbsLogic.AbsAccess.UserLevel level)
        {
            throw new NotImplementedException();
        }

        public string GetCustomControlType()
        {
            throw new NotImplementedException();
        }

        public void UpdateOfflineValueString(string value, MemoryObj obj)
        {
            throw new NotImplementedException();
        }

        public void UpdateValue(List<MemoryObj> uplist)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// "3.75" sets the needle to 3.75. "3,75" fails under NumberStyles.Float and invariant
        /// culture, so it is logged and the needle resets to 0. A null value takes the same failure
        /// branch.
        /// </summary>
        public void UpdateWithCultureSpecific(string value)
        {
            double val = 0;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
            {
                this.NeedleValue = val;
            }
            else
            {
                mylog.Error("Unable to cast Needle value for gauge" + value);
                NeedleValue = 0;
            }
        }

        public void ClearDiagInfo()
        {
            throw new NotImplementedException();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler WriteParameterFromUser;

        /// <summary>
        /// Starts true and changes only through SetVersionEnabled. This class stores the flag but
        /// does not read it.
        /// </summary>
        private bool _versionAllowed = true;

        public bool VersionAllowed
        {
            get
            {
                return _versionAllowed;
            }
        }

        public void SetVersionEnabled(bool versionEnabled)
        {
            _versionAllowed = versionEnabled;
        }

        [SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults", MessageId = "RaceAbsViewMvvm.UgMeasurementOfflineValueControl", Justification = "Part of an external library usage")]
        public void ShowDisabledAppearance(bool disable)
        {
            // The disable flag is ignored; the call only writes a debug log entry.
            mylog.Debug("disabled view not implemented");
        }

        public string GetValidValue(string val)
        {
            throw new NotImplementedException();
        }
    }
}
