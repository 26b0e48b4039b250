namespace RaceAbsLogic.CommandCodes
{
    /// <summary>
    /// Sub-functions of the RoutineControl service.
    /// </summary>
    public enum RoutineControl_SubFunction : byte
    {
        /// <summary>
        /// Starts the routine.
        /// </summary>
        start = 0x01,

        /// <summary>
        /// Stops the routine.
        /// </summary>
        stop = 0x02,

        /// <summary>
        /// Asks for the routine's results.
        /// </summary>
        requestRoutineResults = 0x03
    }
}
