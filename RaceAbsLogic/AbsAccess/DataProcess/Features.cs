using System;

namespace RaceAbsLogic.AbsAccess.DataProcess
{
    /// <summary>
    /// The functions the unit reports as present, one bit each in its feature word.
    /// </summary>
    [Flags]
    public enum Features : ushort
    {
        /// <summary>Traction control.</summary>
        ASR = 0x0001
    }
}
