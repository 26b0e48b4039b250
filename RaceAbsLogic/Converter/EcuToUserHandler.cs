using System;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// Converts a value's bytes, as the unit holds them, to the text the user sees, with
    /// <paramref name="mantissa"/> decimal places where the value has any.
    /// </summary>
    public delegate string EcuToUserHandler(ref ArraySegment<byte> data, int mantissa = 0);
}
