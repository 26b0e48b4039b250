using AbsUnit;
using RaceAbsLogging;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;

namespace RaceAbsLogic.Transport
{
    /// <summary>
    /// Creates the adapter for the CAN interface chosen at start.
    /// </summary>
    public static class CanAdapters
    {
        private static readonly Logger _log = Logger.GetLogger();

        /// <summary>
        /// No adapter driver exists here, so every interface type gets the simulated adapter on a
        /// virtual bus with a simulated ABS unit (UDS, locked) on it.
        /// </summary>
        public static ICanAdapter Create(DeviceTypes.DeviceType type)
        {
            _log.Info("CAN interface " + type + ": the simulated adapter and unit stand in for it.");
            return new VirtualCanAdapter(new VirtualCanBus(new AbsControlUnit(UnitProtocol.Uds, true)));
        }
    }
}
