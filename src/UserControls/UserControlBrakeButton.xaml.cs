/*
 * Implements a timed brake button. A click starts a countdown of ActivityTime seconds, shown
 * through the bound BrakeValue text, and a second click or the countdown reaching zero stops it.
 * Each stop adds the seconds run to a running total. Once the number of starts reaches
 * MaxActivityRetries, that total sets a cool-down countdown during which Brake_Ctrl is disabled.
 * The click handler and the two one-second timer handlers share mActiv, mTime, mRetriesCounter and
 * mOperationTime, and mTime holds the remaining seconds of whichever timer is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RaceAbsViewMvvm.Interface;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Response;


namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for UserControlBrakeButton.xaml
    /// </summary>

    public partial class UserControlBrakeButton : UserControl, ISubUserControl, INotifyPropertyChanged
    {
        private RaceAbsLogging.Logger mylog = RaceAbsLogging.Logger.GetLogger();
        private string _buttonName;
        private string _brakeValue;
        /// <summary>
        /// Windows Forms timers raise Tick on the thread that created them, here the UI thread, so
        /// the tick handlers change Brake_Ctrl and BrakeValue directly without dispatching.
        /// </summary>
        public System.Windows.Forms.Timer tmrOperationTime = new System.Windows.Forms.Timer();
        public System.Windows.Forms.Timer tmrCoolDown = new System.Windows.Forms.Timer();


        /// <summary>
        /// Seconds a single run lasts; when it is zero, a click sets mActiv without starting a run.
        /// </summary>
        private int mActivityTime;
        /// <summary>
        /// Number of starts after which a stop triggers cool-down; with 0 or 1, every stop that has
        /// run time triggers it.
        /// </summary>
        private int mMaxActivityRetries;
        /// <summary>
        /// Remaining seconds of the active countdown, operation or cool-down; both tick handlers
        /// decrement it.
        /// </summary>
        private int mTime;
        /// <summary>
        /// Starts since the last completed cool-down; it is cleared only when the cool-down reaches
        /// zero.
        /// </summary>
        private int mRetriesCounter;
        /// <summary>
        /// True from a click that starts a run until that run is stopped or ends; it chooses the
        /// branch taken in Brake_Ctrl_Click.
        /// </summary>
        private bool mActiv;
        /// <summary>
        /// Seconds actually operated since the last cool-down, summed over runs; it sizes the next
        /// cool-down.
        /// </summary>
        private int mOperationTime;
        private RaceAbsLogic.Converter.IAbsConverter converter;

        [System.ComponentModel.Description("Button was pressed and Timer was started")]
        public event EventHandler Activated;
        [System.ComponentModel.Description("Button was pressed after it was activated or time elapsed")]
        public event EventHandler Deactivated;
        public event EventHandler WriteParameterFromUser;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Both timers are left disabled with a one-second interval. Only a click starts the
        /// operation timer, and only a stop past the retry limit starts the cool-down timer.
        /// </summary>
        public UserControlBrakeButton()
        {
                InitializeComponent();

                // XAML bindings resolve ButtonName and BrakeValue against this control, which is
                // why those setters raise PropertyChanged.
                this.DataContext = this;

                tmrOperationTime.Tick += tmrOperationTime_Tick;
                tmrCoolDown.Tick += tmrCoolDown_Tick;

                // mTime still holds its default 0 here, so the first text reads Operating 00 [s];
                // D2 pads to two digits, and values of 100 or more show all their digits.
                BrakeValue = string.Format("Operating {0:D2} [s]", mTime);
                Brake_Ctrl.Click += Brake_Ctrl_Click;

                //Initialisieren der globalen Variabeln
                mActivityTime = 0;
                mMaxActivityRetries = 0;
                mTime = 0;
                mActiv = false;
                mRetriesCounter = 0;
                mOperationTime = 0;

                tmrOperationTime.Interval = 1000; //Bremsvorgang Anzeigenintervall
                tmrCoolDown.Interval = 1000; //CoolDown Anzeigenintervall

                tmrOperationTime.Enabled = false; //Iterm Tmr initialisieren
                tmrCoolDown.Enabled = false; //CoolDown Tmr initialisieren
        }

        /// <summary>
        /// Read again at each stop and each final tick, so changing it during a run changes how
        /// much of that run is credited.
        /// </summary>
        public int ActivityTime
        {
            get
            {
                return mActivityTime;
            }
            set
            {
                mActivityTime = value;
            }
        }

        public int MaxActivityRetries
        {
            get
            {
                return mMaxActivityRetries;
            }
            set
            {
                mMaxActivityRetries = value;
            }
        }

        /// <summary>
        /// Logs the Brake_Value text at both info and status level before notifying subscribers.
        /// </summary>
        protected virtual void OnActivated()
        {
            mylog.Info(string.Format("Brake activated - Name: {0}", Brake_Value.Text));
            mylog.Status(string.Format("Brake activated - Name: {0}", Brake_Value.Text));
            if (Activated != null)
            {
                Activated(this, new EventArgs());
            }
        }

        protected virtual void OnDeactivated()
        {
            mylog.Info(string.Format("Brake deactivated - Name: {0}", Brake_Value.Text));
            mylog.Status(string.Format("Brake deactivated - Name: {0}", Brake_Value.Text));
            if (Deactivated != null)
            {
                Deactivated(this, new EventArgs());
            }
        }

        /// <summary>
        /// Copies the delegate to a local before the null check so an unsubscribe between the check
        /// and the call cannot leave a null to invoke.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null) { handler(this, new PropertyChangedEventArgs(propertyName)); }
        }

        public string ButtonName
        {
            get
            {
                return _buttonName;
            }
            set
            {
                _buttonName = value;
                this.RaisePropertyChanged("ButtonName");
            }
        }

        public string BrakeValue
        {
            get
            {
                return _brakeValue;
            }
            set
            {
                _brakeValue = value;
                this.RaisePropertyChanged("BrakeValue");
            }
        }

        #region ISubUserControl Members

        /// <summary>
        /// Always Developer, whatever level the caller holds.
        /// </summary>
        public UserLevel GetAccessLevel
        {
            get { return UserLevel.Developer; }
        }

        public string GetParameterName
        {
            get { throw new NotImplementedException(); }
        }

        public Parameter GetParameterObject
        {
            get { throw new NotImplementedException(); }
        }

        public string GetParameterValue
        {
            get { throw new NotImplementedException(); }
        }

        public RaceAbsLogic.Converter.IAbsConverter GetConverter
        {
            get { return this.converter; }
        }

        public string GetCaption
        {
            get { throw new NotImplementedException(); }
        }

        public string GetParameterCultureInvariantValue
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Sets only the caption; the parameter string becomes ButtonName and reaches the view
        /// through PropertyChanged.
        /// </summary>
        public void Update(string parameter)
        {
            this.ButtonName = parameter;
        }

        public void UpdateConverter(RaceAbsLogic.Converter.IAbsConverter converter)
        {
            this.converter = converter;
        }

        public void UpdateSubSubControls(MemoryObj objs, System.Threading.CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public void UpdateValue(ref ArraySegment<byte> dataSegment)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Switches the whole control, apart from Brake_Ctrl.IsEnabled, which the cool-down toggles
        /// on the inner button.
        /// </summary>
        public void SetEnable(bool status)
        {
            this.IsEnabled = status;
        }

        #endregion

        /// <summary>
        /// A first click starts a run only when ActivityTime is non-zero. With zero, mActiv still
        /// becomes true, so the next click goes through the stop branch, which adds nothing to
        /// mOperationTime.
        /// </summary>
        private void Brake_Ctrl_Click(object sender, RoutedEventArgs e)
        {


            if (!mActiv) //Bremsvorgang wurde durch den Nutzer initalisiert
            {
                mActiv = true;

                if (mActivityTime != 0)
                {
                    mTime = mActivityTime;
                    // Counted at the start, so a run stopped early still uses up one of
                    // MaxActivityRetries.
                    mRetriesCounter += 1;
                    tmrOperationTime.Enabled = true; //Vorgang startet

                    BrakeValue = string.Format("Operating {0:D2} [s]", mTime);
                    Brake_Ctrl.Foreground = Brushes.GreenYellow;
                    OnActivated();
                }

            }
            else //Bremsvorgang ist beendet
            {
                //Grundstellungen wiederherstellen
                mActiv = false;
                // Adds only the elapsed seconds: with ActivityTime 10 and mTime 4 at the click, 6
                // is added.
                mOperationTime += mActivityTime - mTime;
                mTime = 0;

                tmrOperationTime.Enabled = false; //Vorgang beenden
                BrakeValue = string.Format("Operating {0:D2} [s]", mTime);
                Brake_Ctrl.Foreground = Brushes.Black;

                //CoolDown starten falls benötigt
                if (mRetriesCounter >= mMaxActivityRetries && mOperationTime != 0)
                {
                    // Cool-down is 2.6 times the seconds operated, and adding 0.49 before
                    // Convert.ToInt32 pushes fractional results up: 10 s gives 26.49, so 26 s; 2 s
                    // gives 5.69, so 6 s.
                    mTime = Convert.ToInt32((mOperationTime) * 2 + mOperationTime * 0.6 + 0.49);

                    BrakeValue = string.Format("Cool down {0:D2} [s]", mTime);
                    tmrCoolDown.Enabled = true; //CoolDown starten
                    // With Brake_Ctrl disabled, no click arrives during cool-down, so only
                    // tmrCoolDown_Tick changes mTime and mActiv until it finishes.
                    Brake_Ctrl.IsEnabled = false; //IMA Motor sperren
                }

                // Raised after any cool-down has been started, so subscribers already see the
                // cool-down text and the disabled button.
                OnDeactivated();


            }
        }

        /// <summary>
        /// Each second lowers mTime. At zero the full ActivityTime is credited and the run ends,
        /// and, as in the click handler's stop branch, cool-down starts once the start count
        /// reaches MaxActivityRetries.
        /// </summary>
        private void tmrOperationTime_Tick(object sender, EventArgs e) // Bremsvorgang wird regelmaeßig von Timer gecalled und ausgewertet
        {
            mTime -= 1;
            BrakeValue = string.Format("Operating {0:D2} [s]", mTime);

            if (mTime <= 0)
            {
                // The whole ActivityTime is added because the run went to the end, unlike the
                // partial credit taken when the user stops early.
                mOperationTime += mActivityTime;

                tmrOperationTime.Enabled = false; //Vorgang beenden
                Brake_Ctrl.Foreground = Brushes.Black;
                mActiv = false;

                if (mRetriesCounter >= mMaxActivityRetries && mOperationTime != 0) //ueberpruefen ob ein cool Down gestartet werden muss
                {
                    mTime = Convert.ToInt32((mOperationTime) * 2 + mOperationTime * 0.6 + 0.49);

                    BrakeValue = string.Format("Cool down {0:D2} [s]", mTime);
                    tmrCoolDown.Enabled = true; //CoolDown starten
                    Brake_Ctrl.IsEnabled = false; //IMA Motor sperren
                }
                OnDeactivated();


            }
            else if (mTime > 0)
            {
                // The running colour is reapplied on every tick while time remains.
                Brake_Ctrl.Foreground = Brushes.GreenYellow;
            }


        }

        /// <summary>
        /// At zero the retry count and operated time are cleared and the button is re-enabled, so
        /// the next run begins a fresh cycle. BrakeValue keeps showing Cool down 00 [s] until the
        /// next click.
        /// </summary>
        private void tmrCoolDown_Tick(object sender, EventArgs e) // Cool Down wird regelmäßig von Timer aufgerufen
        {
            mTime -= 1;
            BrakeValue = string.Format("Cool down {0:D2} [s]", mTime);

            if (mTime <= 0)
            {
                mRetriesCounter = 0;
                mOperationTime = 0;

                tmrCoolDown.Enabled = false; //CoolDown beenden
                Brake_Ctrl.IsEnabled = true; //IMA wieder aktiv schalten
                mActiv = false; //Zurücksetzen des Activities Flags
            }


        }

        #region ISubUserControl Members

        /// <summary>
        /// Accepts every value without checking it.
        /// </summary>
        public bool IsValueValid(string val)
        {
            return true;
        }

        public void UpdateValueString(string value)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region ISubUserControl Members

        public void WriteResult(bool result)
        {
            throw new NotImplementedException();
        }

        public void SetAccessLevel(UserLevel level)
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

        public void ResetProperties()
        {
        }

        public void UpdateValue(List<MemoryObj> uplist)
        {
            throw new NotImplementedException();
        }

        public void UpdateWithCultureSpecific(string value)
        {
            throw new NotImplementedException();
        }

        public void ClearDiagInfo()
        {
            throw new NotImplementedException();
        }

        public void ShowDisabledAppearance(bool disable)
        {
            mylog.Debug("disabled view not implemented");
        }

        /// <summary>
        /// Stored by SetVersionEnabled and read back only through VersionAllowed in this class.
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
        #endregion

        public string GetValidValue(string val)
        {
            throw new NotImplementedException();
        }
    }
}
