using System;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// Converts one data type of the parameter definitions between the unit's bytes and the text
    /// the user sees.
    /// </summary>
    public interface IAbsConverter
    {
        /// <summary>The unit's bytes to the user's text.</summary>
        EcuToUserHandler EcuToUser { get; }

        /// <summary>Writes the user's text into the bytes of <paramref name="data"/>.</summary>
        void UserToEcu(string value, ref ArraySegment<byte> data);
    }
}
