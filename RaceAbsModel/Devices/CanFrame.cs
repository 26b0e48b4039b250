namespace RaceAbsModel.Devices
{
    /// <summary>
    /// One CAN frame: an 11-bit identifier and up to eight data bytes.
    /// </summary>
    public struct CanFrame
    {
        public CanFrame(uint id, byte[] data)
        {
            Id = id;
            Data = data;
        }

        public uint Id { get; }

        public byte[] Data { get; }
    }
}
