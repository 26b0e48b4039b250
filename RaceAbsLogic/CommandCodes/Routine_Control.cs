namespace RaceAbsLogic.CommandCodes
{
    /// <summary>
    /// Routine identifiers of the RoutineControl service (2 bytes, sent big-endian).
    /// </summary>
    public enum Routine_Control : ushort
    {
        /// <summary>
        /// Starts the downloaded function driver.
        /// </summary>
        Start_Routine = 0x0301,

        /// <summary>
        /// Checks the device identifier against the downloaded driver.
        /// </summary>
        CheckDeviceID = 0xFF01,

        /// <summary>
        /// Erases a flash block; payload: 4-byte address, 3-byte size.
        /// </summary>
        Erase_Block = 0xFF00,

        /// <summary>
        /// Compares a block's CRC-32; payload: 4-byte address, 3-byte size, 4 zero bytes, 4-byte CRC.
        /// </summary>
        Verify_CRC = 0x0202
    }
}
