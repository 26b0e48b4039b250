/*
 * Drives the device connection life cycle for the view layer through one shared instance that
 * subscribes to the facade's completion events. InitializeConnection takes the single semaphore
 * slot and starts a reconnect. The connect completion calls EstablishConnection, whose completion
 * frees the slot and goes on to security access for CAN or straight to the diagnostic session; a
 * successful session sets the state Online. Read, clear and sensor completions only report errors
 * by setting Error. CloseConnection takes the same slot, and the close completion frees it and
 * calls InitializeConnection again, while GoOffline switches to a mock-up device instead.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogging;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using RaceAbsModel.Utils;
using RaceAbsViewMvvm.Properties;

namespace RaceAbsViewMvvm.Helpers
{
    public class ConnectionHelper
    {
        /// <summary>
        /// Capacity of the connect/close semaphore; CloseConnection compares CurrentCount to it to
        /// tell whether the slot is free.
        /// </summary>
        static int maxConnectThreads = 1;
        /// <summary>
        /// Created on the first GetConnectionHelper call and handed out afterwards.
        /// </summary>
        private static ConnectionHelper _helperObj;
        private readonly Logger mylog = Logger.GetLogger();

        private readonly IFacade _facade;
        private readonly AbsAccessManager _access;
        /// <summary>
        /// One slot guards connect and close so only one runs at a time. It is taken in
        /// InitializeConnection or CloseConnection and freed in the establish or close completion
        /// handler, or at once when InitializeConnection throws before the reconnect is under way.
        /// </summary>
        private readonly SemaphoreSlim beginConnectionLockObj = new SemaphoreSlim(maxConnectThreads, maxConnectThreads);

        /// <summary>
        /// Private, so the instance comes from GetConnectionHelper and the facade handlers are
        /// subscribed at its first call; four read-style completions share one error handler.
        /// </summary>
        private ConnectionHelper()
        {
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
            _facade.DeviceNotAckowledging += _facade_DeviceNotAckowledging;
            _facade.EstablishConnectionCompleted += _facade_EstablishConnectionCompleted;
            _facade.SecurityEcuAccessCompleted += _facade_SecurityEcuAccessCompleted;
            _facade.StartDiagnosticSessionCompleted += _facade_StartDiagnosticSessionCompleted;
            _facade.CloseConnectionCompleted += _facade_CloseConnectionCompleted;
            _facade.ConnectCompleted += _facade_ConnectCompleted;
            _facade.ReadFpsCompleted += _facade_ReadErrorsCompleted;
            _facade.ReadEcuCompleted += _facade_ReadErrorsCompleted;
            _facade.ClearDiagInfoCompleted += _facade_ReadErrorsCompleted;
            _facade.ReadSensorCompleted += _facade_ReadErrorsCompleted;
        }

        /// <summary>
        /// A non-answering device first moves the state to Error; a further report while already in
        /// Error calls CloseConnection. In Offline, CloseConnection returns without acting, so the
        /// report has no effect.
        /// </summary>
        private void _facade_DeviceNotAckowledging(object sender, string e)
        {
            if (CommunicationState.Error != _access.DeviceState && CommunicationState.Offline != _access.DeviceState)
            {
                _access.RaiseCommunicationStateChanged(CommunicationState.Error);
            }
            else
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Shared by the ReadFps, ReadEcu, ClearDiagInfo and ReadSensor completions; success is
        /// ignored here, and any error only sets Error and logs, with no retry.
        /// </summary>
        private void _facade_ReadErrorsCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (e.Error != null)
            {
                _access.RaiseCommunicationStateChanged(CommunicationState.Error);
                mylog.Error(e.Error.Message, member: nameof(_facade_ReadErrorsCompleted), line: 69);
            }
        }

        /// <summary>
        /// e is not checked, so EstablishConnection runs with the shared token source even after a
        /// failed connect.
        /// </summary>
        private void _facade_ConnectCompleted(object sender, AsyncCompletedEventArgs e)
        {
            _access.EstablishConnection(null, _access.GetConnectTokenSrc());
        }

        private void _facade_CloseConnectionCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                mylog.Error($"Close connection failed {e.Error.Message}", e.Error, "_facade_CloseConnectionCompleted", 83);
            }

            // Frees the slot taken in CloseConnection. If a close was started without taking the
            // slot, as the diagnostic-session error path does, the count can already be full; that
            // exception is logged and ignored.
            try
            {
                beginConnectionLockObj.Release();
            }
            catch (SemaphoreFullException)
            {
                mylog.Trace("Close connection Semaphore released already", "_facade_CloseConnectionCompleted", 92);
            }
            // Runs after every close, failed or not; InitializeConnection then decides from the
            // stored setting and the device state whether a connect actually starts.
            InitializeConnection();
        }

        /// <summary>
        /// Returns the same instance on every call after the first.
        /// </summary>
        public static ConnectionHelper GetConnectionHelper()
        {
            if (_helperObj == null)
            {
                _helperObj = new ConnectionHelper();
            }
            return _helperObj;
        }

        /// <summary>
        /// Connects the mock-up device with the current protocol and Raceflex session type, sets a
        /// 500 wait time rather than the 3000 used on reconnect, switches to the offline state
        /// object, then tells observers.
        /// </summary>
        public void GoOffline()
        {
            mylog.Status("Initializing Mockup Device", "GoOffline", 108);
            mylog.Status("Offline mode...", "GoOffline", 109);
            _facade.ConnectMockUpDevice(_access.GetConnectedProtocol, Session_Control_Type.Raceflex);
            _facade.SetWaitingTime(500);
            _access.State = _access.Offlinestate;
            _access.RaiseCommunicationStateChanged(CommunicationState.Offline);
            _access.NotifyUpdateObservers();
        }

        /// <summary>
        /// Does nothing in Offline; otherwise the slot check and the close run inside the lambda
        /// handed to PerformanceUtils.DoAsync.
        /// </summary>
        public async Task CloseConnection()
        {

            if (_access.DeviceState != CommunicationState.Offline)
            {
                PerformanceUtils.DoAsync(async () =>
                {
                    // Pre-check: if the slot is taken, a connect or close is already under way and
                    // this call is dropped, not queued.
                    if (beginConnectionLockObj.CurrentCount == maxConnectThreads)
                    {
                        mylog.Trace("close connections started after semaphore access", "CloseConnection", 127);
                        // WaitAsync(0) takes the slot only if it is still free, so a caller that
                        // lost the race after the check also drops out; the slot stays held until
                        // _facade_CloseConnectionCompleted.
                        if (await beginConnectionLockObj.WaitAsync(0))
                        {
                            _access.CloseConnection(null, _access.GetConnectTokenSrc());
                        }
                        else
                        {
                            mylog.Trace("Already a parallel close and initialize connections started --> avoided a race condition",
                                "CloseConnection",
                                132);
                        }
                    }
                    else
                    {
                        mylog.Trace("Already a parallel close and initialize connections started", "CloseConnection", 137);
                    }
                });

            }
        }

        public async Task InitializeConnection()
        {

            try
            {
                // Reconnects only if the stored DeviceStateMemory setting parses to Online; any
                // other valid value goes offline. An empty or unknown value makes Parse throw,
                // which the catch below logs, so neither path runs.
                if (CommunicationState.Online == (CommunicationState)Enum.Parse(typeof(CommunicationState), Settings.Default.DeviceStateMemory, ignoreCase: true))
                {
                    // Only these four states start a reconnect; from Offline or any other state
                    // the call does nothing, even when the setting says Online.
                    if (_access.DeviceState == CommunicationState.Online ||
                        _access.DeviceState == CommunicationState.OnlineStart ||
                        _access.DeviceState == CommunicationState.Error ||
                        _access.DeviceState == CommunicationState.TryToConnect)
                    {
                        mylog.Info("Before Initializing Connection from Helper ..Waiting for establish connection", "InitializeConnection", 153);
                        // Non-blocking: if a connect or close holds the slot, this attempt is
                        // logged and dropped rather than waited for. On success the slot stays
                        // held until a completion handler frees it.
                        if (await beginConnectionLockObj.WaitAsync(0))
                        {
                            try
                            {
                                mylog.Info("Begin Initializing Connection from Helper", "InitializeConnection", 156);
                                // TryToConnect is raised before the facade is touched, so
                                // observers see the attempt even if a later step throws.
                                _access.RaiseCommunicationStateChanged(CommunicationState.TryToConnect);
                                _access.State = _access.Initialstate;
                                _facade.CheckAndAssignHardware(_access.CurrentHardware);
                                _facade.SetWaitingTime(waiTime: 3000);
                                _facade.ReConnectDevice(_access.CurrentSessionType, _access.GetConnectTokenSrc());
                            }
                            catch
                            {
                                // No completion handler will free the slot after a start that
                                // threw here, so it is freed before the catch below logs.
                                beginConnectionLockObj.Release();
                                throw;
                            }
                        }
                        else
                        {
                            mylog.Warn("Parallel begin access tried", "InitializeConnection", 166);
                        }

                    }
                }
                else
                {
                    GoOffline();
                }
            }
            catch (Exception ex)
            {
                // Logs a failed Parse or reconnect start; the exception does not reach the caller.
                mylog.Error(message: ex.Message, line: 175, member: nameof(InitializeConnection), ex: ex);
            }
        }

        /// <summary>
        /// Last step of the connect chain. Success sets Online unless the device reports
        /// OldMSA_BOX, which blocks this thread for a second and then sets Error. A failure closes
        /// directly through _access without taking the slot.
        /// </summary>
        private void _facade_StartDiagnosticSessionCompleted(object sender, StartDiagnosticSessionCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                if (_facade.GetCurrentDeviceInfo().DeviceType != DeviceTypes.DeviceType.OldMSA_BOX)
                {
                    _access.RaiseCommunicationStateChanged(CommunicationState.Online);
                    _access.State = _access.Onlinestate;
                    mylog.Status("Connection Successful", "_facade_StartDiagnosticSessionCompleted", 188);
                    _access.NotifyUpdateObservers();
                }
                else
                {
                    mylog.Status("MSA Box Not found... ", "_facade_StartDiagnosticSessionCompleted", 194);
                    Thread.Sleep(1000);
                    _access.RaiseCommunicationStateChanged(CommunicationState.Error);
                }
            }
            else
            {
                mylog.Status(
                    "Unable to establish Communication..Check the Connections and restart the application if problem exists",
                    "_facade_StartDiagnosticSessionCompleted",
                    202);
                _access.CloseConnection(null, _access.GetConnectTokenSrc());
                mylog.Error("start diag session error :", e.Error, "_facade_StartDiagnosticSessionCompleted", 205);
            }
        }

        /// <summary>
        /// CAN-only step between establish and diagnostic session; a failure sets Error and ends
        /// the chain. The session here starts with a null token, unlike the token passed after a
        /// non-CAN establish.
        /// </summary>
        private void _facade_SecurityEcuAccessCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                mylog.Status("Starting diagnostic session after security check...", "_facade_SecurityEcuAccessCompleted", 213);
                _access.StartDiagnosticSession(null);
            }
            else
            {
                mylog.Status("Security Access failed...", "_facade_SecurityEcuAccessCompleted", 218);
                _access.RaiseCommunicationStateChanged(CommunicationState.Error);
                mylog.Error("security access error : ", e.Error, "_facade_SecurityEcuAccessCompleted", 220);
            }
        }

        /// <summary>
        /// Logs the requested mode and sets Error unless Offline; the mode is not otherwise used
        /// and no reconnect call is made here.
        /// </summary>
        public void SetErrorandReconnect(Session_Control_Type mode)
        {
            mylog.Status("Trying to Connect in Mode: " + mode.ToString(), "SetErrorandReconnect", 231);
            if (_access.DeviceState != CommunicationState.Offline)
            {
                _access.RaiseCommunicationStateChanged(CommunicationState.Error);
            }
        }
        /// <summary>
        /// Frees the slot before looking at the result, so a failed establish does not leave
        /// connect and close locked out.
        /// </summary>
        private void _facade_EstablishConnectionCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                try
                {
                    beginConnectionLockObj.Release();
                }
                catch (SemaphoreFullException)
                {
                    mylog.Trace("Begin connection Semaphore released already", "_facade_EstablishConnectionCompleted", 247);
                }
                if (e.Error == null)
                {
                    // CAN needs ECU security access first; other protocols go straight to the
                    // diagnostic session.
                    if (_access.GetConnectedProtocol == RaceAbs_Protocol.CAN)
                    {
                        _access.SecurityEcuAccess(_access.GetConnectTokenSrc());
                    }
                    else
                    {
                        _access.StartDiagnosticSession(_access.GetConnectTokenSrc());
                    }
                }
                else
                {
                    // Rethrown only to reach the catch below, which sets Error and logs it, the
                    // same as a failing follow-up call.
                    throw e.Error;
                }
            }
            catch (Exception ex)
            {
                mylog.Status(ex.Message, "_facade_EstablishConnectionCompleted", 268);
                _access.RaiseCommunicationStateChanged(CommunicationState.Error);
                mylog.Error("Establish connection error : " + ex.Message, ex, "_facade_EstablishConnectionCompleted", 280);
            }
        }
    }
}
