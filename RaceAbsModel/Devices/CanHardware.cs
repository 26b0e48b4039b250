using RaceAbsModel.DeviceService;
using RaceAbsModel.Wrappers;

namespace RaceAbsModel.Devices
{
    /// <summary>
    /// The CAN interface chosen at start: its type, its adapter and the baud rate it runs at.
    /// </summary>
    public class CanHardware
    {
        public CanHardware(DeviceTypes.DeviceType deviceType, ICanAdapter adapter, Baudrates baudRate)
        {
            DeviceType = deviceType;
            Adapter = adapter;
            GetBaudRate = baudRate;
        }

        public DeviceTypes.DeviceType DeviceType { get; }

        public ICanAdapter Adapter { get; }

        public Baudrates GetBaudRate { get; private set; }

        /// <summary>True while the adapter is open on an active bus.</summary>
        public bool GetBusState
        {
            get { return Adapter.IsOpen && Adapter.BusActive; }
        }

        /// <summary>Opens the adapter at the current baud rate unless it is open already.</summary>
        public void Open()
        {
            if (!Adapter.IsOpen)
            {
                Adapter.Open((int)GetBaudRate);
            }
        }

        /// <summary>Sets the baud rate; an open adapter is opened again at the new rate.</summary>
        public void ChangeBaudRate(Baudrates baudRate)
        {
            GetBaudRate = baudRate;
            if (Adapter.IsOpen)
            {
                Adapter.Close();
                Adapter.Open((int)baudRate);
            }
        }
    }
}
