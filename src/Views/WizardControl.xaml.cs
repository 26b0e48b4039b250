/*
 * Hosts a step-by-step sequence in a WPF control. A SeqInterpreter, built with this control as its
 * wizard, drives the steps, and the control shows the interpreter's state (step, comment, preview,
 * image, countdown, status icons) and sends its requests to the connected unit. Requests go out
 * through AbsAccessManager, chosen by protocol or sent as tagged generic requests. Facade
 * completions and non-acknowledgements are filtered and passed on through the
 * IOControlByLocalIdentifierCompleted event. Setup is split: the constructor wires the interpreter
 * events and the non-acknowledge handler, WizardControl_LayoutUpdated attaches the remaining
 * facade handlers and starts the interpreter, and WindowClosing and WindowClosed detach them
 * again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsViewMvvm.Sequenzen;
using RaceAbsLogging;
using System.Threading;
using System.Linq;
using RaceAbsModel.Devices;
using RaceAbsLogic.Response;
using RaceAbsModel.DeviceService;
using RaceAbsViewMvvm.UserControls;
using System.Drawing;
using System.Resources;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    /// Interaction logic for WizardControl.xaml
    /// </summary>
    public partial class WizardControl : UserControl, Interface.IWizard, INotifyPropertyChanged
    {
        #region Var
        /// <summary>
        /// Shown as "Wizard" until the Step setter first runs, which then stores the value with a
        /// "Step " prefix.
        /// </summary>
        private string _step = "Wizard";
        private string _comment;
        private int _cntdwn;
        private readonly AbsAccessManager _access;
        private readonly IFacade _facade;
        private readonly SeqInterpreter mInterpreter;
        /// <summary>
        /// Holds the parameter lists for each request, looked up by the key "ReadParameter" plus
        /// the interpreter's param.
        /// </summary>
        private readonly ReadParametersObjs _readObj;
        /// <summary>
        /// The param of the last request sent; _facade_GenericRequestCompleted compares the
        /// completion tag against it.
        /// </summary>
        private string currentParam;
        /// <summary>
        /// Supplied by the caller and handed unchanged to every request this control sends.
        /// </summary>
        private CancellationTokenSource tokenSrc;
        private Logger myLog = Logger.GetLogger();

        private string _waitMsg;
        /// <summary>
        /// Passed with every request so the access layer runs it in the caller's session type.
        /// </summary>
        private Session_Control_Type SessionType;

        /// <summary>
        /// Token source
        /// </summary>
        private CancellationTokenSource sensorTokenSrc;

        /// <summary>
        /// The {0} placeholder takes the background colour. Comment and PreviewText insert their
        /// text as-is between head and tail, so any markup in that text is rendered by the browser
        /// control.
        /// </summary>
        private string htmlHead = "<html><body style='background-color:{0};'><p>";
        private string htmlTail = "</p></body></html>";
        #endregion

        #region Properties

        /// <summary>
        /// Check  the token is valid , if not , then generate new one
        /// </summary>
        public CancellationTokenSource SensorTokenSource { get { return WizardSensorTokenSrc(); } }

        /// <summary>
        /// Update the sensor data token
        /// </summary>
        /// <returns></returns>
        public CancellationTokenSource WizardSensorTokenSrc()
        {
            #region public CancellationTokenSource WizardSensorTokenSrc()
            // Only a null field triggers creation, so a source that has been cancelled is returned
            // as is. A new one appears only after WindowClosed has set the field back to null.
            try
            {
                if (sensorTokenSrc == null)
                {
                    sensorTokenSrc = null;
                    sensorTokenSrc = new CancellationTokenSource();
                }
            }
            catch (Exception ex)
            {
                myLog.Error("Error accessing token so new token to exe tasks", ex, "WizardSensorTokenSrc", 184);
            }
            return sensorTokenSrc;
            #endregion
        }

        public string Comment
        {
            get { return _comment; }
            set
            {
                // The setter may be called from interpreter or facade threads. Invoke blocks the
                // caller until the UI thread has stored the text, navigated the browser and raised
                // PropertyChanged.
                this.Dispatcher.Invoke(new Action(() =>
                    {
                        _comment = value;
                        WebComment.NavigateToString(String.Format(htmlHead, "fcfcfc") + _comment + htmlTail);
                        RaisePropertyChanged("Comment");
                    }));
            }
        }

        private string _respText = String.Empty;

        public int CountdownSleep
        {
            get { return _cntdwn; }
            set
            {
                _cntdwn = value;
                // The value is in milliseconds and integer division truncates. For example, 2500
                // gives 2 and "Wait for 2 seconds...", while 1 to 999 gives "Wait for 0
                // seconds...". Zero clears the message. Only WaitMsg raises PropertyChanged;
                // CountdownSleep itself does not.
                if (value == 0)
                    WaitMsg = String.Empty;
                else
                {
                    int cnt = value / 1000;
                    WaitMsg = "Wait for " + cnt.ToString() + " seconds...";
                }
            }
        }

        public string ResponseText
        {
            get { return _respText; }
            set
            {
                // Raised on the caller's thread with no Dispatcher; SetCommandExeStatus sets it
                // from inside its own Invoke.
                _respText = value;
                RaisePropertyChanged("ResponseText");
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

        public string PreviewText
        {
            get { return _previewText; }
            set
            {
                // Marshalled the same way as Comment. A different background colour sets the
                // preview apart from the comment pane.
                this.Dispatcher.Invoke(new Action(() =>
                    {
                        _previewText = value;
                        PreviewBrowser.NavigateToString(String.Format(htmlHead, "#fcfdee") + _previewText + htmlTail);
                        RaisePropertyChanged("PreviewText");
                    }));


            }
        }

        public string Step
        {
            get { return _step; }
            set
            {
                // For example, value "3" becomes "Step 3". The preview below is keyed by
                // mInterpreter.Step and not by the value passed; when that key is missing, the
                // preview keeps its old text.
                _step = "Step " + value;
                RaisePropertyChanged("Step");
                if (mInterpreter.MainSteps.ContainsKey(mInterpreter.Step))
                    PreviewText = String.Join(Environment.NewLine, mInterpreter.MainSteps[mInterpreter.Step].ToArray());
            }
        }

        /// <summary>
        /// The PictureBox is read directly, so the getter must be used from the UI thread; the
        /// setter marshals to it, since the interpreter sets images from its timer and from the
        /// facade's completion thread.
        /// </summary>
        public System.Drawing.Image StepImage { 
            get { return pictureBoxLoading.Image; }
            set { this.Dispatcher.Invoke(new Action(() => pictureBoxLoading.Image = value)); }
        }

        private string _previewText= String.Empty;

        #endregion
        /// <summary>
        /// The facade of whichever protocol is connected at construction is kept and used for every
        /// later subscription and unsubscription, even if the connection changes.
        /// </summary>
        public WizardControl(SeqInterpreter.InternalSequences sequence, ReadParametersObjs obj, CancellationTokenSource src, Session_Control_Type type, int exitTimer) {
            InitializeComponent();
            _readObj = obj;
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
            tokenSrc = src;
            SessionType = type;
            mInterpreter = new SeqInterpreter(this, sequence, 100, exitTimer);
            mInterpreter.InterpreterProgressChanged += mInterpreter_InterpreterProgressChanged;
            mInterpreter.InterpreterDone += mInterpreter_InterpreterDone;
            mInterpreter.InterpreterStarted += mInterpreter_InterpreterStarted;

            // Subscribed here rather than in WizardControl_LayoutUpdated, so a non-acknowledgement
            // is reported even before the interpreter runs.
            _facade.DeviceNotAckowledging += FacadeOnDeviceNotAckowledging; 

            CircularProgress.SpinnerViewBox.Height = 30;
            CircularProgress.SpinnerViewBox.Width = 30;

            // XAML bindings resolve against this control's properties, which is why their setters
            // raise PropertyChanged.
            DataContext = this;

            // Before the first run, the preview shows the entries for the step after the
            // interpreter's current one. Later refreshes in Step and btnNext_Click use the current
            // step.
            if (mInterpreter.MainSteps.ContainsKey(mInterpreter.Step+1))
                PreviewText = String.Join(Environment.NewLine, mInterpreter.MainSteps[mInterpreter.Step+1].ToArray());

        }
        private void _facade_ChangeSessionCompleted(object sender, ChangeSessionCompletedEventArgs e)
        {
            #region     private void _facade_ChangeSessionCompleted(object sender, ChangeSessionCompletedEventArgs e)

            // Only failed session changes are passed on here. A successful one produces no event
            // from this handler.
            if (e.Error != null)
                OnIOControlByLocalIdentifierCompleted(e);

            #endregion
        }

        /// <summary>
        /// Testing Parameter Data
        ///  which mean the interpreter will use this event in the TestingParameter function
        /// The purpose of this code is to add ECU read as a gateway read command which 
        /// also contains a Parameter name "Testing.xml" 
        /// When a gateway ECU produces ECU data , it is a return event 
        ///  Without the variable name "TestingParameter" 
        /// It is not possible to write the condition as IoControlByLocalASyncCompleted 
        /// Hence this code is added which act as transparent calls for gateway events 
        /// 
        /// This code now also will allow the return to pass through to the routine change session command
        /// </summary>
        /// <param name="sender"> Facade object - never used in this case </param>
        /// <param name="e">The event argument which is the objec that is needed </param>
        private void _facade_TestingParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            #region  _facade_TestingParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
            try
            {
                // Defaults to the original arguments, so every path that builds no
                // RoutineCompletedEventArgs forwards e unchanged.
                AsyncCompletedEventArgs tstEvt = e;
                if (e.MemoryData != null)
                {
                    // Only the first memory entry is inspected. An entry whose file name is
                    // "Testing.xml", in any letter case, is dropped and nothing is raised for it.
                    if (!e.MemoryData[0].FileName.Equals("Testing.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        if (e.MemoryData[0].MemoryAddress == 49 && e.MemoryData[0].Data != null && e.MemoryData[0].DataSegments.Count > 0)
                        {
                            // The first segment's key chooses the converter in SubLookup. C#
                            // evaluates arguments left to right, so EcuToUser runs before
                            // rtnData.Array[rtnData.Offset] is read, and any change it makes to
                            // rtnData through the ref is seen by that read. That byte becomes
                            // RoutineCode. If the segment has no array, e is forwarded raw.
                            var rtnVal = e.MemoryData[0].DataSegments.First().Key;
                            var rtnData = e.MemoryData[0].DataSegments.First().Value;
                            if (rtnData.Array != null)
                                tstEvt = new RoutineCompletedEventArgs(e, e.MemoryData[0].SubLookup[rtnVal].AbsConverter.EcuToUser(ref rtnData, 0), rtnData.Array[rtnData.Offset]);
                        }

                        OnIOControlByLocalIdentifierCompleted(tstEvt);
                    }
                }
                else
                    OnIOControlByLocalIdentifierCompleted(tstEvt);
            }
            catch (Exception exc)
            {
                // The exception is logged and swallowed, so nothing is raised for this completion.
                myLog.Error(exc.Message, exc, "_facade_TestingParameterCompleted", 113);
            }
            #endregion
        }

        private void OnIOControlByLocalIdentifierCompleted(AsyncCompletedEventArgs e)
        {
            #region private void OnIOControlByLocalIdentifierCompleted(AsyncCompletedEventArgs e)

            // Subscribers run on the thread that raised the completion, usually a facade thread,
            // not the UI thread.
            if (IOControlByLocalIdentifierCompleted != null)
            {
                IOControlByLocalIdentifierCompleted(this, e);
            }

            #endregion
        }

        /// <summary>
        /// Adding the event handlers as registering them 
        /// as soon as the gui is ready , in another word , layoutupdated finishing 
        /// </summary>
        public void WizardControl_LayoutUpdated()
        {
            #region  public void WizardControl_LayoutUpdated()
            try
            {
                // Must be called once: each call adds another subscription to both events and runs
                // the interpreter again.
                _facade.TestingParameterCompleted += _facade_TestingParameterCompleted;
                _facade.ChangeSessionCompleted += _facade_ChangeSessionCompleted;
                // The handlers are attached before the interpreter starts, so the completion of
                // its first request cannot arrive unheard.
                mInterpreter.runInterpreter();
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format("Sequence Error: {0}", ex));
            }
            // Focus moves to Next even when starting failed.
            btnNext.Focus();
            #endregion
        }

        public event Interface.IOControlByLocalIdentifierCompletedEventHandler IOControlByLocalIdentifierCompleted;

        public event PropertyChangedEventHandler PropertyChanged;


        public void IOControlByLocalIdentifierAsync(string param)
        {
            #region IOControlByLocalIdentifierAsync
            try
            {
                // Set before sending, so a completion that arrives at once already sees the new
                // param.
                currentParam = param;
                if (_access.GetConnectedProtocol == RaceAbs_Protocol.KWP1281)
                {
                    // For example, param "3" reads the list under "ReadParameter3". A missing key
                    // throws KeyNotFoundException, which the catch below passes on to the caller.
                    _access.TestingParameter(_readObj.ReadSeperateParameters["ReadParameter" + param].ToArray(), tokenSrc, SessionType);
                }
                else if (_access.GetConnectedProtocol == RaceAbs_Protocol.UDS)
                {
                    // UDS sends the list as the generic request "IO_Identifier" with an empty
                    // completion tag. Other connections that are neither KWP1281 nor UDS take the
                    // WizardTestingParameter path.
                    _access.ExecuteGenericRequests("IO_Identifier", 
                        "", _readObj.ReadSeperateParameters["ReadParameter" + param].ToArray(), tokenSrc, SessionType);
                }
                else
                {
                    #region MACS gateway - inside solution
                    _access.WizardTestingParameter(_readObj.ReadSeperateParameters["ReadParameter" + param].ToArray(), tokenSrc, SessionType);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// Sends the session change that the definition names "ReadParameter" + param; its end,
        /// success or failure, goes on to the interpreter.
        /// </summary>
        public void ChangeSession(string param)
        {
            ExecuteWizardGenericRequest("SessionChange", param);
        }

        /// <summary>
        /// Resets the unit with the request that the definition names "ReadParameter" + param;
        /// its end, success or failure, goes on to the interpreter.
        /// </summary>
        public void EcuSoftReset(string param)
        {
            ExecuteWizardGenericRequest("ECUSoftReset", param);
        }

        private void ExecuteWizardGenericRequest(string request, string param)
        {
            currentParam = param;
            // Removing before adding keeps exactly one subscription, however many wizard requests
            // are sent.
            _facade.GenericRequestCompleted -= _facade_GenericRequestCompleted;
            _facade.GenericRequestCompleted += _facade_GenericRequestCompleted;
            // The completion tag is param plus "_Wizard_Completed", for example
            // "5_Wizard_Completed" for param "5", which the handler matches against currentParam.
            _access.ExecuteGenericRequests(request, param + "_Wizard_Completed",
                _readObj.ReadSeperateParameters["ReadParameter" + param].ToArray(), tokenSrc, SessionType);
        }

        /// <summary>
        /// Forwards the end of the wizard's own generic request; other generic requests are not
        /// the wizard's.
        /// </summary>
        private void _facade_GenericRequestCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            // Non-matching completions are ignored and leave the handler attached. A match
            // detaches it before forwarding, whether or not e carries an error.
            if (e.GenericRequest == currentParam + "_Wizard_Completed")
            {
                _facade.GenericRequestCompleted -= _facade_GenericRequestCompleted;
                OnIOControlByLocalIdentifierCompleted(e);
            }
        }

        public void RaisePropertyChanged(string propertyName)
        {
            #region  public void RaisePropertyChanged(string propertyName)
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
            #endregion
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            #region   private void btnNext_Click(object sender, RoutedEventArgs e)
            try
            {
                // An inactive interpreter means the sequence is done and the button reads
                // "Finish", so the click closes the window and does nothing more.
                if (!mInterpreter.IsActive)
                {
                    Window.GetWindow(this).Close();
                    return;
                }
                // Refreshes the preview for the interpreter's current step before it continues.
                if (mInterpreter.MainSteps.ContainsKey(mInterpreter.Step))
                    PreviewText = String.Join(Environment.NewLine, mInterpreter.MainSteps[mInterpreter.Step].ToArray());

                mInterpreter.continueInterpreter();
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format("Sequence Error: {0}", ex));
            }
            #endregion
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            #region private void btnCancel_Click(object sender, RoutedEventArgs e)
            // Cancel only closes the window; it does not cancel tokenSrc.
            Window.GetWindow(this).Close();
            #endregion
        }

        public void WindowClosed(EventArgs e)
        {
            #region public void WindowClosed(EventArgs e)

            // The facade comes from the manager instance rather than being created here. Any
            // handler left attached would keep this control reachable and still receiving
            // completions after it closes.
            _facade.TestingParameterCompleted -= _facade_TestingParameterCompleted;
            _facade.ChangeSessionCompleted -= _facade_ChangeSessionCompleted;
            _facade.DeviceNotAckowledging -= FacadeOnDeviceNotAckowledging;
            _facade.GenericRequestCompleted -= _facade_GenericRequestCompleted;
            // Cleared without being cancelled, so the next SensorTokenSource read creates a new
            // source.
            sensorTokenSrc = null;
            #endregion
        }

        public void WindowClosing(CancelEventArgs e)
        {
            #region public void WindowClosing(CancelEventArgs e)
            // Detaching here stops progress and done events that arrive late from touching
            // controls that are closing.
            mInterpreter.InterpreterProgressChanged -= mInterpreter_InterpreterProgressChanged;
            mInterpreter.InterpreterDone -= mInterpreter_InterpreterDone;
            mInterpreter.InterpreterStarted -= mInterpreter_InterpreterStarted;
            #endregion
        }

        private void FacadeOnDeviceNotAckowledging(object sender, string e)
        {
            #region private void FacadeOnDeviceNotAcknowledging(object sender, string e)            
            if (IOControlByLocalIdentifierCompleted != null)
            {
                // A non-acknowledgement becomes a failed completion whose error carries the
                // facade's message, not marked as cancelled, with a boxed false as user state.
                IOControlByLocalIdentifierCompleted(this, new AsyncCompletedEventArgs(new Exception(e), false, false)); 
            }
            #endregion
        }
        private void mInterpreter_InterpreterStarted(object sender, EventArgs e)
        {
            // Unlike the other handlers, this one touches controls without the Dispatcher, so the
            // event must be raised on the UI thread.
            btnNext.IsEnabled = false;
            btnCancel.IsEnabled = false;
        }

        private void mInterpreter_InterpreterDone(object sender, AsyncCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                btnCancel.IsEnabled = false;
                btnNext.IsEnabled = true;
                // With the interpreter now inactive, the next Next click closes the window.
                btnNext.Content = "Finish";
                PreviewText = String.Empty; 
                btnNext.Focus();
            }));
        }

        private void mInterpreter_InterpreterProgressChanged(object sender, InterpreterProgressEventArgs e)
        {
            #region private void mInterpreter_InterpreterProgressChanged(object sender, InterpreterProgressEventArgs e)
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Every command locks both buttons except BREAK, which enables them so the user
                // can continue or cancel. The percentage is not used here.
                btnNext.IsEnabled = false;
                btnCancel.IsEnabled = false;
                if (e.Command == SeqInterpreter.Commands.BREAK)
                {
                    btnCancel.IsEnabled = true;
                    btnNext.IsEnabled = true;
                    btnNext.Focus();
                }
            }));
            #endregion
        }

        public void SetCommandExeStatus(TestingExeStatus status, string optionalMsg)
        {
            #region public void SetCommandExeStatus(TestingExeStatus status, string optionalMsg)

            this.Dispatcher.Invoke(new Action(() =>
            {
                // Each known status sets the icon, spinner and message visibility together, so
                // only one indicator shows at a time. An unlisted status value leaves everything
                // unchanged.
                switch (status)
                {
                    case TestingExeStatus.Success:
                        Image_Fail.Visibility = Visibility.Hidden;
                        Image_Success.Visibility = Visibility.Visible;
                        CircularProgress.Visibility = Visibility.Hidden;
                        ResponseMessage.Visibility = Visibility.Visible;
                        ResponseText = "Success";
                        break;
                    case TestingExeStatus.Fail:
                        Image_Success.Visibility = Visibility.Hidden;
                        Image_Fail.Visibility = Visibility.Visible;
                        ResponseMessage.Visibility = Visibility.Visible;
                        CircularProgress.Visibility = Visibility.Hidden;
                        ResponseText = "Failed ";
                        break;
                    case TestingExeStatus.Waiting:
                        Image_Success.Visibility = Visibility.Hidden;
                        Image_Fail.Visibility = Visibility.Hidden;
                        ResponseMessage.Visibility = Visibility.Visible;
                        CircularProgress.Visibility = Visibility.Visible;
                        ResponseText = "Waiting";
                        break;
                    // None hides every indicator and clears the text.
                    case TestingExeStatus.None:
                        Image_Success.Visibility = Visibility.Hidden;
                        Image_Fail.Visibility = Visibility.Hidden;
                        ResponseMessage.Visibility = Visibility.Hidden;
                        CircularProgress.Visibility = Visibility.Hidden;
                        ResponseText = String.Empty;
                        break;
                }
            }));

            #endregion
        }
    }
}
