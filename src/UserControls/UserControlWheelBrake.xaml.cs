/*
 * Groups the controls for one wheel: a name text, a wheel speed display, a read-only speed sensor
 * field and a brake release button. The converter and raw data are handed to both measurement
 * children, Wheel_Speed first and then Speed_Sensor. The wheel name comes from the MemoryObj
 * passed to UpdateSubSubControls. Most ISubUserControl members return neutral results: no access
 * level, no parameter object, empty strings, and every value valid, since this control has no
 * single editable value of its own.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RaceAbsViewMvvm.Interface;
using System.ComponentModel;
using RaceAbsLogic.Response;
using RaceAbsLogging;
using RaceAbsLogic.Converter;
using RaceAbsViewMvvm.Sequenzen;
using RaceAbsLogic.AbsAccess;
using System.Threading;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for UserControlWheelBrake.xaml
    /// </summary>
    public partial class UserControlWheelBrake : UserControl, ISubUserControl, INotifyPropertyChanged
    {


        private Logger mylog = Logger.GetLogger();
        public event EventHandler WriteParameterFromUser;
        public event PropertyChangedEventHandler PropertyChanged;


        public UserControlWheelBrake()
        {
            this.InitializeComponent();
            Brake_Button.Update("Release Brake");
            Brake_Button.ActivityTime = 6;
            Brake_Button.MaxActivityRetries = 3;
            // The label font is set to 12 here and to 16 below, so 16 is what takes effect.
            Speed_Sensor.Label_Obj.FontSize = 12;
            // The sensor field is display only: its value is not validated and its text box is
            // read-only.
            Speed_Sensor.ValidateMeasuredValue = false;
            Speed_Sensor.TextBox_Obj.IsReadOnly = true;
            Speed_Sensor.TextBox_Obj.FontSize = 16;
            Speed_Sensor.Label_Obj.FontSize = 16;
        }


        #region ISubUserControl Members


        public UserLevel GetAccessLevel
        {
            get { return UserLevel.None; }
        }

        public IAbsConverter Converter { get; set; }

        public IAbsConverter GetConverter
        {
            get { return this.Converter; }
        }

        public string GetParameterName
        {
            get { return this.Name; }
        }

        public Parameter GetParameterObject
        {
            get { return null; }
        }

        public string GetParameterCultureInvariantValue
        {
            get { return string.Empty; }
        }

        public void ResetProperties()
        {

        }

        /// <summary>
        /// Write-only; the decimal count goes to Speed_Sensor only, not to Wheel_Speed.
        /// </summary>
        public int Mantissa
        {
            set { Speed_Sensor.Mantissa = value; }
        }

        public string GetParameterValue
        {
            get { return string.Empty; }
        }

        public string GetCaption
        {
            get { return string.Empty; }
        }

        public void Update(string parameter)
        {
        }

        /// <summary>
        /// The same converter instance goes to both measurement children and is kept for
        /// GetConverter.
        /// </summary>
        public void UpdateConverter(IAbsConverter converter)
        {
            Speed_Sensor.UpdateConverter(converter);
            Wheel_Speed.UpdateConverter(converter);
            this.Converter = converter;
        }

        public void UpdateSubSubControls(MemoryObj objs, CancellationToken token)
        {
            Wheel_Name.Text = objs.DisplayName;
        }

        /// <summary>
        /// Both children receive the same segment by reference, Wheel_Speed first. Any change
        /// Wheel_Speed makes to the segment is what Speed_Sensor then sees.
        /// </summary>
        public void UpdateValue(ref ArraySegment<Byte> dataSegment)
        {
            Wheel_Speed.UpdateValue(ref dataSegment);
            Speed_Sensor.UpdateValue(ref dataSegment);
        }


        public void SetEnable(bool status)
        {
            // Sets IsEnabled directly, without a dispatcher, so this must be called on the UI
            // thread.
            this.IsEnabled = status;
        }

        public bool IsValueValid(string val)
        {
            // Every value is accepted, and GetValidValue below returns its input unchanged.
            return true;
        }

        public void UpdateValueString(string value)
        {
            
        } 
        public void WriteResult(bool result)
        {
        }

        public void SetAccessLevel(UserLevel level)
        {
        }

        public string GetCustomControlType()
        {
            return string.Empty;
        }


        #endregion

        #region ISubControl Members


        public void UpdateOfflineValueString(string value, MemoryObj obj)
        {
        }

        #endregion

        #region ISubUserControl Members


        public void UpdateValue(List<MemoryObj> uplist)
        {
        }

        #endregion

        #region ISubUserControl Members


        public void UpdateWithCultureSpecific(string value)
        {
        }

        public void ClearDiagInfo()
        {
        }

        #endregion

        #region ISubUserControl Members

        /// <summary>
        /// Starts true, and only SetVersionEnabled changes it.
        /// </summary>
        bool _versionAllowed=true;

        public bool VersionAllowed { get { return _versionAllowed; } }

        public void SetVersionEnabled(bool versionEnabled)
        {
            _versionAllowed = versionEnabled;
        }


        public void ShowDisabledAppearance(bool disable)
        {
            // Only writes a debug log entry; the appearance does not change.
            mylog.Debug("disabled view not implemented");
        }

        #endregion

        #region ISubControl Members


        public string GetValidValue(string val)
        {
            return val;
        }

        #endregion
    }
}
