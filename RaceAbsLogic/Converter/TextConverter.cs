using System;
using System.Text;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// ASCII text in a segment of fixed length, padded with zero bytes. The text ends at the
    /// first zero or erased (0xFF) byte; trailing spaces are left out.
    /// </summary>
    public class TextConverter : AbsConverter
    {
        protected override string ToUser(ref ArraySegment<byte> data, int mantissa)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < data.Count; i++)
            {
                byte b = data.Array[data.Offset + i];
                if (b == 0x00 || b == 0xFF)
                {
                    break;
                }

                text.Append(b < 0x80 ? (char)b : '?');
            }

            return text.ToString().TrimEnd(' ');
        }

        /// <summary>Writes the text and zeros after it; text longer than the segment or not ASCII is refused.</summary>
        public override void UserToEcu(string value, ref ArraySegment<byte> data)
        {
            string text = value ?? string.Empty;
            foreach (char c in text)
            {
                if (c > 0x7F)
                {
                    throw new FormatException("'" + text + "' is not ASCII text: '" + c + "'.");
                }
            }

            if (text.Length > data.Count)
            {
                throw new ArgumentOutOfRangeException("value", "'" + text + "' is longer than " + data.Count + " characters.");
            }

            for (int i = 0; i < data.Count; i++)
            {
                data.Array[data.Offset + i] = i < text.Length ? (byte)text[i] : (byte)0;
            }
        }
    }
}
