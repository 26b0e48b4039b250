namespace RaceAbsLogic.Flash
{
    /// <summary>
    /// One sector of a unit's flash map.
    /// </summary>
    public class FlashSector
    {
        /// <summary>
        /// Role of the sector, which decides whether a flash erases and writes it.
        /// </summary>
        public FlashSectorType Type { get; set; }

        /// <summary>
        /// First address of the sector.
        /// </summary>
        public uint StartAddress { get; set; }

        /// <summary>
        /// Size of the sector in bytes.
        /// </summary>
        public uint Size { get; set; }
    }
}
