/*
 * Drives an ABS test page. It builds read-only sensor displays and four wheel brake controls from
 * a parameter file, polls the device every 250 ms while the tab has focus, and writes each
 * response into the control whose name matches the data segment key. Wheel and pump buttons send
 * release, block and pump commands, and a block reply starts an 1800 ms timer whose tick sends
 * pump-off and frees the buttons again. The flags blockUpdate, focusLost and wizardRunning gate
 * polling: a poll sets blockUpdate and the response handler clears it. Bleeding and sensor-offset
 * sequences run in modal wizard windows, and polling and the response subscription are suspended
 * until the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DevExpress.Xpf.Core;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogging;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using RaceAbsViewMvvm.Interface;
using RaceAbsViewMvvm.Sequenzen;
using RaceAbsViewMvvm.UserControls;
using Response = RaceAbsLogic.Response;
using Timer = System.Windows.Forms.Timer;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    ///     Interaktionslogik für TestingView.xaml
    /// </summary>
    public partial class TestingView : BaseDataUserControl, IObserver
    {
        #region Properties

        #region Local Parameters

        /// <summary>
        /// Maps each ParameterName to its control, for wheels and sensors alike. The response
        /// handler looks up data segment keys here, so a name must be unique across both groups or
        /// Add throws during construction.
        /// </summary>
        private Dictionary<string, ISubUserControl> _controlGroupDictionary =
            new Dictionary<string, ISubUserControl>();

        private Dictionary<string, Response.MemoryObj> _memObjDictionary = new Dictionary<string, Response.MemoryObj>();

        private Dictionary<string, List<Response.MemoryObj>> _readGrouping =
            new Dictionary<string, List<Response.MemoryObj>>();

        /// <summary>
        /// Windows Forms timer set to 1800 ms. It is started when a response carries a key
        /// containing "Block", and its tick sends pump-off, so each wheel block is followed by a
        /// pump stop about 1.8 s later.
        /// </summary>
        private Timer tmrPump = new Timer();

        // ReSharper disable once FieldCanBeMadeReadOnly.Local
        private DispatcherTimer tmrUpdate;

        // ReSharper disable once FieldCanBeMadeReadOnly.Local
        private Logger mylog = Logger.GetLogger();

        /// <summary>
        /// Parameter set for this page, loaded from _fileName in the application path. It supplies
        /// the Wheel and ReadSensor groups and every ReadParameters entry that the buttons and the
        /// poll send.
        /// </summary>
        private ReadParametersObjs _readObj;
        /// <summary>
        /// Each of these three sequence sets feeds one repair-bleeding variant in startWizard.
        /// </summary>
        private ReadParametersObjs _readObjseq;
        private ReadParametersObjs _readObjseq_BB;
        private ReadParametersObjs _readObjseq_llrr;
        private ReadParametersObjs _readObjseq_resetpressuresensoroffset;
        private IFacade _facade;
        private AbsAccessManager _access;
        /// <summary>
        /// Time the last segment was written to a control; sensorUpdate measures elapsed time from
        /// here.
        /// </summary>
        private DateTime mTimeSensorUpdate;
        /// <summary>
        /// True while a poll is outstanding or a wizard is starting or running. sensorUpdate sends
        /// nothing while it is set, and the response handler clears it.
        /// </summary>
        private bool blockUpdate;
        /// <summary>
        /// Starts true, so nothing is polled or re-enabled until TabGotFocusObserver runs; the
        /// Unloaded handler sets it again.
        /// </summary>
        private bool focusLost = true;

        /// <summary>
        /// Loads every parameter set, hooks the device events, builds the controls and registers as
        /// an observer. The update timer is created here but not started; TabGotFocusObserver
        /// starts it.
        /// </summary>
        public TestingView()
        {
            // ReSharper disable once VirtualMemberCallInConstructor
            InitializeComponent();
            Pump_Button.Update("Pump");
            Pump_Button.Activated += pumpon_Activated;
            Pump_Button.Deactivated += pumpoff_Deactivated;
            Pump_Button.ActivityTime = 10;
            Pump_Button.MaxActivityRetries = 1000;
            tmrPump.Interval = 1800;
            tmrUpdate = new DispatcherTimer();
            // 250 ms poll tick. Because this is a DispatcherTimer, sensorUpdate runs on the UI
            // thread.
            tmrUpdate.Interval = new TimeSpan(0, 0, 0, 0, 250);
            tmrPump.Tick += tmrPump_Tick;
            tmrUpdate.Tick += sensorUpdate;

            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
            // _fileName is a field initializer, so it is already set when the constructor body
            // reads it.
            _readObj = _access.ReadParameterXmls(_facade.ApplicationCommonPath() + @"\" + _fileName,
                _access.GetConnectedProtocol.ToString());
            _readObjseq = _access.ReadParameterXmls(_facade.GetAbsSeqPath, _access.GetConnectedProtocol.ToString());
            _readObjseq_BB = _access.ReadParameterXmls(_facade.GetAbsSeqPath_BB, _access.GetConnectedProtocol.ToString());
            _readObjseq_llrr = _access.ReadParameterXmls(_facade.GetAbsSeqPath_LLRR,
                _access.GetConnectedProtocol.ToString());

            // The offset-reset sequence exists only for CAN. The field stays null otherwise,
            // and startWizard checks the protocol again before using it.
            if (_access.GetConnectedProtocol == RaceAbs_Protocol.CAN)
            {
                _readObjseq_resetpressuresensoroffset = _access.ReadParameterXmls(_facade.GetAbsResetPressureSensorOffset,
                    _access.GetConnectedProtocol.ToString());
            }
            // The same handler serves testing and read responses, but startWizard removes only the
            // testing subscription.
            _facade.TestingParameterCompleted += _facade_TestingParameterCompleted;
            _facade.ReadParameterCompleted += _facade_TestingParameterCompleted;
            _facade.DeviceNotAckowledging += _facade_DeviceNotAckowledging;

            Wizards.StartWizard += Wizards_StartWizard;
            // Sensors are added to _controlGroupDictionary before the wheels.
            ConstructSensors();
            ConstructWheels();
            _access.RegisterObserver(this);
            Unloaded += TestingAbsView_Unloaded;
        }

        /// <summary>
        /// Ignored while the tab lacks focus. Otherwise it cancels the wizard and testing token
        /// sources and re-enables the pump and all four wheels on the UI thread. A missing wheel
        /// key throws KeyNotFoundException, which is only logged.
        /// </summary>
        private void _facade_DeviceNotAckowledging(object sender, string e)
        {
            if (focusLost)
            {
                return;
            }
            try
            {
                wizzToken?.Cancel();
                TokenSrc()?.Cancel();
                Dispatcher.Invoke(() =>
                {
                    Pump_Button.IsEnabled = true;
                    _controlGroupDictionary[@"elgWheelRL"].SetEnable(true);
                    _controlGroupDictionary[@"elgWheelFR"].SetEnable(true);
                    _controlGroupDictionary[@"elgWheelRR"].SetEnable(true);
                    _controlGroupDictionary[@"elgWheelFL"].SetEnable(true);
                });
            }
            catch (Exception exception)
            {
                mylog.Error(exception.Message, nameof(_facade_DeviceNotAckowledging));
            }
        }

        private void Wizards_StartWizard(object sender, SeqArgs e)
        {
            startWizard(e.Sequence);
        }

        /// <summary>
        /// Suspends polling and response handling for the whole wizard. Both starters show modal
        /// windows, so WizardEndActivation on the last line runs only after the window has closed.
        /// It restores polling and the subscription in every branch, including the invalid one.
        /// </summary>
        private void startWizard(SeqInterpreter.InternalSequences sequence)
        {
            tmrUpdate.IsEnabled = false;
            TokenSrc()?.Cancel();
            wizzToken = new CancellationTokenSource();
            _facade.TestingParameterCompleted -= _facade_TestingParameterCompleted;

            blockUpdate = true;
            wizardRunning = true;
            // Passed to each WizardControl. The non-interactive reset uses its own defaults
            // instead: an interval of 100 and a timeout of 60000.
            var intervallTimer = 60000;
            if (sequence == SeqInterpreter.InternalSequences.RepairBleeding_Standard)
            {
                StartWizardInteractive(new WizardControl(sequence, _readObjseq, wizzToken, _facade.TestSessionType,
                    intervallTimer));
            }
            else if (sequence == SeqInterpreter.InternalSequences.RepairBleeding_BanacedBar)
            {
                StartWizardInteractive(new WizardControl(sequence, _readObjseq_BB, wizzToken,
                    _facade.TestSessionType, intervallTimer));
            }
            else if (sequence == SeqInterpreter.InternalSequences.RepairBleeding_LLRR)
            {
                StartWizardInteractive(new WizardControl(sequence, _readObjseq_llrr, wizzToken,
                    _facade.TestSessionType, intervallTimer));
            }
            else if (sequence == SeqInterpreter.InternalSequences.Reset_Pressure_Sensor_Offset && _access.GetConnectedProtocol == RaceAbs_Protocol.CAN)
            {
                // StartWizarNonInteractive creates another wizzToken, which replaces the one made
                // above.
                StartWizarNonInteractive(sequence, _readObjseq_resetpressuresensoroffset, Session_Control_Type.IOControl_StopRoutine);
            }
            else
            {
                mylog.Error(@"Select a valid sequence", nameof(startWizard));
                // No window closes to renew the source cancelled above.
                testingTokenSrc = new CancellationTokenSource();
            }

            WizardEndActivation();
        }

        /// <summary>
        /// Hosts the wizard in a DXWindow owned by the main window. ShowDialog blocks until the
        /// window closes; Window_Closed then renews testingTokenSrc and clears wizzToken, and only
        /// after that is the completion handler detached here.
        /// </summary>
        private void StartWizardInteractive(IWizard ActiveWizzard)
        {
            mActiveWizzard = ActiveWizzard;
            var child = new DXWindow
            {
                Title = "Wizard Control",
                Content = ActiveWizzard,
                Height = 600,
                Width = 800
            };
            var uriSource = new Uri("pack://application:,,,/RaceAbsViewMvvm;component/Resources/RaceAbs_New.ico",
                UriKind.RelativeOrAbsolute);
            child.Icon = BitmapFrame.Create(uriSource);
            child.ResizeMode = ResizeMode.CanMinimize;
            child.Loaded += Window_Loaded;
            child.Closing += Window_Closing;
            child.Closed += Window_Closed;
            child.Owner = Application.Current.MainWindow;
            ActiveWizzard.IOControlByLocalIdentifierCompleted += ActiveWizzardOnIoControlByLocalIdentifierCompleted;

            ThemeManager.SetThemeName(child, _access.ThemeName);
            child.ShowDialog();
            ActiveWizzard.IOControlByLocalIdentifierCompleted -= ActiveWizzardOnIoControlByLocalIdentifierCompleted;
        }

        /// <summary>
        /// Undoes the suspension made in startWizard. This += pairs with the -= in startWizard, so
        /// the response handler stays subscribed exactly once; calling it without that removal
        /// would deliver each response twice.
        /// </summary>
        private void WizardEndActivation()
        {
            // Activate Testing View - TestingSensorParameter
            // VT: 2518030 unlock sending parameter after closing the wizard view 
            wizardRunning = false;
            blockUpdate = false;
            _facade.TestingParameterCompleted += _facade_TestingParameterCompleted;
            tmrUpdate.IsEnabled = true;
        }

        /// <summary>
        /// Renews the testing token source that startWizard cancelled, so later buttons and polls
        /// get a live one. It also drops wizzToken, so the ?. cancels elsewhere do nothing until
        /// the next wizard.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            mActiveWizzard.WindowClosed(e);
            testingTokenSrc = new CancellationTokenSource();
            mActiveWizzard.IOControlByLocalIdentifierCompleted -= ActiveWizzardOnIoControlByLocalIdentifierCompleted;
            wizzToken = null;
        }

        /// <summary>
        /// The wizard receives the CancelEventArgs itself, so setting Cancel there keeps the window
        /// open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            mActiveWizzard.WindowClosing(e);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            mActiveWizzard.WizardControl_LayoutUpdated();
        }

        /// <summary>
        /// Follows the same lifecycle as StartWizardInteractive, except that the wizard is itself a
        /// window. Every handler attached before ShowDialog is removed once the modal call returns.
        /// </summary>
        private void StartWizarNonInteractive(SeqInterpreter.InternalSequences sequence, ReadParametersObjs objs, Session_Control_Type session, int intervalTimer = 100)
        {
            var timeOutDefault = 60000;
            wizzToken = new CancellationTokenSource();
            var wizard = new LoadingWizard_NI(sequence, objs, wizzToken, session, intervalTimer, timeOutDefault);
            mActiveWizzard = wizard;
            mActiveWizzard.IOControlByLocalIdentifierCompleted += ActiveWizzardOnIoControlByLocalIdentifierCompleted;
            wizard.Loaded += Window_Loaded;
            wizard.Closing += Window_Closing;
            wizard.Closed += Window_Closed;

            ThemeManager.SetThemeName(wizard, _access.ThemeName);
            wizard.Owner = Application.Current.MainWindow;
            wizard.ShowDialog();
            mActiveWizzard.IOControlByLocalIdentifierCompleted -= ActiveWizzardOnIoControlByLocalIdentifierCompleted;
            wizard.Loaded -= Window_Loaded;
            wizard.Closing -= Window_Closing;
            wizard.Closed -= Window_Closed;
        }

        /// <summary>
        /// Applies a device response to the page. Responses for another parameter file, and
        /// responses arriving while the device is neither Online nor Offline, are dropped; those
        /// two early returns leave blockUpdate unchanged.
        /// </summary>
        private void _facade_TestingParameterCompleted(object sender, AbsCompletedEventArgs<Response.MemoryObj> e)
        {
            try
            {
                if (e.MemoryData != null)
                {
                    // Only the first entry's FileName is compared; a null MemoryData skips this
                    // filter entirely.
                    if (!e.MemoryData[0].FileName.Equals(_fileName))
                    {
                        return;
                    }
                }
                // A response is applied only while the device is online or in disconnected mode;
                // anything else is discarded.
                if (_access.DeviceState != CommunicationState.Online &&
                    _access.DeviceState != CommunicationState.Offline)
                {
                    return;
                }
                if (e.Error == null)
                {
                    
                    foreach (var memObj in e.MemoryData)
                    {
                        if (memObj == null)
                        {
                            continue;
                        }
                        foreach (var dataSegment in memObj.DataSegments.ToList())
                        {
                            var key = dataSegment.Key;
                            // Example: a segment keyed elgWheelRL updates the RL brake control, a
                            // key containing Block starts the pump timer, and a key containing
                            // pumpoff stops it. Keys matching none of these are skipped.
                            if (_controlGroupDictionary.ContainsKey(key))
                            {
                                var data = dataSegment.Value;
                                // The converter from SubLookup is set before the value, so the
                                // value is shown through this response's converter. A matched key
                                // missing from SubLookup throws into the catch below.
                                _controlGroupDictionary[key].UpdateConverter(memObj.SubLookup[key].AbsConverter);
                                _controlGroupDictionary[key].UpdateValue(ref data);
                                mTimeSensorUpdate = DateTime.Now;
                            }
                            else if (key.Contains(@"Block"))
                            {
                                // A block reply from a wheel deactivation starts the 1800 ms
                                // pump-off countdown.
                                EnableTimerDispatcher(tmrPump, true);
                            }
                            else if (key.Contains(@"pumpoff"))
                            {
                                // A pumpoff reply stops the countdown and resumes polling, which
                                // stays off after a non-RaceAbsI release or pump-on.
                                EnableTimerDispatcher(tmrPump, false);
                                tmrUpdate.IsEnabled = true;
                            }
                        }
                    }
                }
                else
                {
                    mylog.Error("Test parameter error", e.Error, nameof(_facade_TestingParameterCompleted));
                }

                // Cleared even after an error, here or in the catch, so the next poll can start.
                blockUpdate = false;
            }
            catch (Exception exception)
            {
                mylog.Error(exception.Message, exception, nameof(_facade_TestingParameterCompleted));
                blockUpdate = false;
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the change on this control's thread and blocks the caller until
        /// it is done.
        /// </summary>
        private void EnableTimerDispatcher(Timer tmr, bool enabled)
        {
            Dispatcher.Invoke(() => { tmr.Enabled = enabled; });
        }

        /// <summary>
        /// Creates a brake control for each entry in the Wheel group. The four known names are
        /// placed in their panels with their button handlers; any other name is registered but not
        /// shown. The group indexer throws if the file has no Wheel group.
        /// </summary>
        private void ConstructWheels()
        {
            _readObj.ReadGroupSeperateParameters[@"Wheel"].ForEach(objs =>
            {
                var sUc = new UserControlWheelBrake
                {
                    Name = objs.ParameterName,
                    Mantissa = objs.Mantissa
                };
                // Two 4* columns split the measurement grid evenly.
                sUc.Speed_Sensor.MeasurementGrid.ColumnDefinitions[0].Width = new GridLength(4, GridUnitType.Star);
                sUc.Speed_Sensor.MeasurementGrid.ColumnDefinitions[1].Width = new GridLength(4, GridUnitType.Star);


                switch (objs.ParameterName)
                {
                    case @"elgWheelRL":
                        elgWheelRL.Children.Add(sUc);
                        sUc.Brake_Button.Activated += elgWheelRL_Activated;
                        sUc.Brake_Button.Deactivated += elgWheelRL_Deactivated;
                        break;
                    case @"elgWheelFR":
                        elgWheelFR.Children.Add(sUc);
                        sUc.Brake_Button.Activated += elgWheelFR_Activated;
                        sUc.Brake_Button.Deactivated += elgWheelFR_Deactivated;
                        break;
                    case @"elgWheelRR":
                        elgWheelRR.Children.Add(sUc);
                        sUc.Brake_Button.Activated += elgWheelRR_Activated;
                        sUc.Brake_Button.Deactivated += elgWheelRR_Deactivated;
                        break;
                    case @"elgWheelFL":
                        elgWheelFL.Children.Add(sUc);
                        sUc.Brake_Button.Activated += elgWheelFL_Activated;
                        sUc.Brake_Button.Deactivated += elgWheelFL_Deactivated;
                        break;
                }

                // CancellationToken.None means this setup step cannot be cancelled.
                sUc.UpdateSubSubControls(objs, CancellationToken.None);
                _controlGroupDictionary.Add(objs.ParameterName, sUc);
            });
        }

        /// <summary>
        /// Fires 1800 ms after a block reply and stops itself, so pump-off is sent only once. It
        /// frees the pump and all wheels, and polling is paused while ReadPumpOff is sent.
        /// </summary>
        private void tmrPump_Tick(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            tmrPump.Enabled = false;
            Pump_Button.IsEnabled = true;
            _controlGroupDictionary[@"elgWheelRL"].SetEnable(true);
            _controlGroupDictionary[@"elgWheelFR"].SetEnable(true);
            _controlGroupDictionary[@"elgWheelRR"].SetEnable(true);
            _controlGroupDictionary[@"elgWheelFL"].SetEnable(true);
            _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadPumpOff"] }, TokenSrc(), _facade.PumpBrakeActivationSessionType);
            tmrUpdate.IsEnabled = true;
        }


        /// <summary>
        /// Releasing one wheel locks the other three and the pump, so only one actuation runs at a
        /// time. On RaceAbsI, pump-on and release go in one request and polling resumes at once. On
        /// other protocols only release is sent, and polling stays off until deactivation or a
        /// pumpoff reply. The other three Activated handlers repeat this for their wheels.
        /// </summary>
        private void elgWheelRL_Activated(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            _controlGroupDictionary[@"elgWheelFR"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelRR"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelFL"].SetEnable(false);
            Pump_Button.IsEnabled = false;
            if (_access.GetConnectedProtocol == RaceAbs_Protocol.RaceAbsI)
            {
                _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadPumpOn"], _readObj.ReadParameters[@"ReadDataBrakeReleaseRL"] },
                    TokenSrc(), _facade.PumpBrakeActivationSessionType);
                tmrUpdate.IsEnabled = true;
            }
            else
            {
                _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadDataBrakeReleaseRL"] },
                    TokenSrc(), _facade.PumpBrakeActivationSessionType);
            }
        }

        /// <summary>
        /// Assigns a fresh token source so the block request does not carry one cancelled earlier.
        /// It disables this wheel until the pump timer tick re-enables all of them, then resumes
        /// polling. The other Deactivated handlers do the same for their wheels.
        /// </summary>
        private void elgWheelRL_Deactivated(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            testingTokenSrc = new CancellationTokenSource();
            _controlGroupDictionary[@"elgWheelRL"].SetEnable(false);
            _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadDataBrakeBlockRL"] }, TokenSrc(), _facade.PumpBrakeActivationSessionType);
            tmrUpdate.IsEnabled = true;
        }

        private void elgWheelFR_Activated(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            _controlGroupDictionary[@"elgWheelRL"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelRR"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelFL"].SetEnable(false);
            Pump_Button.IsEnabled = false;
            if (_access.GetConnectedProtocol == RaceAbs_Protocol.RaceAbsI)
            {
                _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadPumpOn"], _readObj.ReadParameters[@"ReadDataBrakeReleaseFR"] },
                    TokenSrc(), _facade.PumpBrakeActivationSessionType);
                tmrUpdate.IsEnabled = true;
            }
            else
            {
                _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadDataBrakeReleaseFR"] },
                    TokenSrc(), _facade.PumpBrakeActivationSessionType);
            }
        }

        private void elgWheelFR_Deactivated(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            testingTokenSrc = new CancellationTokenSource();
            _controlGroupDictionary[@"elgWheelFR"].SetEnable(false);
            _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadDataBrakeBlockFR"] }, TokenSrc(), _facade.PumpBrakeActivationSessionType);
            tmrUpdate.IsEnabled = true;
        }

        private void elgWheelRR_Activated(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            _controlGroupDictionary[@"elgWheelRL"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelFR"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelFL"].SetEnable(false);
            Pump_Button.IsEnabled = false;
            if (_access.GetConnectedProtocol == RaceAbs_Protocol.RaceAbsI)
            {
                _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadPumpOn"], _readObj.ReadParameters[@"ReadDataBrakeReleaseRR"] },
                    TokenSrc(), _facade.PumpBrakeActivationSessionType);
                tmrUpdate.IsEnabled = true;
            }
            else
            {
                _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadDataBrakeReleaseRR"] },
                    TokenSrc(), _facade.PumpBrakeActivationSessionType);
            }
        }

        private void elgWheelRR_Deactivated(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            testingTokenSrc = new CancellationTokenSource();
            _controlGroupDictionary[@"elgWheelRR"].SetEnable(false);
            _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadDataBrakeBlockRR"] }, TokenSrc(), _facade.PumpBrakeActivationSessionType);
            tmrUpdate.IsEnabled = true;
        }

        private void elgWheelFL_Activated(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            _controlGroupDictionary[@"elgWheelRL"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelFR"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelRR"].SetEnable(false);
            Pump_Button.IsEnabled = false;
            if (_access.GetConnectedProtocol == RaceAbs_Protocol.RaceAbsI)
            {
                _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadPumpOn"], _readObj.ReadParameters[@"ReadDataBrakeReleaseFL"] },
                    TokenSrc(), _facade.PumpBrakeActivationSessionType);
                tmrUpdate.IsEnabled = true;
            }
            else
            {
                _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadDataBrakeReleaseFL"] },
                    TokenSrc(), _facade.PumpBrakeActivationSessionType);
            }
        }

        private void elgWheelFL_Deactivated(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            testingTokenSrc = new CancellationTokenSource();
            _controlGroupDictionary[@"elgWheelFL"].SetEnable(false);
            _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadDataBrakeBlockFL"] }, TokenSrc(), _facade.PumpBrakeActivationSessionType);
            tmrUpdate.IsEnabled = true;
        }

        /// <summary>
        /// Locks all wheels and sends ReadPumpOn with a fresh token source. Polling resumes here
        /// only on RaceAbsI; otherwise it stays off until pumpoff_Deactivated or a pumpoff reply.
        /// </summary>
        private void pumpon_Activated(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            testingTokenSrc = new CancellationTokenSource();
            _controlGroupDictionary[@"elgWheelRL"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelFR"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelRR"].SetEnable(false);
            _controlGroupDictionary[@"elgWheelFL"].SetEnable(false);
            _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadPumpOn"] }, TokenSrc(), _facade.PumpBrakeActivationSessionType);
            if (_access.GetConnectedProtocol == RaceAbs_Protocol.RaceAbsI)
            {
                tmrUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Frees all wheels and sends ReadPumpOff. The reply to it also stops the pump timer if
        /// that timer was running.
        /// </summary>
        private void pumpoff_Deactivated(object sender, EventArgs e)
        {
            tmrUpdate.IsEnabled = false;
            _controlGroupDictionary[@"elgWheelRL"].SetEnable(true);
            _controlGroupDictionary[@"elgWheelFR"].SetEnable(true);
            _controlGroupDictionary[@"elgWheelRR"].SetEnable(true);
            _controlGroupDictionary[@"elgWheelFL"].SetEnable(true);
            _access.TestingParameter(new[] { _readObj.ReadParameters[@"ReadPumpOff"] }, TokenSrc(), _facade.PumpBrakeActivationSessionType);
            tmrUpdate.IsEnabled = true;
        }

        /// <summary>
        /// Setting focusLost and blockUpdate stops polling and makes DeviceNotAckowledging return
        /// early. testingTokenSrc is dropped without being cancelled, so TokenSrc creates a new one
        /// when the page is used again.
        /// </summary>
        private void TestingAbsView_Unloaded(object sender, RoutedEventArgs e)
        {
            blockUpdate = true;
            focusLost = true;
            try
            {
                testingTokenSrc = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Cancels the wizard token when the wizard's IO step was cancelled or failed, or completed
        /// as a routine with code 3 or higher. Codes below 3 leave the wizard running.
        /// </summary>
        private void ActiveWizzardOnIoControlByLocalIdentifierCompleted(object sender,
            AsyncCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                mylog.Trace(@"Forcing sensor session back to default on failure 1", nameof(ActiveWizzardOnIoControlByLocalIdentifierCompleted));
                wizzToken?.Cancel();
            }
            else
            {
                if (e is RoutineCompletedEventArgs routineArgs)
                {
                    mylog.Trace(@"Forcing sensor session back to default on failure 2", nameof(ActiveWizzardOnIoControlByLocalIdentifierCompleted));
                    if (routineArgs.RoutineCode >= 3)
                    {
                        wizzToken.Cancel();
                    }
                }
            }
        }

        #endregion

        #region Sensors

        /// <summary>
        /// Adds a read-only measurement control for each ReadSensor entry to the sensor panel. If
        /// that group is missing, the panel stays empty.
        /// </summary>
        private void ConstructSensors()
        {
            if (_readObj.ReadGroupSeperateParameters.ContainsKey(@"ReadSensor"))
            {
                _readObj.ReadGroupSeperateParameters[@"ReadSensor"].ForEach(objs =>
                {
                    var sUc = new UserControlMeasurementValue
                    {
                        Name = objs.ParameterName,
                        ValidateMeasuredValue = false,
                        MeasurementName = objs.DisplayName,
                        Height = 34,
                        Width = 260,
                        Margin = new Thickness(2, 5, 2, 2),
                        ShowWarning = objs.Showwarning,
                        Mantissa = objs.Mantissa,
                        ToolTipString = objs.ToolTip
                    };
                    sUc.TextBox_Obj.IsReadOnly = true;
                    Sensor_Items.Children.Add(sUc);
                    _controlGroupDictionary.Add(objs.ParameterName, sUc);
                });
            }
        }

        /// <summary>
        /// DispatcherTimer tick. The elapsed check uses the Seconds component and integer division:
        /// with the 250 ms interval, 250 / 1000 is 0, so it returns early only when that component
        /// is below 0. A poll is then sent unless one is outstanding, the tab lacks focus or a
        /// wizard is running.
        /// </summary>
        private void sensorUpdate(object sender, EventArgs e)
        {
            var elapsedTime = DateTime.Now.Subtract(mTimeSensorUpdate);
            if (elapsedTime.Seconds < tmrUpdate.Interval.Milliseconds / 1000)
            {
                return;
            }

            if (!blockUpdate && !focusLost && !wizardRunning)
            {
                UpdateSensors();
            }
        }

        /// <summary>
        /// Sets blockUpdate so later ticks send nothing until the response handler clears it. On
        /// RaceAbsI it reads ReadWheel plus every ReadSensor entry with the test session type;
        /// other protocols read three fixed parameters with the read session type.
        /// </summary>
        private void UpdateSensors()
        {
            blockUpdate = true;
            if (_access.GetConnectedProtocol == RaceAbs_Protocol.RaceAbsI)
            {
                _access.TestingSensorParameter(
                    new List<Response.MemoryObj>{_readObj.ReadParameters[@"ReadWheel"]}.Concat(_readObj.ReadGroupSeperateParameters[@"ReadSensor"]).ToArray(),
                    TokenSrc(),_facade.TestSessionType);
            }
            else
            {
                _access.TestingSensorParameter(
                    new[]
                    {
                        _readObj.ReadParameters[@"ReadWheel"],
                        _readObj.ReadParameters[@"ReadSensors"],
                        _readObj.ReadParameters[@"ReadMultiSwitch"]
                    }, TokenSrc(), _facade.ReadSessionType);
            }
        }

        #endregion

        #endregion

        #region GUI Structure

        /// <summary>
        /// Also acts as the response filter: responses whose first MemoryObj names a different file
        /// are ignored.
        /// </summary>
        private string _fileName = @"Testing.xml";
        #endregion

        #region Wizard Control

        /// <summary>
        /// The wizard currently shown. The window event handlers forward to it, so it must be set
        /// before ShowDialog is called.
        /// </summary>
        private IWizard mActiveWizzard;
        /// <summary>
        /// Read by sensorUpdate and TabGotFocusObserver to hold polling off while a wizard runs.
        /// </summary>
        private bool wizardRunning;
        /// <summary>
        /// Cancelled by device-not-acknowledging events and by failed IO steps. It is null between
        /// wizards, which the ?. calls allow.
        /// </summary>
        private CancellationTokenSource wizzToken;

        #endregion

        #region IObserver

        /// <summary>
        /// Observer callback from the access manager that ignores both arguments. When the tab has
        /// focus, it renews the testing token, resumes polling and re-enables every button on the
        /// UI thread.
        /// </summary>
        public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (!focusLost)
                {
                    testingTokenSrc = new CancellationTokenSource();
                    tmrUpdate.IsEnabled = true;
                    blockUpdate = false;
                    Pump_Button.IsEnabled = true;
                    _controlGroupDictionary[@"elgWheelRL"].SetEnable(true);
                    _controlGroupDictionary[@"elgWheelFR"].SetEnable(true);
                    _controlGroupDictionary[@"elgWheelRR"].SetEnable(true);
                    _controlGroupDictionary[@"elgWheelFL"].SetEnable(true);
                }
            }));
        }
        /// <summary>
        /// Returns the shared source, creating it when null. Reading Token throws
        /// ObjectDisposedException on a disposed source, so the catch replaces it, and the result
        /// is never null. A cancelled but undisposed source is returned as is, which is why the
        /// handlers assign new ones themselves.
        /// </summary>
        public CancellationTokenSource TokenSrc()
        {
            try
            {
                if (testingTokenSrc is null)
                {
                    testingTokenSrc = new CancellationTokenSource();
                }
                // ReSharper disable once UnusedVariable
                var token = testingTokenSrc.Token;
            }
            catch (Exception exception)
            {
                testingTokenSrc = new CancellationTokenSource();
                mylog.Error(@"Error accessing token so new token to exe tasks", exception, nameof(TokenSrc));
            }
            return testingTokenSrc;
        }


        /// <summary>
        /// Shared by polling and every button command; it is replaced after any step that may have
        /// cancelled it.
        /// </summary>
        private CancellationTokenSource testingTokenSrc;

        /// <summary>
        /// The first call after focus was lost starts the page: a new token, ribbon and terminal
        /// status set to false, polling on and all buttons enabled. After that, focusing the Start
        /// Wizard button sets blockUpdate to pause polling, while focus elsewhere clears it unless
        /// a wizard is running.
        /// </summary>
        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
            if (focusLost)
            {
                testingTokenSrc = new CancellationTokenSource();
                focusLost = false;
                _access.SetRibbonStatus(false);
                _access.SetTerminalStatus(false);
                mylog.Debug("Testing page got focus", nameof(TabGotFocusObserver));
                tmrUpdate.IsEnabled = true;
                blockUpdate = false;
                Dispatcher.Invoke(new Action(() =>
                {
                    Pump_Button.IsEnabled = true;
                    _controlGroupDictionary[@"elgWheelRL"].SetEnable(true);
                    _controlGroupDictionary[@"elgWheelFR"].SetEnable(true);
                    _controlGroupDictionary[@"elgWheelRR"].SetEnable(true);
                    _controlGroupDictionary[@"elgWheelFL"].SetEnable(true);
                }));
            }

            if (e.NewFocus is SimpleButton simpleButton && simpleButton.Content.Equals(@"Start Wizard"))
            {
                blockUpdate = true;
            }
            else
            {
                if (blockUpdate && !wizardRunning)
                {
                    blockUpdate = false;
                }
            }
        }

        /// <summary>
        /// Does nothing for any user level.
        /// </summary>
        public void UpdateUserLevel(UserLevel level)
        {
        }

        /// <summary>
        /// Always returns true and leaves uplist untouched.
        /// </summary>
        public bool UpdateOfflineUpdater(Dictionary<string, List<Response.MemoryObj>> uplist)
        {
            return true;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void DumpMetatData()
        {
        }

        #endregion
    }
}
