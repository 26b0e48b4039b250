/*
 * Combines two inner controls, MeasurementCalibrationObj and GaugePressureObj, behind one
 * ISubUserControl. AccessLevel and Mantissa keep a copy here and push the value into the
 * calibration control, Unit goes only to the gauge, and the converter and raw data segments go to
 * both. The calibration control's CalibrateSensor event is re-raised outward.
 * ShowDisabledAppearance enables or disables both inner controls and switches the bindable
 * DisableVisibility on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RaceAbsViewMvvm.Interface;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Response;
using RaceAbsLogging;
using RaceAbsLogic.Converter;


namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for UserControlCalibrationGauge.xaml
    /// </summary>

    public partial class UserControlCalibrationGauge : UserControl, ISubUserControl, INotifyPropertyChanged
    {
        private Logger mylog = Logger.GetLogger();
        public event EventHandler CalibrateSensor;
        public event EventHandler WriteParameterFromUser;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies of values pushed into the inner controls, kept so the getters can answer without
        /// reading the inner controls back.
        /// </summary>
        private UserLevel _accessLevel;
        private int _mantissa;
        private string _unit;

        public UserControlCalibrationGauge()
        {
            this.InitializeComponent();

            // Forwards the inner control's event with this control's name as sender, so handlers
            // see the sensor's name, as from a calibration control on the page itself.
            this.MeasurementCalibrationObj.CalibrateSensor += new EventHandler(MeasurementCalibrationObj_CalibrateSensor);
            // Lets the XAML bind DisableVisibility on this control; that property raises
            // PropertyChanged so the binding follows each change.
            this.DataContext = this; 
        }

        /// <summary>
        /// The sender passed on is the Name string, not a control, so subscribers must not cast it
        /// to a UI element.
        /// </summary>
        void MeasurementCalibrationObj_CalibrateSensor(object sender, EventArgs e)
        {
            if (CalibrateSensor != null)
                CalibrateSensor(Name, e);
        }

        public UserLevel AccessLevel
        {
            get
            {
                return _accessLevel;
            }
            set
            {
                this._accessLevel = value;
                this.MeasurementCalibrationObj.AccessLevel = value;
            }
        }

        /// <summary>
        /// Write-only pass-throughs like this one keep no copy here, so their values cannot be read
        /// back from this control.
        /// </summary>
        public string SetToolTip
        {
            set { this.MeasurementCalibrationObj.SetToolTip = value; }
        }

        public int Mantissa
        {
            get
            {
                return _mantissa;
            }
            set
            {
                this._mantissa = value;
                this.MeasurementCalibrationObj.Mantissa = value;
            }
        }

        public bool IsTextBoxReadOnly
        {
            set { this.MeasurementCalibrationObj.IsTextBoxReadOnly = value; }
        }

        public string SetDisplayName
        {
            set { this.MeasurementCalibrationObj.SetDisplayName = value; }
        }

        /// <summary>
        /// Only GaugePressureObj receives the unit; the calibration control is not told about it.
        /// </summary>
        public string Unit
        {
            get
            {
                return _unit;
            }
            set
            {
                this._unit = value;
                this.GaugePressureObj.Unit = value;
            }
        }


        #region ISubUserControl Members

        public string GetParameterValue
        {
            get { throw new NotImplementedException(); }
        }

        public string GetParameterCultureInvariantValue
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Returns the control's Name, the same value the forwarded CalibrateSensor event uses as
        /// its sender.
        /// </summary>
        public string GetParameterName
        {
            get { return this.Name; }
        }

        public Parameter GetParameterObject
        {
            get { throw new NotImplementedException(); }
        }

        public string GetCaption
        {
            get { throw new NotImplementedException(); }
        }

        public UserLevel GetAccessLevel
        {
            get { throw new NotImplementedException(); }
        }

        #endregion

        #region ISubUserControl Members


        public void ClearDiagInfo()
        {
            throw new NotImplementedException();
        }

        public string GetCustomControlType()
        {
            throw new NotImplementedException();
        }

        public bool IsValueValid(string val)
        {
            throw new NotImplementedException();
        }

        public void ResetProperties()
        {
            throw new NotImplementedException();
        }

        public void SetAccessLevel(UserLevel level)
        {
            throw new NotImplementedException();
        }

        public void SetEnable(bool status)
        {
            throw new NotImplementedException();
        }

        public void Update(string parameter)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both inner controls get the same converter; GetConverter reads it back from the
        /// calibration control only.
        /// </summary>
        public void UpdateConverter(RaceAbsLogic.Converter.IAbsConverter converter)
        {            
            this.MeasurementCalibrationObj.UpdateConverter(converter);
            this.GaugePressureObj.UpdateConverter(converter);
        }

        public void UpdateOfflineValueString(string value, MemoryObj obj)
        {
            throw new NotImplementedException();
        }

        public void UpdateSubSubControls(MemoryObj objs, System.Threading.CancellationToken token)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The segment goes by ref to the calibration control first and then to the gauge, so the
        /// gauge receives whatever dataSegment holds after the first call returns.
        /// </summary>
        public void UpdateValue(ref System.ArraySegment<byte> dataSegment)
        {
            this.MeasurementCalibrationObj.UpdateValue(ref dataSegment);
            this.GaugePressureObj.UpdateValue(ref dataSegment);
        }

        public void UpdateValue(List<MemoryObj> uplist)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Text values reach only the calibration control; the gauge changes only through
        /// UpdateValue with a data segment.
        /// </summary>
        public void UpdateValueString(string value)
        {
            this.MeasurementCalibrationObj.UpdateValueString(value);
        }

        public void UpdateWithCultureSpecific(string value)
        {
            throw new NotImplementedException();
        }
        #endregion


        #region ISubUserControl Members

        public IAbsConverter GetConverter
        {
            get { return this.MeasurementCalibrationObj.GetConverter; }
        }

        public void WriteResult(bool result)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region ISubSubUserControl Members

        private Visibility _disableVisibility = Visibility.Hidden;
        public Visibility DisableVisibility
        {
            get
            {
                return _disableVisibility;
            }
            set
            {
                _disableVisibility = value;
                this.RaisePropertyChanged("DisableVisibility");
            }
        }

        /// <summary>
        /// Takes a local copy of the handler before testing it so a concurrent unsubscribe cannot
        /// make the invocation fail.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null) { handler(this, new PropertyChangedEventArgs(propertyName)); }
        }


        /// <summary>
        /// BeginInvoke queues the change on the control's dispatcher and returns at once. This lets
        /// the method be called from a worker thread, but the new state shows only after the
        /// dispatcher runs the queued action.
        /// </summary>
        public void ShowDisabledAppearance(bool disable)
        {
            mylog.Debug("disabled view implemented");

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (disable)
                {
                    this.MeasurementCalibrationObj.SetEnable(false);
                    this.GaugePressureObj.SetEnable(false);
                    // Visible while disabled and Hidden otherwise; Hidden keeps the element's
                    // layout space, so toggling does not resize the control.
                    this.DisableVisibility = Visibility.Visible;
                }
                else
                {
                    this.MeasurementCalibrationObj.SetEnable(true);
                    this.GaugePressureObj.SetEnable(true);
                    this.DisableVisibility = Visibility.Hidden;
                }
            }));
        }
        #endregion


        /// <summary>
        /// Only stored here; nothing in this class reads it besides VersionAllowed.
        /// </summary>
        bool _versionAllowed = true;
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

        public string GetValidValue(string val)
        {
            throw new NotImplementedException();
        }
    }
}
