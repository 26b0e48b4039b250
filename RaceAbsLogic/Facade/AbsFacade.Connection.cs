using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Transport;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using RaceAbsModel.Wrappers;

namespace RaceAbsLogic.Facade
{
    /// <summary>
    /// The connection: hardware, channel, the steps that bring the unit into its session, the
    /// session each request needs, tester present, and the offline mock-up device.
    /// </summary>
    public partial class AbsFacade
    {
        private const int TesterPresentPeriodMs = 2000;

        /// <summary>One request, with the session change and security access it needs, at a time.</summary>
        private readonly object _requestLock = new object();
        private readonly Timer _testerTimer;

        /// <summary>The offline mock-up device's image: a block's bytes under its read request or address.</summary>
        private readonly Dictionary<string, byte[]> _mockUpImage = new Dictionary<string, byte[]>();

        private CanHardware _hardware;
        private IDiagnosticChannel _channel;
        private int _waitingTimeMs = 3000;
        private Session_Control_Type _connectionSession = Session_Control_Type.Raceflex;

        /// <summary>The session the unit is in, as far as the facade knows; NONE when it does not.</summary>
        private Session_Control_Type _unitSession = Session_Control_Type.NONE;

        /// <summary>An ECU reset locked the unit again after the connection unlocked it.</summary>
        private bool _securityLost;
        private volatile bool _connected;
        private volatile bool _offline;
        private volatile bool _offlineBlocked;

        /// <summary>Tester present is sent while this is set and the unit is in session; on by default.</summary>
        public bool RunTester { get; set; } = true;

        /// <summary>While set, requests run in the session the unit is in.</summary>
        public bool BlockSessionMonitor { get; set; }

        public IDiagnosticChannel GetChannel
        {
            get { return _channel; }
        }

        public CanHardware GetCurrentDeviceInfo()
        {
            return _hardware;
        }

        /// <summary>Makes the product's channel on the hardware, unless it runs there already.</summary>
        public void CheckAndAssignHardware(CanHardware hardware)
        {
            lock (_requestLock)
            {
                if (hardware == _hardware && _channel != null)
                {
                    return;
                }

                _channel?.Close();
                _hardware = hardware;
                _channel = DiagnosticChannels.Create(GetConnectedProtocol, hardware, _tcpEndPoint);
            }
        }

        public void SetWaitingTime(int waiTime)
        {
            _waitingTimeMs = waiTime;
        }

