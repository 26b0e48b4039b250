using System;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// Converts one data type of the parameter definitions between the unit's bytes and the text
    /// the user sees. The text is culture-invariant; see <see cref="AbsConverter"/> for the types.
    /// </summary>
    public interface IAbsConverter
    {
        /// <summary>The unit's bytes to the user's text.</summary>
        EcuToUserHandler EcuToUser { get; }

        /// <summary>
        /// Writes the user's text into the bytes of <paramref name="data"/>. Text that is not a
        /// value of the type is refused with a <see cref="FormatException"/>, a value outside the
        /// limits with an <see cref="ArgumentOutOfRangeException"/>.
        /// </summary>
        void UserToEcu(string value, ref ArraySegment<byte> data);
    }
}
