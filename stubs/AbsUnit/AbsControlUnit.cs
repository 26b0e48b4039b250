// Stand-in for the ABS control unit: it answers the diagnostic services the program sends, UDS
// (ISO 14229) or KWP2000 (ISO 14230), from the state it keeps. No unit exists here; see the README.
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using RaceAbsModel.Devices;

namespace AbsUnit
{
    /// <summary>
    /// The service set a unit speaks.
    /// </summary>
    public enum UnitProtocol
    {
        Uds,
        Kwp
    }

    /// <summary>
    /// A simulated ABS control unit. It keeps its session, security level, IO control, routine and
    /// download state and its memory image, and answers each request from them; a transport (the
    /// virtual CAN bus or the DoIP listener) carries the requests and answers.
    /// </summary>
    public partial class AbsControlUnit
    {
        private const byte ServiceNotSupported = 0x11;
        private const byte SubFunctionNotSupported = 0x12;
        private const byte IncorrectLength = 0x13;
        private const byte ConditionsNotCorrect = 0x22;
        private const byte RequestSequenceError = 0x24;
        private const byte RequestOutOfRange = 0x31;
        private const byte SecurityAccessDenied = 0x33;
        private const byte InvalidKey = 0x35;
        private const byte TransferDataSuspended = 0x71;
        private const byte GeneralProgrammingFailure = 0x72;
        private const byte WrongBlockSequenceCounter = 0x73;
        private const byte ResponsePending = 0x78;
        private const byte SubFunctionNotSupportedInSession = 0x7E;
        private const byte ServiceNotSupportedInSession = 0x7F;

        private const uint EraseBlock = 0xFF00;
        private const uint CheckDeviceId = 0xFF01;
        private const uint VerifyCrc = 0x0202;
        private const uint StartDriver = 0x0301;

        /// <summary>The data identifier holding the device id that the device id routine reports.</summary>
        private const uint DeviceIdIdentifier = 0xF191;

        /// <summary>The unit decodes 31 address bits: an address with the top bit set reaches the same byte.</summary>
        private const uint AddressMask = 0x7FFFFFFF;

        /// <summary>The longest memory read that fits one ISO-TP message with its service id.</summary>
        private const uint MaxReadLength = 4094;

        private readonly object _sync = new object();
        private readonly Random _random = new Random();
        private readonly Dictionary<KeyValuePair<IdentifierKind, uint>, byte[]> _ecuValues = new Dictionary<KeyValuePair<IdentifierKind, uint>, byte[]>();
        private readonly Dictionary<uint, byte[]> _routineResults = new Dictionary<uint, byte[]>();
        private readonly Dictionary<uint, DateTime> _routineStarts = new Dictionary<uint, DateTime>();
        private Session _session;
        private int _unlockedLevel;
        private int _seedLevel;
        private byte[] _seed;
        private Download _download;
        private bool _downloadDone;

        private enum Session
        {
            Default,
            Programming,
            Extended
        }

        private enum IoAction
        {
            ReturnToEcu,
            Report,
            ResetToDefault,
            Freeze,
            Adjust
        }

        /// <summary>Creates a unit in its default session, locked, with the image that ships with it.</summary>
        public AbsControlUnit(UnitProtocol protocol, bool requiresSecurity)
        {
            Protocol = protocol;
            RequiresSecurity = requiresSecurity;
            Image = UnitImage.LoadDefault();
        }

        /// <summary>The service set the unit answers in.</summary>
        public UnitProtocol Protocol { get; set; }

        /// <summary>True when writes, IO control, routines and downloads need security access first.</summary>
        public bool RequiresSecurity { get; set; }

        /// <summary>A silent unit answers nothing, as one that is switched off.</summary>
        public bool Silent { get; set; }

        /// <summary>
        /// The key the unit expects for a seed. Units of another variant use another algorithm
        /// and refuse the program's key.
        /// </summary>
        public Func<byte[], byte[]> KeyForSeed { get; set; } = SecurityAccessKey.FromSeed;

        /// <summary>How long a routine of the generic table runs once started.</summary>
        public TimeSpan RoutineRunTime { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>The unit's identifiers, memory, fault memory and routine table.</summary>
        public UnitImage Image { get; }

        /// <summary>
        /// Answers one request with the messages the unit sends, in order: a "response pending"
        /// before a slow answer, then the answer. None when the unit is silent or the request
        /// suppresses its positive response.
        /// </summary>
        public IList<byte[]> Answer(byte[] request)
        {
            var answers = new List<byte[]>();
            if (Silent || request.Length == 0)
            {
                return answers;
            }

            lock (_sync)
            {
                try
                {
                    byte[] response = Protocol == UnitProtocol.Kwp ? AnswerKwp(request, answers) : AnswerUds(request, answers);
                    if (response != null)
                    {
                        answers.Add(response);
                    }
                }
                catch (Refusal refusal)
                {
                    answers.Add(new byte[] { 0x7F, request[0], refusal.Code });
                }
            }

            return answers;
        }

        #region State shared by both service sets

        private static void NeedLength(byte[] request, int length, bool exact = true)
        {
            if (exact ? request.Length != length : request.Length < length)
            {
                throw new Refusal(IncorrectLength);
            }
        }

        private static void NeedSession(bool allowed, byte code = ServiceNotSupportedInSession)
        {
            if (!allowed)
            {
                throw new Refusal(code);
            }
        }

        private void NeedSecurity()
        {
            if (RequiresSecurity && _unlockedLevel == 0)
            {
                throw new Refusal(SecurityAccessDenied);
            }
        }

        private static uint BigEndian(byte[] data, int offset, int count)
        {
            uint value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | data[offset + i];
            }

            return value;
        }

