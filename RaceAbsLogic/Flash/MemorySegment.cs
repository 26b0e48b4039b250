using System;

namespace RaceAbsLogic.Flash
{
    /// <summary>
    /// A contiguous run of bytes of a hex file.
    /// </summary>
    public class MemorySegment
    {
        internal MemorySegment(uint address, byte[] data)
        {
            Address = address;
            Data = data;
        }

        /// <summary>
        /// Address of the segment's first byte.
        /// </summary>
        public uint Address { get; }

        /// <summary>
        /// Number of bytes in the segment.
        /// </summary>
        public uint Size => (uint)Data.Length;

        internal byte[] Data { get; }

        /// <summary>
        /// Copies up to <paramref name="maxLen"/> bytes from <paramref name="offset"/> on; fewer at
        /// the end of the segment, none from an offset past it.
        /// </summary>
        public byte[] getDataBytes(uint offset, uint maxLen)
        {
            if (offset >= Size)
            {
                return new byte[0];
            }
            var bytes = new byte[Math.Min(maxLen, Size - offset)];
            Array.Copy(Data, offset, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
