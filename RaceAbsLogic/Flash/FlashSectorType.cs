namespace RaceAbsLogic.Flash
{
    /// <summary>
    /// Role of a sector in a unit's flash map.
    /// </summary>
    public enum FlashSectorType
    {
        /// <summary>
        /// Holds the boot software: never erased or written by a flash, only its CRC is verified.
        /// </summary>
        Bootloader,

        /// <summary>
        /// Holds the application: erased, written and verified by a flash.
        /// </summary>
        Application
    }
}
