using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RaceAbsLogic.Flash
{
    /// <summary>
    /// Reads Intel HEX files: data (00), end of file (01), extended segment address (02), extended
    /// linear address (04) and start address (03, 05) records. A record with a wrong checksum,
    /// length or digit, an unknown type, overlapping data or a missing end-of-file record makes
    /// the file refused with an <see cref="InvalidDataException"/>.
    /// </summary>
    public class HexParser
    {
        /// <summary>
        /// Parses the hex file at <paramref name="path"/>.
        /// </summary>
        public DataFileHex LoadFile(string path)
        {
            using (Stream stream = File.OpenRead(path))
            {
                return LoadStream(stream);
            }
        }

        /// <summary>
        /// Parses a hex file from <paramref name="stream"/>, up to its end-of-file record.
        /// </summary>
        public DataFileHex LoadStream(Stream stream)
        {
            var chunks = new List<KeyValuePair<uint, byte[]>>();
            uint baseAddress = 0;
            int lineNumber = 0;
            var reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                byte[] record = ParseRecord(line, lineNumber);
                int count = record[0];
                byte type = record[3];
                switch (type)
                {
                    case 0x00:
                        uint address = baseAddress + (uint)((record[1] << 8) | record[2]);
                        chunks.Add(new KeyValuePair<uint, byte[]>(address, record.Skip(4).Take(count).ToArray()));
                        break;
                    case 0x01:
                        RequireCount(count, 0, lineNumber);
                        return new DataFileHex(Merge(chunks));
                    case 0x02:
                        RequireCount(count, 2, lineNumber);
                        baseAddress = (uint)((record[4] << 8) | record[5]) << 4;
                        break;
                    case 0x04:
                        RequireCount(count, 2, lineNumber);
                        baseAddress = (uint)((record[4] << 8) | record[5]) << 16;
                        break;
                    case 0x03:
                    case 0x05:
                        // The start address is where a processor begins to run; a flash does not need it.
                        RequireCount(count, 4, lineNumber);
                        break;
                    default:
                        throw Malformed(lineNumber, string.Format("unknown record type 0x{0:X2}", type));
                }
            }
            throw new InvalidDataException("Intel HEX file has no end-of-file record.");
        }

        /// <summary>
        /// Decodes one ':'-line into its bytes (count, address, type, data, checksum) and checks it.
        /// </summary>
        private static byte[] ParseRecord(string line, int lineNumber)
        {
            if (line[0] != ':')
            {
                throw Malformed(lineNumber, "does not start with ':'");
            }
            var record = new byte[(line.Length - 1) / 2];
            for (int i = 0; i < record.Length; i++)
            {
                if (!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out record[i]))
                {
                    throw Malformed(lineNumber, "holds a character that is not a hex digit");
                }
            }
            if (line.Length % 2 == 0 || record.Length < 5 || record.Length != record[0] + 5)
            {
                throw Malformed(lineNumber, "length does not match its byte count");
            }
            if (record.Sum(b => b) % 256 != 0)
            {
                throw Malformed(lineNumber, "checksum is wrong");
            }
            return record;
        }

        private static void RequireCount(int count, int expected, int lineNumber)
        {
            if (count != expected)
            {
                throw Malformed(lineNumber, string.Format("record needs {0} data bytes, not {1}", expected, count));
            }
        }

        /// <summary>
        /// Joins the data records into contiguous segments in address order.
        /// </summary>
        private static List<MemorySegment> Merge(List<KeyValuePair<uint, byte[]>> chunks)
        {
            var segments = new List<MemorySegment>();
            uint start = 0;
            ulong end = 0;
            var data = new List<byte>();
            foreach (var chunk in chunks.Where(c => c.Value.Length > 0).OrderBy(c => c.Key))
            {
                if (data.Count > 0 && chunk.Key < end)
                {
                    throw new InvalidDataException(string.Format("Intel HEX data at 0x{0:X8} overlaps earlier data.", chunk.Key));
                }
                if (data.Count > 0 && chunk.Key > end)
                {
                    segments.Add(new MemorySegment(start, data.ToArray()));
                    data.Clear();
                }
                if (data.Count == 0)
                {
                    start = chunk.Key;
                }
                data.AddRange(chunk.Value);
                end = (ulong)start + (uint)data.Count;
            }
            if (data.Count > 0)
            {
                segments.Add(new MemorySegment(start, data.ToArray()));
            }
            return segments;
        }

        private static InvalidDataException Malformed(int lineNumber, string problem)
        {
            return new InvalidDataException(string.Format("Intel HEX line {0}: {1}.", lineNumber, problem));
        }
    }
}