        private static byte[] Join(IEnumerable<byte> head, IEnumerable<byte> tail)
        {
            return head.Concat(tail).ToArray();
        }

        /// <summary>Security access is kept over session changes; a reset locks the unit again.</summary>
        private void ChangeSession(Session session)
        {
            if (session == Session.Default)
            {
                ReturnIoControl();
            }

            if (session != Session.Programming)
            {
                _download = null;
            }

            _session = session;
        }

        private void Reset()
        {
            ChangeSession(Session.Default);
            _unlockedLevel = 0;
            _seed = null;
            _downloadDone = false;
            _routineResults.Clear();
            _routineStarts.Clear();
        }

        private byte[] SecurityAccess(byte[] request)
        {
            NeedLength(request, 2, false);
            byte sub = request[1];
            if (sub == 0 || sub > 0x7E)
            {
                throw new Refusal(SubFunctionNotSupported);
            }

            int level = (sub + 1) / 2;
            if (sub % 2 == 1)
            {
                NeedLength(request, 2);
                _seed = new byte[4];
                while (_unlockedLevel != level && _seed.All(b => b == 0))
                {
                    _random.NextBytes(_seed);
                }

                _seedLevel = level;
                return Join(new byte[] { 0x67, sub }, _seed);
            }

            if (_seed == null || _seedLevel != level || _seed.All(b => b == 0))
            {
                throw new Refusal(RequestSequenceError);
            }

            byte[] expected = KeyForSeed(_seed);
            _seed = null;
            if (!request.Skip(2).SequenceEqual(expected))
            {
                throw new Refusal(InvalidKey);
            }

            _unlockedLevel = level;
            return Protocol == UnitProtocol.Kwp ? new byte[] { 0x67, sub, 0x34 } : new byte[] { 0x67, sub };
        }

        private byte[] Identifier(IdentifierKind kind, uint identifier)
        {
            return Image.ReadIdentifier(kind, identifier) ?? throw new Refusal(RequestOutOfRange);
        }

        private void WriteIdentifier(IdentifierKind kind, uint identifier, byte[] data)
        {
            byte[] current = Identifier(kind, identifier);
            NeedSecurity();
            if (data.Length != current.Length)
            {
                throw new Refusal(IncorrectLength);
            }

            Image.WriteIdentifier(kind, identifier, data);
        }

        /// <summary>Takes an identifier's value over or hands it back; returns the value it has then.</summary>
        private byte[] IoControl(IdentifierKind kind, uint identifier, IoAction action, byte[] state)
        {
            byte[] current = Identifier(kind, identifier);
            NeedSession(_session != Session.Default);
            NeedSecurity();
            var key = new KeyValuePair<IdentifierKind, uint>(kind, identifier);
            byte[] ecuValue;
            if (action == IoAction.ReturnToEcu && _ecuValues.TryGetValue(key, out ecuValue))
            {
                Image.WriteIdentifier(kind, identifier, ecuValue);
                _ecuValues.Remove(key);
            }
            else if (action == IoAction.Adjust || action == IoAction.ResetToDefault || action == IoAction.Freeze)
            {
                if (action == IoAction.Adjust && state.Length != current.Length)
                {
                    throw new Refusal(IncorrectLength);
                }

                if (!_ecuValues.ContainsKey(key))
                {
                    _ecuValues.Add(key, current);
                }

                if (action != IoAction.Freeze)
                {
                    Image.WriteIdentifier(kind, identifier, action == IoAction.Adjust ? state : UnitImage.LoadDefault().ReadIdentifier(kind, identifier) ?? current);
                }
            }

            return Image.ReadIdentifier(kind, identifier);
        }

        private void ReturnIoControl()
        {
            foreach (var taken in _ecuValues)
            {
                Image.WriteIdentifier(taken.Key.Key, taken.Key.Value, taken.Value);
            }

            _ecuValues.Clear();
        }

        /// <summary>The image address of a range the unit has memory for; refuses any other range.</summary>
        private uint NeedMemory(uint address, uint length)
        {
            if (!Image.Contains(address & AddressMask, length))
            {
                throw new Refusal(RequestOutOfRange);
            }

            return address & AddressMask;
        }

        private byte[] ReadMemory(uint address, uint length)
        {
            uint at = NeedMemory(address, length);
            if (length == 0 || length > MaxReadLength)
            {
                throw new Refusal(RequestOutOfRange);
            }

            return Image.Read(at, (int)length);
        }

