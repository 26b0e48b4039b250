// Stand-in for the CAN bus between the program's adapter and the ABS control unit. No bus, adapter
// or unit exists here; see the README.
using System.Collections.Generic;
using System.Linq;
using RaceAbsModel.Devices;

namespace AbsUnit
{
    /// <summary>
    /// A virtual CAN bus with a simulated ABS unit on it. A frame one adapter sends reaches the
    /// unit and every other open adapter; the unit's frames reach every open adapter.
    /// </summary>
    public class VirtualCanBus
    {
        /// <summary>CAN id of the frames from the tester to the unit.</summary>
        public const uint TesterId = 0x6F1;

        /// <summary>CAN id of the frames from the unit to the tester.</summary>
        public const uint UnitId = 0x6F9;

        private readonly object _sync = new object();
        private readonly List<VirtualCanAdapter> _adapters = new List<VirtualCanAdapter>();
        private readonly UnitIsoTpPort _unitPort;

        public VirtualCanBus(AbsControlUnit unit)
        {
            Unit = unit;
            _unitPort = new UnitIsoTpPort(unit, TesterId, UnitId, frame => Deliver(null, frame));
        }

        /// <summary>The unit on the bus.</summary>
        public AbsControlUnit Unit { get; }

        internal void Attach(VirtualCanAdapter adapter)
        {
            lock (_sync)
            {
                if (!_adapters.Contains(adapter))
                {
                    _adapters.Add(adapter);
                }
            }
        }

        internal void Detach(VirtualCanAdapter adapter)
        {
            lock (_sync)
            {
                _adapters.Remove(adapter);
            }
        }

        /// <summary>Puts an adapter's frame on the bus.</summary>
        internal void Transmit(VirtualCanAdapter sender, CanFrame frame)
        {
            Deliver(sender, frame);
            _unitPort.Receive(frame);
        }

        private void Deliver(VirtualCanAdapter sender, CanFrame frame)
        {
            List<VirtualCanAdapter> receivers;
            lock (_sync)
            {
                receivers = _adapters.Where(a => a != sender).ToList();
            }

            foreach (VirtualCanAdapter adapter in receivers)
            {
                adapter.Deliver(frame);
            }
        }
    }
}
