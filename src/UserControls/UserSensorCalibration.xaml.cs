/*
 * Combines a measurement value control (MeasurementValueObj) and a calibrate button (CalibObj) in
 * one sensor row. Nearly all ISubUserControl members pass straight through to MeasurementValueObj;
 * this control keeps only its access level, mantissa, version flag and overlay visibility itself.
 * DataContext is the control, so XAML bindings such as DisableVisibility read its own properties,
 * and the enable methods marshal onto the UI thread through the Dispatcher.
 */
using System;
using RaceAbsLogic.Response;
using RaceAbsViewMvvm.Interface;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Converter;
using System.Collections.Generic;
using System.Threading;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for UserSensorCalibration.xaml
    /// </summary>
    public partial class UserSensorCalibration : UserControl, ISubUserControl, INotifyPropertyChanged
    {
        public event EventHandler WriteParameterFromUser;
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler CalibrateSensor;

        /// <summary>
        /// Starts Hidden; ShowDisabledAppearance(true) makes it Visible, and the setter notifies
        /// bindings.
        /// </summary>
        private Visibility _disableVisibility = Visibility.Hidden;
        private UserLevel _accessLevel;
        private int _mantissa;
        /// <summary>
        /// True until SetVersionEnabled changes it; read through VersionAllowed.
        /// </summary>
        private bool _versionAllowed = true;
             
        public UserSensorCalibration()
        {
            this.InitializeComponent();
            // Binding to itself lets the XAML read DisableVisibility and receive its
            // PropertyChanged notices.
            this.DataContext = this;
        }

        private void CalibObj_OnClick(object sender, RoutedEventArgs e)
        {
            // The sender passed to CalibrateSensor is the sensor's name string (this control's
            // Name, its parameter name), not this control, so handlers must read it that way.
            CalibrateSensor?.Invoke(Name, new EventArgs());
        }

        /// <summary>
        /// Passed on by ref, so any change the child makes to the segment is seen by the caller.
        /// </summary>
        public void UpdateValue(ref ArraySegment<byte> dataSegment)
        {
            MeasurementValueObj.UpdateValue(ref dataSegment);
        }

        public void UpdateConverter(IAbsConverter converter)
        {
            MeasurementValueObj.UpdateConverter(converter);
        }

        public void SetEnable(bool status)
        {
            // BeginInvoke queues the change on the UI thread and returns at once, so a caller on
            // another thread can still read the old state right after this call.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.MeasurementValueObj.SetEnable(status);
                this.CalibObj.IsEnabled = status;
            }));
        }

        /// <summary>
        /// Write-only; the text is stored on the child control.
        /// </summary>
        public string SetToolTip
        {
            set => MeasurementValueObj.ToolTipString = value;
        }

        public Visibility DisableVisibility
        {
            get
            {
                return _disableVisibility;
            }
            set
            {
                _disableVisibility = value;
                RaisePropertyChanged("DisableVisibility");
            }
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null reference.
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// Kept here for the getter and also pushed to the child; GetAccessLevel reads the child's
        /// value instead.
        /// </summary>
        public UserLevel AccessLevel
        {
            get => _accessLevel;
            set
            {
                _accessLevel = value;
                MeasurementValueObj.AccessLevel = value;
            }
        }

        public string SetDisplayName
        {
            set => MeasurementValueObj.MeasurementName = value;
        }

        /// <summary>
        /// Same pattern as AccessLevel: cached for the getter and applied to the child.
        /// </summary>
        public int Mantissa
        {
            get => _mantissa;
            set
            {
                _mantissa = value;
                MeasurementValueObj.Mantissa = value;
            }
        }

        public bool IsTextBoxReadOnly
        {
            set => MeasurementValueObj.TextBox_Obj.IsReadOnly = value;
        }

        /// <summary>
        /// The same name that CalibObj_OnClick sends as the event sender.
        /// </summary>
        public string GetParameterName => Name;

        /// <summary>
        /// Unlike SetEnable, also toggles the overlay through DisableVisibility: true disables both
        /// controls and shows it, false re-enables them and hides it.
        /// </summary>
        public void ShowDisabledAppearance(bool disable)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (disable)
                {
                    this.MeasurementValueObj.SetEnable(false);
                    this.CalibObj.IsEnabled = false;
                    DisableVisibility = Visibility.Visible;
                }
                else
                {
                    this.MeasurementValueObj.SetEnable(true);
                    this.CalibObj.IsEnabled = true;
                    DisableVisibility = Visibility.Hidden;
                }
            }));
        }
        /// <summary>
        /// Allowing only met versions
        /// Version dependent data display
        /// </summary>
        public bool VersionAllowed => _versionAllowed;

        public IAbsConverter GetConverter => this.MeasurementValueObj.GetConverter;

        /// <summary>
        /// Explicit implementation, so it is reachable only through an ISubUserControl reference.
        /// </summary>
        Parameter ISubUserControl.GetParameterObject => this.MeasurementValueObj.GetParameterObject;

        public UserLevel GetAccessLevel => this.MeasurementValueObj.GetAccessLevel;

        public string GetParameterValue => this.MeasurementValueObj.GetParameterValue;

        public string GetParameterCultureInvariantValue => this.MeasurementValueObj.GetParameterCultureInvariantValue;

        public string GetCaption => this.MeasurementValueObj.GetCaption;

        public string GetCustomControlType() => this.MeasurementValueObj.GetCustomControlType();

        public bool IsValueValid(string val) => this.MeasurementValueObj.IsValueValid(val);

        public string GetValidValue(string val) => this.MeasurementValueObj.GetValidValue(val);

        public void UpdateValueString(string value) => this.MeasurementValueObj.UpdateValueString(value);

        public void UpdateOfflineValueString(string value, MemoryObj obj) => this.MeasurementValueObj.UpdateOfflineValueString(value, obj);

        public void WriteResult(bool result) => this.MeasurementValueObj.WriteResult(result);

        public void ResetProperties() => this.MeasurementValueObj.ResetProperties();

        public void UpdateSubSubControls(MemoryObj objs, CancellationToken token) => this.MeasurementValueObj.UpdateSubSubControls(objs, token);

        public void UpdateValue(List<MemoryObj> uplist) => this.MeasurementValueObj.UpdateValue(uplist);

        public void ClearDiagInfo() => this.MeasurementValueObj.ClearDiagInfo();

        /// <summary>
        /// Only updates the flag; no PropertyChanged is raised and the controls' enabled state is
        /// left as it is.
        /// </summary>
        public void SetVersionEnabled(bool versionEnabled)
        {
            _versionAllowed = versionEnabled;
        }

    }
}
