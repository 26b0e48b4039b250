using System;
using System.Collections.Generic;

namespace RaceAbsLogic.Response
{
    /// <summary>
    /// A block of the unit's memory, or a value the unit holds under an identifier, as a parameter
    /// definition describes it. <see cref="Data"/> holds the block's bytes; each named parameter in
    /// the block is a segment of <see cref="Data"/> in <see cref="DataSegments"/>, and
    /// <see cref="SubLookup"/> carries, under the same name, how that segment is converted and
    /// shown.
    /// </summary>
    public class MemoryObj
    {
        public MemoryObj() : this(0, 0)
        {
        }

        /// <summary>
        /// A block of <paramref name="length"/> bytes at <paramref name="memoryAddress"/>.
        /// </summary>
        public MemoryObj(uint memoryAddress, uint length, int blockId = 0)
        {
            MemoryAddress = memoryAddress;
            BlockID = blockId;
            Data = new byte[length];
            DataSegments = new Dictionary<string, ArraySegment<byte>>();
            SubLookup = new Dictionary<string, MemoryLookup>();
        }

        #region Block

        /// <summary>The address of the block in the unit, or the identifier of the value.</summary>
        public uint MemoryAddress { get; set; }

        /// <summary>The block the memory belongs to.</summary>
        public int BlockID { get; set; }

        /// <summary>The block's bytes.</summary>
        public byte[] Data { get; set; }

        /// <summary>The bytes the unit answered with, as received.</summary>
        public byte[] ResponseData { get; set; }

        /// <summary>The named parameters of the block: name to its bytes in <see cref="Data"/>.</summary>
        public Dictionary<string, ArraySegment<byte>> DataSegments { get; private set; }

        /// <summary>Per parameter name, its converter, limits, unit and user level.</summary>
        public Dictionary<string, MemoryLookup> SubLookup { get; private set; }

        #endregion

        #region Definition

        /// <summary>
        /// The request that reads the block or value: service id and its parameters, as the
        /// definition gives them. Null for a block read by its <see cref="MemoryAddress"/>.
        /// </summary>
        public byte[] Request { get; set; }

        /// <summary>
        /// The request that writes the block, which <see cref="Data"/> follows. Null for a block
        /// written by its <see cref="MemoryAddress"/>.
        /// </summary>
        public byte[] WriteRequest { get; set; }

        /// <summary>The definition file the object comes from, with extension.</summary>
        public string FileName { get; set; }

        /// <summary>The kind of request, such as "ReadParameter" or "ReadSensor".</summary>
        public string Type { get; set; }

        public string Group { get; set; }

        public string ParameterName { get; set; }

        public string DisplayName { get; set; }

        public string ToolTip { get; set; }

        public string Unit { get; set; }

        public string DataType { get; set; }

        public string Min { get; set; }

        public string Max { get; set; }

        /// <summary>Decimal places of the shown value.</summary>
        public int Mantissa { get; set; }

        public bool Visible { get; set; }

        /// <summary>True when a change of the value asks the user first, with <see cref="WarningMessage"/>.</summary>
        public bool Showwarning { get; set; }

        public string WarningMessage { get; set; }

        /// <summary>The control that shows the value.</summary>
        public DisplayType Display_Type { get; set; }

        /// <summary>The value as the user sees and enters it.</summary>
        public string ValueStr { get; set; }

        #endregion

        /// <summary>
        /// Copies <paramref name="data"/> into <see cref="Data"/> from <paramref name="offset"/>
        /// on, as far as the block reaches.
        /// </summary>
        public void UpdateDataArray(byte[] data, int offset)
        {
            Buffer.BlockCopy(data, 0, Data, offset, Math.Min(data.Length, Data.Length - offset));
        }

        /// <summary>Names <paramref name="count"/> bytes of <see cref="Data"/> from <paramref name="offset"/> on.</summary>
        public void AddDataSegment(string name, int offset, int count)
        {
            DataSegments[name] = new ArraySegment<byte>(Data, offset, count);
        }

        /// <summary>
        /// Copies <paramref name="array"/>, the block a segment was read in, to the same places in
        /// <see cref="Data"/>, which grows to hold it, and names <paramref name="count"/> bytes
        /// from <paramref name="offset"/> on. The other values of the block are kept with it, so
        /// a write of the block from this object leaves them as read.
        /// </summary>
        public void AddDataSegment(string name, byte[] array, int offset, int count)
        {
            if (Data.Length < array.Length)
            {
                byte[] grown = new byte[array.Length];
                Buffer.BlockCopy(Data, 0, grown, 0, Data.Length);
                foreach (KeyValuePair<string, ArraySegment<byte>> segment in new List<KeyValuePair<string, ArraySegment<byte>>>(DataSegments))
                {
                    DataSegments[segment.Key] = new ArraySegment<byte>(grown, segment.Value.Offset, segment.Value.Count);
                }

                Data = grown;
            }

            Buffer.BlockCopy(array, 0, Data, 0, array.Length);
            AddDataSegment(name, offset, count);
        }

        /// <summary>A copy that shares the block's bytes, segments and lookups.</summary>
        public MemoryObj ShallowCopy()
        {
            return (MemoryObj)MemberwiseClone();
        }
    }
}