        /// <summary>
        /// Leaves the mock-up device or the old connection and opens the CAN interface again
        /// (for EBS there is none to open): <see cref="ConnectCompleted"/>. The connection then
        /// starts <paramref name="session"/>.
        /// </summary>
        public void ReConnectDevice(Session_Control_Type session, CancellationTokenSource src)
        {
            RunStep(src, token =>
            {
                Disconnect();
                _offline = false;
                _connectionSession = session == Session_Control_Type.NONE ? Session_Control_Type.Raceflex : session;
                if (GetConnectedProtocol != RaceAbs_Protocol.TCP)
                {
                    _hardware.Open();
                }
            }, (error, cancelled) => ConnectCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, null)));
        }

        /// <summary>Opens the channel to the unit: <see cref="EstablishConnectionCompleted"/>.</summary>
        internal void EstablishConnection(object userState, CancellationTokenSource src)
        {
            RunStep(src, token => _channel.Open(),
                (error, cancelled) => EstablishConnectionCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, userState)));
        }

        /// <summary>Unlocks the unit with the key for its seed: <see cref="SecurityEcuAccessCompleted"/>; a refused key is its error.</summary>
        internal void SecurityEcuAccess(CancellationTokenSource src)
        {
            RunStep(src, Unlock, (error, cancelled) => SecurityEcuAccessCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, null)));
        }

        /// <summary>
        /// Starts the connection's session, reads the unit's identification into the access
        /// manager, points the application path at the unit's layout and starts tester present:
        /// <see cref="StartDiagnosticSessionCompleted"/>.
        /// </summary>
        internal void StartDiagnosticSession(CancellationTokenSource src)
        {
            RunStep(src, token =>
            {
                StartSession(_connectionSession, false, token);
                _connected = true;
                try
                {
                    _access.ReadDeviceFacts(token);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException || ex is TimeoutException))
                {
                    _log.Warn("The unit's identification was not read: " + ex.Message, ex);
                }

                _access.SelectDeviceLayout(true);

                _testerTimer.Change(TesterPresentPeriodMs, Timeout.Infinite);
            }, (error, cancelled) => StartDiagnosticSessionCompleted?.Invoke(this, new StartDiagnosticSessionCompletedEventArgs(error, cancelled, null)));
        }

        /// <summary>Stops tester present and closes the channel: <see cref="CloseConnectionCompleted"/>.</summary>
        internal void CloseConnection(object userState, CancellationTokenSource src)
        {
            RunStep(src, token => Disconnect(),
                (error, cancelled) => CloseConnectionCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, userState)));
        }

        /// <summary>
        /// Offline: the unit's channel is closed and the mock-up device answers reads and writes
        /// from its image; any other request makes it stop answering until
        /// <see cref="ResetOfflineBlockers"/>.
        /// </summary>
        public void ConnectMockUpDevice(RaceAbs_Protocol protocol, Session_Control_Type session)
        {
            lock (_requestLock)
            {
                Disconnect();
                _offline = true;
                _offlineBlocked = false;
                _access.CurrentSessionType = session;
            }

            _access.SelectDeviceLayout(false);
            _log.Info("Offline mock-up device of " + protocol + " connected");
        }

        public void ResetOfflineBlockers()
        {
            _offlineBlocked = false;
        }

        /// <summary>
        /// The unit was told its new diagnostic baud rate and takes it at its next power-up: the
        /// CAN interface moves to that rate.
        /// </summary>
        public void SetCanBaudRate(Baudrates baudRate)
        {
            _hardware.ChangeBaudRate(baudRate);
            _log.Status("CAN interface set to " + baudRate + "; the unit takes it after a power cycle");
        }

        public bool FlushChannel()
        {
            return _channel != null && _channel.Flush();
        }

        private void Disconnect()
        {
            _connected = false;
            _testerTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _unitSession = Session_Control_Type.NONE;
            _securityLost = false;
            _channel?.Close();
        }

        /// <summary>
        /// Runs a step on a worker thread and reports its end there: a cancelled token as cancelled,
        /// a failure as its error, logged as a failure of <paramref name="what"/>.
        /// </summary>
        private void RunStep(CancellationTokenSource src, Action<CancellationToken> step, Action<Exception, bool> complete,
            string what = "Connection step")
        {
            RunLocked(src != null ? src.Token : CancellationToken.None, step, error =>
            {
                if (error is OperationCanceledException)
                {
                    complete(null, true);
                    return;
                }

                if (error != null)
                {
                    _log.Error(what + " failed: " + error.Message, error);
                }

                complete(error, false);
            });
        }

        /// <summary>
        /// Runs <paramref name="work"/> on a worker thread under the request lock, unless the token
        /// is cancelled before, and hands <paramref name="complete"/> there what it threw, or null.
        /// </summary>
        private void RunLocked(CancellationToken token, Action<CancellationToken> work, Action<Exception> complete)
        {
            Task.Run(() =>
            {
                Exception error = null;
                try
                {
                    token.ThrowIfCancellationRequested();
                    lock (_requestLock)
                    {
                        work(token);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                complete(error);
            });
        }

        private void Unlock(CancellationToken token)
        {
            byte[] seed = Exchange(_services.RequestSeed(), token).Skip(2).ToArray();
            // A seed of zeros: the unit is unlocked already.
            if (seed.Any(b => b != 0))
            {
                Exchange(_services.SendKey(SecurityAccessKey.FromSeed(seed)), token);
            }

            _securityLost = false;
        }

        /// <summary>
        /// Brings the unit into the session a request needs (NONE keeps the session, as does
        /// <see cref="BlockSessionMonitor"/>) and unlocks it again after a reset locked it. The
        /// offline mock-up device has no session.
        /// </summary>
        private void EnsureSession(Session_Control_Type session, bool testing, CancellationToken token)
        {
            if (_offline)
            {
                return;
            }

            Session_Control_Type wanted = Normalized(session);
            if (wanted != Session_Control_Type.NONE && wanted != _unitSession && !BlockSessionMonitor)
            {
                StartSession(session, testing, token);
            }

            if (_securityLost && IsSecurityAccess)
            {
                Unlock(token);
            }
        }

        /// <summary>Starts a session and reports it through <see cref="ChangeSessionCompleted"/>.</summary>
        private void StartSession(Session_Control_Type session, bool testing, CancellationToken token)
        {
            Exception error = null;
            try
            {
                Exchange(_services.StartSession(Normalized(session)), token);
                _unitSession = Normalized(session);
                _access.CurrentSessionType = session;
            }
            catch (Exception ex)
            {
                error = ex;
                throw;
            }
            finally
            {
                var args = new ChangeSessionCompletedEventArgs(new SessionState(session), testing, error, error is OperationCanceledException, null);
                Task.Run(() => ChangeSessionCompleted?.Invoke(this, args));
            }
        }

        /// <summary>The unit's sessions: default (Raceflex), extended (TEST) and programming.</summary>
        private static Session_Control_Type Normalized(Session_Control_Type session)
        {
            switch (session)
            {
                case Session_Control_Type.IOControl_StopRoutine:
                    return Session_Control_Type.TEST;
                case Session_Control_Type.REPROGRAM:
                    return Session_Control_Type.Programming_Session;
                default:
                    return session;
            }
        }

        /// <summary>
        /// Sends one request and returns the unit's positive response. The mock-up device answers
        /// no request of this kind: it stops answering, as a unit that is not there.
        /// </summary>
        private byte[] Exchange(byte[] request, CancellationToken token)
        {
            if (_offline)
            {
                _offlineBlocked = true;
                throw new TimeoutException("The offline mock-up device does not answer service 0x" + request[0].ToString("X2") + ".");
            }

            return _channel.Request(request, _waitingTimeMs, token);
        }

        private void TesterPresentTick(object state)
        {
            if (!_connected)
            {
                return;
            }

            if (RunTester)
            {
                try
                {
                    _channel.Request(_services.TesterPresent(), _waitingTimeMs, CancellationToken.None);
                }
                catch (TimeoutException)
                {
                    DeviceNotAckowledging?.Invoke(this, "Tester present was not answered.");
                }
                catch (Exception ex)
                {
                    _log.Debug("Tester present failed: " + ex.Message);
                }
            }

            if (_connected)
            {
                _testerTimer.Change(TesterPresentPeriodMs, Timeout.Infinite);
            }
        }
    }
}
