namespace RaceAbsLogic.CNT
{
    /// <summary>
    /// One block of the unit's parameter EEPROM, as a PED file holds it.
    /// </summary>
    public class DataBlock
    {
        public DataBlock(uint address, byte[] data)
        {
            Address = address;
            Data = data;
        }

        public uint Address { get; }

        public byte[] Data { get; }
    }
}
