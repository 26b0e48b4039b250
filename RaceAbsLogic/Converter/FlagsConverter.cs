using System;
using System.Collections.Generic;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// Bit flags of a check list: an unsigned number of 1 to 8 bytes, big-endian, shown as two
    /// hexadecimal digits a byte (0x2A is "2A"). Each item of the list is one or more bits.
    /// </summary>
    public class FlagsConverter : AbsConverter
    {
        private readonly ulong _mask;

        /// <param name="items">Each item's bits and text; without items every bit may be set.</param>
        public FlagsConverter(IEnumerable<KeyValuePair<ulong, string>> items)
        {
            foreach (KeyValuePair<ulong, string> item in items)
            {
                _mask |= item.Key;
            }

            if (_mask == 0)
            {
                _mask = ulong.MaxValue;
            }
        }

        protected override string ToUser(ref ArraySegment<byte> data, int mantissa)
        {
            CheckLength(data, 1, 8);
            return ReadUnsigned(data, 0, data.Count).ToString("X" + (2 * data.Count));
        }

        /// <summary>Takes hexadecimal digits; a bit that no item has is refused.</summary>
        public override void UserToEcu(string value, ref ArraySegment<byte> data)
        {
            CheckLength(data, 1, 8);
            ulong number = ParseHex(value);
            if ((number & ~_mask) != 0)
            {
                throw new ArgumentOutOfRangeException("value", "'" + value + "' sets bits that no item has.");
            }

            CheckFits(value, number, data);
            WriteUnsigned(data, 0, data.Count, number);
        }
    }
}
