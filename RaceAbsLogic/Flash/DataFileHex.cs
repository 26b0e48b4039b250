using System;
using System.Collections.Generic;

namespace RaceAbsLogic.Flash
{
    /// <summary>
    /// The memory image of a parsed hex file. Reads of addresses the file does not hold give 0xFF,
    /// the value of erased flash, so a gap reads as the unit holds it after an erase.
    /// </summary>
    public class DataFileHex
    {
        private readonly List<MemorySegment> _segments;

        internal DataFileHex(List<MemorySegment> segments)
        {
            _segments = segments;
        }

        /// <summary>
        /// The file's contiguous segments in address order.
        /// </summary>
        public IEnumerable<MemorySegment> MemorySegmentList => _segments.AsReadOnly();

        /// <summary>
        /// Fills the first <paramref name="len"/> bytes of <paramref name="buf"/> with the image from
        /// <paramref name="addr"/> on, 0xFF where the file holds no data. A missing or shorter
        /// buffer is replaced by one of <paramref name="len"/> bytes.
        /// </summary>
        public void getDataBytes(uint addr, uint len, ref byte[] buf)
        {
            if (buf == null || buf.Length < len)
            {
                buf = new byte[len];
            }
            for (uint i = 0; i < len; i++)
            {
                buf[i] = 0xFF;
            }
            ulong end = (ulong)addr + len;
            foreach (MemorySegment segment in _segments)
            {
                ulong from = Math.Max(addr, segment.Address);
                ulong to = Math.Min(end, (ulong)segment.Address + segment.Size);
                if (from < to)
                {
                    Array.Copy(segment.Data, (long)(from - segment.Address), buf, (long)(from - addr), (long)(to - from));
                }
            }
        }

        /// <summary>
        /// Returns <paramref name="size"/> bytes of the image from <paramref name="addr"/> on, such as a
        /// whole sector, 0xFF where the file holds no data.
        /// </summary>
        public byte[] getDataBytesBig(uint addr, uint size)
        {
            var bytes = new byte[size];
            getDataBytes(addr, size, ref bytes);
            return bytes;
        }
    }
}
