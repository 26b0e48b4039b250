using System;
using System.Globalization;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// What the converters share: <see cref="EcuToUser"/> over <see cref="ToUser"/>, and the
    /// unit's unsigned numbers, which it holds big-endian (most significant byte first). The
    /// user's side is invariant text: a dot before the decimals, no group separators; a decimal
    /// comma is taken as a dot, as the parameter controls do.
    /// </summary>
    public abstract class AbsConverter : IAbsConverter
    {
        protected AbsConverter()
        {
            EcuToUser = ToUser;
        }

        /// <summary>The unit's bytes to the user's text; see <see cref="ToUser"/>.</summary>
        public EcuToUserHandler EcuToUser { get; }

        /// <summary>
        /// Writes the user's text into the bytes of <paramref name="data"/>, and nothing when the
        /// text is refused.
        /// </summary>
        /// <exception cref="FormatException">The text is not a value of the converter's type.</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The value is outside Min and Max, or does not fit the bytes of <paramref name="data"/>.
        /// </exception>
        /// <exception cref="ArgumentException"><paramref name="data"/> has a length the type cannot have.</exception>
        public abstract void UserToEcu(string value, ref ArraySegment<byte> data);

        /// <summary>The text of the bytes of <paramref name="data"/>.</summary>
        protected abstract string ToUser(ref ArraySegment<byte> data, int mantissa);

        /// <summary>The unsigned number in <paramref name="size"/> bytes from <paramref name="index"/> of the segment on.</summary>
        protected internal static ulong ReadUnsigned(ArraySegment<byte> data, int index, int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | data.Array[data.Offset + index + i];
            }

            return value;
        }

        /// <summary>Writes the low <paramref name="size"/> bytes of <paramref name="value"/> from <paramref name="index"/> of the segment on.</summary>
        protected static void WriteUnsigned(ArraySegment<byte> data, int index, int size, ulong value)
        {
            for (int i = size - 1; i >= 0; i--)
            {
                data.Array[data.Offset + index + i] = (byte)value;
                value >>= 8;
            }
        }

        /// <summary>The largest unsigned number of <paramref name="size"/> bytes.</summary>
        protected static ulong MaxUnsigned(int size)
        {
            return size >= 8 ? ulong.MaxValue : (1UL << (8 * size)) - 1;
        }

        /// <summary>Refuses a segment that is shorter than <paramref name="min"/> or longer than <paramref name="max"/> bytes.</summary>
        protected void CheckLength(ArraySegment<byte> data, int min, int max)
        {
            if (data.Count < min || data.Count > max)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "{0} converts {1} to {2} bytes, not {3}.", GetType().Name, min, max, data.Count), "data");
            }
        }

        /// <summary>
        /// A hexadecimal number: digits, with or without "0x" in front; "-" between groups, as
        /// in "00-50-03-3A", is left out. A leading "-" is refused as a negative number.
        /// </summary>
        protected static ulong ParseHex(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.StartsWith("-", StringComparison.Ordinal))
            {
                throw new ArgumentOutOfRangeException("value", "'" + value + "' is negative.");
            }

            text = text.Replace("-", string.Empty).Replace(" ", string.Empty);
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }

            ulong number;
            if (!ulong.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out number))
            {
                throw new FormatException("'" + value + "' is not a hexadecimal number.");
            }

            return number;
        }

        /// <summary>Refuses <paramref name="number"/> when it does not fit the bytes of <paramref name="data"/>.</summary>
        protected static void CheckFits(string value, ulong number, ArraySegment<byte> data)
        {
            if (number > MaxUnsigned(data.Count))
            {
                throw new ArgumentOutOfRangeException("value", "'" + value + "' does not fit " + data.Count + " byte(s).");
            }
        }
    }
}
