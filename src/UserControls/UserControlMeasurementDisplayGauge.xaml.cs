/*
 * Pairs a numeric display, MeasurementValueObj, with a gauge, GaugePressureObj, behind one
 * ISubUserControl contract. Most members only forward to the numeric display. Only
 * UpdateConverter, the byte-segment UpdateValue and ShowDisabledAppearance reach both parts, and
 * Unit reaches only the gauge. Raw data arrives as one byte segment that goes first to the number
 * and then to the gauge. The control is its own DataContext, and DisableVisibility is the only
 * property that raises PropertyChanged; it drives the disable overlay.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Response;
using RaceAbsViewMvvm.Interface;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// A measured value shown as a number and on a gauge, without calibration: the number is a
    /// UserControlMeasurementValue that answers for the parameter, the gauge follows it.
    /// </summary>
    public partial class UserControlMeasurementDisplayGauge : UserControl, ISubUserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts Hidden, so the overlay stays off until ShowDisabledAppearance(true) sets it to
        /// Visible.
        /// </summary>
        private Visibility _disableVisibility = Visibility.Hidden;
        /// <summary>
        /// _accessLevel and _mantissa cache what was last pushed to MeasurementValueObj. The
        /// getters return this cache, so a value set on the child directly does not show up here.
        /// </summary>
        private UserLevel _accessLevel;
        private int _mantissa;
        /// <summary>
        /// Caches the gauge's unit in the same way; the number never receives a unit from this
        /// control.
        /// </summary>
        private string _unit;

        public UserControlMeasurementDisplayGauge()
        {
            InitializeComponent();
            // The overlay binds to DisableVisibility.
            DataContext = this;
        }

        /// <summary>
        /// Subscribers are attached to the child's own event, so the sender they receive is
        /// whatever MeasurementValueObj raises it with, not necessarily this control.
        /// </summary>
        public event EventHandler WriteParameterFromUser
        {
            add { MeasurementValueObj.WriteParameterFromUser += value; }
            remove { MeasurementValueObj.WriteParameterFromUser -= value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        /// <summary>
        /// Write-only setters like this one and SetToolTip store nothing here; the text lives only
        /// in MeasurementValueObj.
        /// </summary>
        public string SetDisplayName
        {
            set { MeasurementValueObj.MeasurementName = value; }
        }

        public string SetToolTip
        {
            set { MeasurementValueObj.ToolTipString = value; }
        }

        public UserLevel AccessLevel
        {
            get { return _accessLevel; }
            set
            {
                _accessLevel = value;
                MeasurementValueObj.AccessLevel = value;
            }
        }

        public int Mantissa
        {
            get { return _mantissa; }
            set
            {
                _mantissa = value;
                MeasurementValueObj.Mantissa = value;
            }
        }

        public bool IsTextBoxReadOnly
        {
            // Sets the child's text box without going through SetEnable, so the number can be
            // read-only and still enabled.
            set { MeasurementValueObj.TextBox_Obj.IsReadOnly = value; }
        }

        public string Unit
        {
            get { return _unit; }
            set
            {
                _unit = value;
                GaugePressureObj.Unit = value;
            }
        }

        public Visibility DisableVisibility
        {
            get { return _disableVisibility; }
            set
            {
                _disableVisibility = value;
                // The name is a literal string; renaming the property without changing this string
                // stops the overlay binding from updating.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DisableVisibility"));
            }
        }

        #endregion

        #region ISubUserControl Members

        public UserLevel GetAccessLevel => MeasurementValueObj.GetAccessLevel;

        /// <summary>
        /// Unlike the other getters, this is the control's own Name from XAML, not a value taken
        /// from the child.
        /// </summary>
        public string GetParameterName => Name;

        public Parameter GetParameterObject => MeasurementValueObj.GetParameterObject;

        public string GetParameterValue => MeasurementValueObj.GetParameterValue;

        public string GetParameterCultureInvariantValue => MeasurementValueObj.GetParameterCultureInvariantValue;

        public string GetCaption => MeasurementValueObj.GetCaption;

        public bool VersionAllowed => MeasurementValueObj.VersionAllowed;

        public void UpdateConverter(IAbsConverter converter)
        {
            MeasurementValueObj.UpdateConverter(converter);
            GaugePressureObj.UpdateConverter(converter);
        }

        public void UpdateValue(ref ArraySegment<byte> dataSegment)
        {
            // dataSegment is passed by reference, so the gauge receives whatever the number
            // control leaves in it. The order of these two calls matters if the first call moves
            // the segment.
            MeasurementValueObj.UpdateValue(ref dataSegment);
            GaugePressureObj.UpdateValue(ref dataSegment);
        }

        /// <summary>The number shows the text, e.g. "-" when the unit sent no value; the gauge keeps its needle.</summary>
        public void UpdateValueString(string value) => MeasurementValueObj.UpdateValueString(value);

        public void UpdateSubSubControls(MemoryObj obj, CancellationToken token) => MeasurementValueObj.UpdateSubSubControls(obj, token);

        public void UpdateValue(List<MemoryObj> uplist) => MeasurementValueObj.UpdateValue(uplist);

        /// <summary>
        /// Enables or disables only the number. The gauge keeps its state, which only
        /// ShowDisabledAppearance changes.
        /// </summary>
        public void SetEnable(bool status) => MeasurementValueObj.SetEnable(status);

        public bool IsValueValid(string val) => MeasurementValueObj.IsValueValid(val);

        public void WriteResult(bool result) => MeasurementValueObj.WriteResult(result);

        public string GetCustomControlType() => MeasurementValueObj.GetCustomControlType();

        public void UpdateOfflineValueString(string value, MemoryObj obj) => MeasurementValueObj.UpdateOfflineValueString(value, obj);

        public void ResetProperties() => MeasurementValueObj.ResetProperties();

        public void ClearDiagInfo() => MeasurementValueObj.ClearDiagInfo();

        public void SetVersionEnabled(bool versionEnabled) => MeasurementValueObj.SetVersionEnabled(versionEnabled);

        public string GetValidValue(string val) => MeasurementValueObj.GetValidValue(val);

        /// <summary>Disables both parts and lays the overlay over them.</summary>
        public void ShowDisabledAppearance(bool disable)
        {
            // BeginInvoke queues the change on the UI thread and returns at once. The method can
            // therefore be called from a worker thread, but DisableVisibility may still hold the
            // old value right after the call.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MeasurementValueObj.SetEnable(!disable);
                GaugePressureObj.SetEnable(!disable);
                // For disable = true, both parts get SetEnable(false) and the overlay turns
                // Visible; false reverses both steps.
                DisableVisibility = disable ? Visibility.Visible : Visibility.Hidden;
            }));
        }

        #endregion
    }
}
