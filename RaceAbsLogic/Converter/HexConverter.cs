using System;
using System.Globalization;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// An unsigned number of 1 to 8 bytes, big-endian, shown in hexadecimal without leading
    /// zeros: 0x0A50 is "A50".
    /// </summary>
    public class HexConverter : AbsConverter
    {
        private readonly ulong? _minimum;
        private readonly ulong? _maximum;

        /// <param name="minimum">The lowest number the user may write; null for 0.</param>
        /// <param name="maximum">The highest number the user may write; null for the segment's largest.</param>
        public HexConverter(ulong? minimum, ulong? maximum)
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        protected override string ToUser(ref ArraySegment<byte> data, int mantissa)
        {
            CheckLength(data, 1, 8);
            return ReadUnsigned(data, 0, data.Count).ToString("X", CultureInfo.InvariantCulture);
        }

        /// <summary>Takes hexadecimal digits, with or without "0x", "-" between groups left out.</summary>
        public override void UserToEcu(string value, ref ArraySegment<byte> data)
        {
            CheckLength(data, 1, 8);
            ulong number = ParseHex(value);
            if (number < (_minimum ?? 0) || number > (_maximum ?? ulong.MaxValue))
            {
                throw new ArgumentOutOfRangeException("value", string.Format(CultureInfo.InvariantCulture,
                    "{0} is outside {1:X} to {2:X}.", value, _minimum ?? 0, _maximum ?? MaxUnsigned(data.Count)));
            }

            CheckFits(value, number, data);
            WriteUnsigned(data, 0, data.Count, number);
        }
    }
}
