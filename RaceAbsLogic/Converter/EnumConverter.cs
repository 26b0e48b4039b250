using System;
using System.Collections.Generic;
using System.Globalization;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// An unsigned number of 1 to 8 bytes, big-endian, that stands for one of a list of items,
    /// such as the items of a drop-down: the user sees the item's text.
    /// </summary>
    public class EnumConverter : AbsConverter
    {
        private readonly List<KeyValuePair<ulong, string>> _items;

        /// <param name="items">Each item's number and text.</param>
        public EnumConverter(IEnumerable<KeyValuePair<ulong, string>> items)
        {
            _items = new List<KeyValuePair<ulong, string>>(items);
        }

        /// <summary>The item's text; a number that is no item's stays a number.</summary>
        protected override string ToUser(ref ArraySegment<byte> data, int mantissa)
        {
            CheckLength(data, 1, 8);
            ulong number = ReadUnsigned(data, 0, data.Count);
            KeyValuePair<ulong, string> item = _items.Find(i => i.Key == number);
            return item.Value ?? number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Takes an item's text or an item's number; anything else is refused.</summary>
        public override void UserToEcu(string value, ref ArraySegment<byte> data)
        {
            CheckLength(data, 1, 8);
            string text = (value ?? string.Empty).Trim();
            int index = _items.FindIndex(i => i.Value.Equals(text, StringComparison.Ordinal));
            ulong number;
            if (index >= 0)
            {
                number = _items[index].Key;
            }
            else if (!ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                throw new FormatException("'" + value + "' is none of the items.");
            }
            else if (!_items.Exists(i => i.Key == number))
            {
                throw new ArgumentOutOfRangeException("value", "'" + value + "' is no item's number.");
            }

            CheckFits(value, number, data);
            WriteUnsigned(data, 0, data.Count, number);
        }
    }
}
