/*
 * Runs a SeqInterpreter that is handed this window and works through a sequence without user
 * input. The interpreter reports progress and pauses through its events, and the window sends the
 * requests through AbsAccessManager, choosing the path by protocol. All outcomes come back as
 * facade events and are funnelled into IOControlByLocalIdentifierCompleted, matched to the last
 * request through currentParam. The constructor attaches only the non-acknowledge handler.
 * WizardControl_LayoutUpdated attaches the result handlers and starts the run, WindowClosing
 * detaches the interpreter, and WindowClosed detaches the facade and drops the sensor token
 * source.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using DevExpress.Xpf.Core;
using RaceAbsLogging;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using RaceAbsViewMvvm.Interface;
using RaceAbsViewMvvm.Sequenzen;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    /// Runs a test sequence without asking the user anything: the window shows the step, its
    /// text and the progress, goes on by itself at a pause and closes itself at the end. A run
    /// that failed shows its text first.
    /// </summary>
    public partial class LoadingWizard_NI : DXWindow, IWizard, INotifyPropertyChanged
    {
        private readonly Logger myLog = Logger.GetLogger();
        private readonly AbsAccessManager _access;
        private readonly IFacade _facade;
        private readonly SeqInterpreter mInterpreter;
        private readonly ReadParametersObjs _readObj;
        /// <summary>
        /// Supplied by the caller and passed with every request; this window never cancels or
        /// disposes it.
        /// </summary>
        private readonly CancellationTokenSource tokenSrc;
        private readonly Session_Control_Type SessionType;
        /// <summary>
        /// Created on first use by WizardSensorTokenSrc; the same source is handed out until
        /// WindowClosed clears it.
        /// </summary>
        private CancellationTokenSource sensorTokenSrc;
        /// <summary>
        /// Set by every request. _facade_GenericRequestCompleted forwards only the completion named
        /// after it, so only the latest request's generic completion gets through.
        /// </summary>
        private string currentParam;
        private string _step;
        private string _comment;
        private string _waitMsg;
        private string _responseText;
        private int _progress;
        private int _cntdwn;

        public LoadingWizard_NI(SeqInterpreter.InternalSequences sequence, ReadParametersObjs objs, CancellationTokenSource wizzToken,
            Session_Control_Type session, int intervalTimer, int exitTimer)
        {
            InitializeComponent();
            _readObj = objs;
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
            tokenSrc = wizzToken;
            SessionType = session;
            // The enum name with underscores turned into spaces, e.g. A_B gives the title "A B".
            Title = sequence.ToString().Replace('_', ' ');
            mInterpreter = new SeqInterpreter(this, sequence, intervalTimer, exitTimer);
            mInterpreter.InterpreterProgressChanged += mInterpreter_InterpreterProgressChanged;
            mInterpreter.InterpreterDone += mInterpreter_InterpreterDone;
            // Attached at once, unlike the result handlers, which wait for
            // WizardControl_LayoutUpdated. A non-acknowledge that arrives before the run starts
            // still raises the completion event.
            _facade.DeviceNotAckowledging += FacadeOnDeviceNotAckowledging;
            DataContext = this;
        }

        public event IOControlByLocalIdentifierCompletedEventHandler IOControlByLocalIdentifierCompleted;

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        public string Step
        {
            get { return _step; }
            set
            {
                // The prefix is stored with the value, so after Step = "3" the getter returns
                // "Step 3". Writing the getter's value back would give "Step Step 3".
                _step = "Step " + value;
                RaisePropertyChanged("Step");
            }
        }

        public string Comment
        {
            get { return _comment; }
            set
            {
                _comment = value;
                RaisePropertyChanged("Comment");
            }
        }

        /// <summary>Milliseconds left of the current wait; shown in whole seconds.</summary>
        public int CountdownSleep
        {
            get { return _cntdwn; }
            set
            {
                _cntdwn = value;
                // Uses integer division: 2500 gives "Wait for 2 seconds...", 999 gives "Wait for 0
                // seconds...", and only exactly 0 clears the message. Only WaitMsg notifies;
                // CountdownSleep itself raises no PropertyChanged.
                WaitMsg = value == 0 ? string.Empty : "Wait for " + (value / 1000).ToString() + " seconds...";
            }
        }

        public string WaitMsg
        {
            get { return _waitMsg; }
            set
            {
                _waitMsg = value;
                RaisePropertyChanged("WaitMsg");
            }
        }

        public string ResponseText
        {
            get { return _responseText; }
            set
            {
                _responseText = value;
                RaisePropertyChanged("ResponseText");
            }
        }

        /// <summary>The share of the sequence's commands done, in percent.</summary>
        public int Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                RaisePropertyChanged("Progress");
            }
        }

        public System.Drawing.Image StepImage
        {
            // Dispatcher.Invoke is synchronous. A caller on a worker thread waits until the UI
            // thread has set the image; a caller on the UI thread runs it directly.
            set { Dispatcher.Invoke(new Action(() => pictureBoxLoading.Image = value)); }
        }

        /// <summary>The token source of the sensor reads; a new one once the window closed.</summary>
        public CancellationTokenSource SensorTokenSource
        {
            get { return WizardSensorTokenSrc(); }
        }

        public CancellationTokenSource WizardSensorTokenSrc()
        {
            if (sensorTokenSrc == null)
            {
                sensorTokenSrc = new CancellationTokenSource();
            }
            return sensorTokenSrc;
        }

        #endregion

        #region Requests

        /// <summary>
        /// Sends the request the definition names "ReadParameter" + param by the protocol's path,
        /// as the interactive wizard does.
        /// </summary>
        public void IOControlByLocalIdentifierAsync(string param)
        {
            currentParam = param;
            // E.g. param "5" looks up the key "ReadParameter5". The lookup happens before the
            // protocol is checked, and the UDS branch repeats it inside
            // ExecuteWizardGenericRequest.
            MemoryObj[] objs = _readObj.ReadSeperateParameters["ReadParameter" + param].ToArray();
            // KWP1281 and any protocol other than UDS send the objects directly with the caller's
            // token and session. UDS sends the generic request IO_Identifier, whose end is matched
            // in _facade_GenericRequestCompleted.
            if (_access.GetConnectedProtocol == RaceAbs_Protocol.KWP1281)
            {
                _access.TestingParameter(objs, tokenSrc, SessionType);
            }
            else if (_access.GetConnectedProtocol == RaceAbs_Protocol.UDS)
            {
                ExecuteWizardGenericRequest("IO_Identifier", param);
            }
            else
            {
                _access.WizardTestingParameter(objs, tokenSrc, SessionType);
            }
        }

        public void ChangeSession(string param)
        {
            ExecuteWizardGenericRequest("SessionChange", param);
        }

        public void EcuSoftReset(string param)
        {
            ExecuteWizardGenericRequest("ECUSoftReset", param);
        }

        private void ExecuteWizardGenericRequest(string request, string param)
        {
            currentParam = param;
            // The completion name is param + "_Wizard_Completed", e.g. "5_Wizard_Completed".
            // _facade_GenericRequestCompleted rebuilds the same pattern from currentParam, so both
            // places must change together.
            _access.ExecuteGenericRequests(request, param + "_Wizard_Completed",
                _readObj.ReadSeperateParameters["ReadParameter" + param].ToArray(), tokenSrc, SessionType);
        }

        private void OnIOControlByLocalIdentifierCompleted(AsyncCompletedEventArgs e)
        {
            IOControlByLocalIdentifierCompleted?.Invoke(this, e);
        }

        /// <summary>
        /// Results of Testing.xml belong to the testing page. A routine result (memory address 49
        /// with data segments) goes on with the code in the byte of its first segment.
        /// </summary>
        private void _facade_TestingParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            // Any exception in this handler, including one from reading the first item, is only
            // logged. The sequence then gets no completion for this result.
            try
            {
                if (e.MemoryData != null && e.MemoryData[0].FileName.Equals("Testing.xml", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                AsyncCompletedEventArgs result = e;
                MemoryObj obj = e.MemoryData?[0];
                // obj.Data is checked for null, but the value is taken from DataSegments. Without
                // a segment, or when the segment has no array, the original e is forwarded
                // unchanged.
                if (obj != null && obj.MemoryAddress == 49 && obj.Data != null && obj.DataSegments.Count > 0)
                {
                    var segment = obj.DataSegments.First();
                    var data = segment.Value;
                    if (data.Array != null)
                    {
                        // Arguments are evaluated left to right, so EcuToUser runs first with data
                        // by reference, and the status byte is then read at data.Offset as the
                        // converter left it. E.g. a segment left unchanged with Offset 4 yields
                        // data.Array[4].
                        result = new RoutineCompletedEventArgs(e, obj.SubLookup[segment.Key].AbsConverter.EcuToUser(ref data, 0), data.Array[data.Offset]);
                    }
                }
                OnIOControlByLocalIdentifierCompleted(result);
            }
            catch (Exception ex)
            {
                myLog.Error(ex.Message, ex, "_facade_TestingParameterCompleted");
            }
        }

        /// <summary>A failed session change ends the run.</summary>
        private void _facade_ChangeSessionCompleted(object sender, ChangeSessionCompletedEventArgs e)
        {
            // Only failures are forwarded here. ChangeSession goes through
            // ExecuteWizardGenericRequest, so a completed change reaches the sequence through
            // _facade_GenericRequestCompleted.
            if (e.Error != null)
            {
                OnIOControlByLocalIdentifierCompleted(e);
            }
        }

        /// <summary>Forwards the end of the wizard's own generic request, success or failure.</summary>
        private void _facade_GenericRequestCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (e.GenericRequest == currentParam + "_Wizard_Completed")
            {
                OnIOControlByLocalIdentifierCompleted(e);
            }
        }

        private void FacadeOnDeviceNotAckowledging(object sender, string e)
        {
            // The device's message becomes the Error of a result that is not cancelled, with false
            // as its user state.
            OnIOControlByLocalIdentifierCompleted(new AsyncCompletedEventArgs(new Exception(e), false, false));
        }

        #endregion

        #region Window

        /// <summary>The window is shown: the handlers are attached and the sequence starts.</summary>
        public void WizardControl_LayoutUpdated()
        {
            // Each call adds the three handlers again and restarts the interpreter. It must
            // therefore run once per window, or results are forwarded more than once.
            _facade.TestingParameterCompleted += _facade_TestingParameterCompleted;
            _facade.ChangeSessionCompleted += _facade_ChangeSessionCompleted;
            _facade.GenericRequestCompleted += _facade_GenericRequestCompleted;
            mInterpreter.runInterpreter();
        }

        public void WindowClosing(CancelEventArgs e)
        {
            // Detaching here keeps a late progress or done event from reaching the closing window,
            // e.g. from calling Close again through mInterpreter_InterpreterDone.
            mInterpreter.InterpreterProgressChanged -= mInterpreter_InterpreterProgressChanged;
            mInterpreter.InterpreterDone -= mInterpreter_InterpreterDone;
        }

        public void WindowClosed(EventArgs e)
        {
            _facade.TestingParameterCompleted -= _facade_TestingParameterCompleted;
            _facade.ChangeSessionCompleted -= _facade_ChangeSessionCompleted;
            _facade.GenericRequestCompleted -= _facade_GenericRequestCompleted;
            _facade.DeviceNotAckowledging -= FacadeOnDeviceNotAckowledging;
            // Dropped without cancelling; the next SensorTokenSource call creates a new source.
            sensorTokenSrc = null;
        }

        /// <summary>Shows the status of the last request, or the message that comes with it.</summary>
        public void SetCommandExeStatus(TestingExeStatus status, string optionalMsg)
        {
            if (status == TestingExeStatus.None)
            {
                ResponseText = string.Empty;
            }
            else
            {
                // A null or empty message falls back to the status's enum name.
                ResponseText = string.IsNullOrEmpty(optionalMsg) ? status.ToString() : optionalMsg;
            }
        }

        /// <summary>
        /// A pause would wait for the user: the run goes on by itself once the pause has been
        /// reached.
        /// </summary>
        private void mInterpreter_InterpreterProgressChanged(object sender, InterpreterProgressEventArgs e)
        {
            Progress = e.Percentage;
            if (e.Command == SeqInterpreter.Commands.BREAK)
            {
                // Queued with BeginInvoke, so the interpreter continues on the UI thread after
                // this handler has returned instead of being re-entered from inside its own
                // progress event.
                Dispatcher.BeginInvoke(new Action(mInterpreter.continueInterpreter));
            }
        }

        private void mInterpreter_InterpreterDone(object sender, AsyncCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Progress = 100;
                // A null e counts as success. On cancel or error, the last Comment is shown in a
                // modal box and Close waits until it is dismissed; Progress shows 100 in either
                // case.
                if (e != null && (e.Cancelled || e.Error != null))
                {
                    MessageBox.Show(this, _comment, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Close();
            }));
        }

        #endregion

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
