namespace RaceAbsModel.Devices
{
    /// <summary>
    /// The frame-level interface the program's protocol code uses to reach a CAN adapter.
    /// </summary>
    public interface ICanAdapter
    {
        /// <summary>Opens the adapter on the bus at the given rate in bit/s.</summary>
        void Open(int bitRate);

        void Close();

        bool IsOpen { get; }

        /// <summary>True while the adapter is open and its bus is not off.</summary>
        bool BusActive { get; }

        void Send(CanFrame frame);

        /// <summary>Waits up to <paramref name="timeoutMs"/> for the next frame.</summary>
        bool TryReceive(out CanFrame frame, int timeoutMs);
    }
}