        private void WriteMemory(uint address, byte[] data)
        {
            uint at = NeedMemory(address, (uint)data.Length);
            NeedSecurity();
            Image.Write(at, data);
        }

        /// <summary>The flasher's routines, which the programming session serves; the others come from the image's table.</summary>
        private static bool IsFlashRoutine(uint routine)
        {
            return routine == EraseBlock || routine == CheckDeviceId || routine == VerifyCrc || routine == StartDriver;
        }

        private byte[] StartRoutine(uint routine, byte[] record, List<byte[]> answers)
        {
            bool flashRoutine = IsFlashRoutine(routine);
            if (!flashRoutine && !Image.HasRoutine(routine))
            {
                throw new Refusal(RequestOutOfRange);
            }

            NeedSession(!flashRoutine || _session == Session.Programming, SubFunctionNotSupportedInSession);
            NeedSecurity();
            byte[] result = new byte[0];
            switch (routine)
            {
                case EraseBlock:
                    NeedLength(record, 7);
                    uint eraseSize = BigEndian(record, 4, 3);
                    uint eraseAddress = NeedMemory(BigEndian(record, 0, 4), eraseSize);
                    answers.Add(new byte[] { 0x7F, 0x31, ResponsePending });
                    Image.Write(eraseAddress, Enumerable.Repeat((byte)0xFF, (int)eraseSize).ToArray());
                    break;
                case CheckDeviceId:
                    result = Identifier(IdentifierKind.Data, DeviceIdIdentifier);
                    break;
                case VerifyCrc:
                    NeedLength(record, 15);
                    uint crcSize = BigEndian(record, 4, 3);
                    uint crcAddress = NeedMemory(BigEndian(record, 0, 4), crcSize);
                    if (Crc32.HashToUInt32(Image.Read(crcAddress, (int)crcSize)) != BigEndian(record, 11, 4))
                    {
                        throw new Refusal(GeneralProgrammingFailure);
                    }

                    break;
                case StartDriver:
                    if (!_downloadDone)
                    {
                        throw new Refusal(RequestSequenceError);
                    }

                    break;
                default:
                    _routineStarts[routine] = DateTime.UtcNow;
                    return result;
            }

            _routineResults[routine] = result;
            return result;
        }

        private void StopRoutine(uint routine)
        {
            RoutineResults(routine);
            _routineResults.Remove(routine);
            _routineStarts.Remove(routine);
        }

        /// <summary>
        /// A flash routine's result; for a routine of the generic table its state: 2 while it
        /// runs, 0 once it is done.
        /// </summary>
        private byte[] RoutineResults(uint routine)
        {
            byte[] result;
            DateTime started;
            if (_routineStarts.TryGetValue(routine, out started))
            {
                return new byte[] { (byte)(DateTime.UtcNow - started < RoutineRunTime ? 2 : 0) };
            }

            if (_routineResults.TryGetValue(routine, out result))
            {
                return result;
            }

            bool known = IsFlashRoutine(routine) || Image.HasRoutine(routine);
            throw new Refusal(known ? RequestSequenceError : RequestOutOfRange);
        }

        private int MaxBlockLength
        {
            get { return Protocol == UnitProtocol.Kwp ? 0xFF : 0x402; }
        }

        private void RequestDownload(uint address, uint size)
        {
            NeedSession(_session == Session.Programming);
            NeedSecurity();
            if (_download != null)
            {
                throw new Refusal(ConditionsNotCorrect);
            }

            _download = new Download { Address = NeedMemory(address, size), Size = size };
        }

        /// <summary>Both service sets carry a block counter after the service id; a repeated block is acknowledged again.</summary>
        private byte[] TransferData(byte[] request)
        {
            NeedSession(_session == Session.Programming);
            NeedLength(request, 2, false);
            if (_download == null)
            {
                throw new Refusal(RequestSequenceError);
            }

            if (request.Length > MaxBlockLength)
            {
                throw new Refusal(IncorrectLength);
            }

            byte counter = request[1];
            if (_download.Blocks == 0 || counter != _download.Counter)
            {
                if (counter != (byte)(_download.Counter + 1))
                {
                    throw new Refusal(WrongBlockSequenceCounter);
                }

                if (_download.Offset + request.Length - 2 > _download.Size)
                {
                    throw new Refusal(TransferDataSuspended);
                }

                Image.Write(_download.Address + _download.Offset, request.Skip(2).ToArray());
                _download.Offset += (uint)request.Length - 2;
                _download.Counter = counter;
                _download.Blocks++;
            }

            return new byte[] { 0x76, counter };
        }

        private byte[] TransferExit()
        {
            NeedSession(_session == Session.Programming);
            if (_download == null)
            {
                throw new Refusal(RequestSequenceError);
            }

            _download = null;
            _downloadDone = true;
            return new byte[] { 0x77 };
        }

        #endregion

        private class Download
        {
            public uint Address;
            public uint Size;
            public uint Offset;
            public byte Counter;
            public int Blocks;
        }

        /// <summary>Ends a request with a negative response code.</summary>
        private class Refusal : Exception
        {
            public Refusal(byte code)
            {
                Code = code;
            }

            public byte Code { get; }
        }
    }
}
