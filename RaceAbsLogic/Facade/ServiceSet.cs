using System.Linq;
using RaceAbsLogic.CommandCodes;
using RaceAbsModel.Devices;

namespace RaceAbsLogic.Facade
{
    /// <summary>
    /// The requests whose bytes differ between UDS (ISO 14229) and KWP2000 (ISO 14230): sessions,
    /// tester present, memory by address, fault memory, downloads and routines. Requests that
    /// the parameter definitions describe carry their own bytes.
    /// </summary>
    internal sealed class ServiceSet
    {
        public static readonly ServiceSet Uds = new ServiceSet(false);

        public static readonly ServiceSet Kwp = new ServiceSet(true);

        private readonly bool _kwp;

        private ServiceSet(bool kwp)
        {
            _kwp = kwp;
        }

        /// <summary>Bytes of the response to <see cref="ReadFaults"/> before the first fault record.</summary>
        public int FaultHeaderLength
        {
            get { return _kwp ? 2 : 3; }
        }

        /// <summary>Bytes of one fault record: the trouble code and its status.</summary>
        public int FaultRecordLength
        {
            get { return _kwp ? 3 : 4; }
        }

        /// <summary>Default session for Raceflex, programming session for flashing, extended session for tests.</summary>
        public byte[] StartSession(Session_Control_Type session)
        {
            if (session == Session_Control_Type.Programming_Session)
            {
                return new byte[] { 0x10, (byte)(_kwp ? 0x85 : 0x02) };
            }

            if (session == Session_Control_Type.TEST)
            {
                return new byte[] { 0x10, (byte)(_kwp ? 0x89 : 0x03) };
            }

            return new byte[] { 0x10, (byte)(_kwp ? 0x81 : 0x01) };
        }

        /// <summary>Tester present that the unit answers.</summary>
        public byte[] TesterPresent()
        {
            return new byte[] { 0x3E, (byte)(_kwp ? 0x01 : 0x00) };
        }

        public byte[] RequestSeed()
        {
            return new byte[] { 0x27, 0x01 };
        }

        public byte[] SendKey(byte[] key)
        {
            return new byte[] { 0x27, 0x02 }.Concat(key).ToArray();
        }

        public byte[] EcuReset()
        {
            return new byte[] { 0x11, 0x01 };
        }

        /// <summary>UDS: address and length format 0x44 (4-byte address, 4-byte size); KWP: 3-byte address, 1-byte size.</summary>
        public byte[] ReadMemory(uint address, int length)
        {
            return new byte[] { 0x23 }.Concat(AddressAndLength(address, length)).ToArray();
        }

        public byte[] WriteMemory(uint address, byte[] data)
        {
            return new byte[] { 0x3D }.Concat(AddressAndLength(address, data.Length)).Concat(data).ToArray();
        }

        /// <summary>UDS: report the faults with any status bit set; KWP: every stored fault of every group.</summary>
        public byte[] ReadFaults()
        {
            return _kwp ? new byte[] { 0x18, 0x00, 0xFF, 0x00 } : new byte[] { 0x19, 0x02, 0xFF };
        }

        /// <summary>Clears every fault group.</summary>
        public byte[] ClearFaults()
        {
            return _kwp ? new byte[] { 0x14, 0xFF, 0x00 } : new byte[] { 0x14, 0xFF, 0xFF, 0xFF };
        }

        /// <summary>
        /// Request download of <paramref name="size"/> (3 bytes) at <paramref name="address"/>
        /// (4 bytes), unencrypted and uncompressed. KWP takes the low three address bytes.
        /// </summary>
        public byte[] RequestDownload(byte[] address, byte[] size)
        {
            return _kwp
                ? new byte[] { 0x34 }.Concat(address.Skip(1)).Concat(new byte[] { 0x00 }).Concat(size).ToArray()
                : new byte[] { 0x34, 0x00, 0x34 }.Concat(address).Concat(size).ToArray();
        }

        public byte[] TransferData(byte blockCounter, byte[] data)
        {
            return new byte[] { 0x36, blockCounter }.Concat(data).ToArray();
        }

        public byte[] TransferExit()
        {
            return new byte[] { 0x37 };
        }

        /// <summary>UDS routine control with the 2-byte routine id; KWP start, stop or results by the id's low byte.</summary>
        public byte[] RoutineControl(Routine_Control routine, RoutineControl_SubFunction subFunction, byte[] payload)
        {
            ushort id = (ushort)routine;
            if (_kwp)
            {
                byte service = (byte)(subFunction == RoutineControl_SubFunction.stop ? 0x32 : subFunction == RoutineControl_SubFunction.requestRoutineResults ? 0x33 : 0x31);
                return new byte[] { service, (byte)id }.Concat(payload).ToArray();
            }

            return new byte[] { 0x31, (byte)subFunction, (byte)(id >> 8), (byte)id }.Concat(payload).ToArray();
        }

        private byte[] AddressAndLength(uint address, int length)
        {
            return _kwp
                ? new[] { (byte)(address >> 16), (byte)(address >> 8), (byte)address, (byte)length }
                : new byte[] { 0x44, (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length };
        }
    }
}
