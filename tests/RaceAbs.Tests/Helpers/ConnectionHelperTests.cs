using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AbsUnit;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsModel.DeviceService;
using RaceAbsViewMvvm.Helpers;
using RaceAbsViewMvvm.Properties;
using Xunit;

namespace RaceAbs.Tests.Helpers
{
    /// <summary>
    /// The program's connection helper, compiled from src, against the simulated unit: the
    /// connection the dock panel starts and the device-state switch.
    /// </summary>
    [Collection("AbsAccessManager")]
    public class ConnectionHelperTests : System.IDisposable
    {
        private const int WaitMs = 8000;
        private readonly AbsAccessManager _access = AbsAccessManager.Instance();
        private readonly Observer _observer = new Observer();
        private readonly AbsControlUnit _unit;

        /// <summary>
        /// A start with ABS chosen: the access manager made, a connection helper for its facade,
        /// the state before a first connection, a page registered.
        /// </summary>
        public ConnectionHelperTests()
        {
            _access.SetProtocol(RaceAbs_Protocol.RaceAbs);
            _access.SetCanInterface(DeviceTypes.DeviceType.PEAK);
            _access.InstantiateAccessManager();
            _unit = ((VirtualCanAdapter)_access.CurrentHardware.Adapter).Bus.Unit;
            typeof(ConnectionHelper).GetField("_helperObj", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            _access.RaiseCommunicationStateChanged(CommunicationState.Error);
            _access.RegisterObserver(_observer);
        }

        public void Dispose()
        {
            _access.UnregisterObserver(_observer);
            ConnectionHelper.GetConnectionHelper().GoOffline();
            Settings.Default.DeviceStateMemory = CommunicationState.Online.ToString();
        }

        [Fact]
        public void OnlineConnectsAndTellsThePages()
        {
            ConnectionHelper.GetConnectionHelper().InitializeConnection();

            Await(CommunicationState.Online);
            // The helper takes the online state after it raised Online and before it tells the pages.
            Assert.True(_observer.Updated.Wait(WaitMs));
            Assert.Same(_access.Onlinestate, _access.State);
        }

        [Fact]
        public void OfflineWorksOnTheMockUpUntilTheUserGoesOnline()
        {
            Settings.Default.DeviceStateMemory = CommunicationState.Offline.ToString();
            ConnectionHelper.GetConnectionHelper().InitializeConnection();

            Assert.Equal(CommunicationState.Offline, _access.DeviceState);
            Assert.Same(_access.Offlinestate, _access.State);
            Assert.True(_observer.Updated.IsSet);
            var identification = new MemoryObj(0x100, 2) { FileName = "Test.xml" };
            var read = new TaskCompletionSource<AbsCompletedEventArgs<MemoryObj>>();
            _access.GetConnectedProtocolFacade().ReadParameterCompleted += (s, e) => read.TrySetResult(e);
            _access.ReadParameter(new[] { identification }, null, _access.GetConnectedProtocolFacade().ReadSessionType);
            Assert.True(read.Task.Wait(WaitMs));
            Assert.Equal(new byte[] { 0xFF, 0xFF }, identification.Data);

            // The device-state menu's Online: the choice kept, OnlineStart raised from the
            // offline state, and for that state the connection closed.
            Settings.Default.DeviceStateMemory = CommunicationState.Online.ToString();
            _access.RaiseCommunicationStateChanged(CommunicationState.OnlineStart);
            ConnectionHelper.GetConnectionHelper().CloseConnection();
            Await(CommunicationState.Online);
        }

        [Fact]
        public void UnitThatStopsAnsweringEndsInError()
        {
            ConnectionHelper.GetConnectionHelper().InitializeConnection();
            Await(CommunicationState.Online);

            _access.GetConnectedProtocolFacade().SetWaitingTime(200);
            _unit.Silent = true;
            Await(CommunicationState.Error);
        }

        [Fact]
        public void ConnectionStartsAgainAfterAStartThatThrew()
        {
            // A page that fails on the connection attempt's state change throws out of the start.
            System.EventHandler<DeviceStateArgs> failing = (s, e) => throw new System.InvalidOperationException("page not ready");
            _access.CommunicationStateChanged += failing;
            ConnectionHelper.GetConnectionHelper().InitializeConnection();
            _access.CommunicationStateChanged -= failing;

            ConnectionHelper.GetConnectionHelper().InitializeConnection();
            Await(CommunicationState.Online);
        }

        private void Await(CommunicationState state)
        {
            Assert.True(SpinWait.SpinUntil(() => _access.DeviceState == state, WaitMs), "State " + _access.DeviceState + " instead of " + state);
        }

        /// <summary>A page: tells only that it was asked to read its values again.</summary>
        private sealed class Observer : IObserver
        {
            public ManualResetEventSlim Updated { get; } = new ManualResetEventSlim();

            public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
            {
                Updated.Set();
            }

            public void UpdateUserLevel(UserLevel level)
            {
            }

            public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
            {
                return true;
            }

            public void DumpMetatData()
            {
            }
        }
    }
}
