// Stand-in for the CAN adapters the program drives (MSA_TT, PEAK, Kvaser, PCanUsb, OldMSA_BOX): no
// adapter or driver exists here, so each one is this adapter on a virtual bus; see the README.
using System;
using System.Collections.Concurrent;
using RaceAbsModel.Devices;

namespace AbsUnit
{
    /// <summary>
    /// A CAN adapter on a <see cref="VirtualCanBus"/>. Frames received while it is open wait in its
    /// receive queue.
    /// </summary>
    public class VirtualCanAdapter : ICanAdapter
    {
        private BlockingCollection<CanFrame> _received = new BlockingCollection<CanFrame>();

        public VirtualCanAdapter(VirtualCanBus bus)
        {
            Bus = bus;
        }

        /// <summary>The bus the adapter is plugged into.</summary>
        public VirtualCanBus Bus { get; }

        public bool IsOpen { get; private set; }

        /// <summary>A virtual bus never goes bus-off: it is active while the adapter is open.</summary>
        public bool BusActive
        {
            get { return IsOpen; }
        }

        /// <summary>Joins the bus with an empty receive queue. A virtual bus has no bit timing, so every rate reaches the unit.</summary>
        public void Open(int bitRate)
        {
            if (bitRate <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bitRate));
            }

            _received = new BlockingCollection<CanFrame>();
            IsOpen = true;
            Bus.Attach(this);
        }

        public void Close()
        {
            IsOpen = false;
            Bus.Detach(this);
        }

        public void Send(CanFrame frame)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("The CAN adapter is not open.");
            }

            Bus.Transmit(this, frame);
        }

        public bool TryReceive(out CanFrame frame, int timeoutMs)
        {
            return _received.TryTake(out frame, timeoutMs);
        }

        internal void Deliver(CanFrame frame)
        {
            if (IsOpen)
            {
                _received.Add(frame);
            }
        }
    }
}
