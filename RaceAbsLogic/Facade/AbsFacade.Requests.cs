using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogic.Transport;
using RaceAbsModel.Devices;

namespace RaceAbsLogic.Facade
{
    /// <summary>
    /// The completion event a request ends with.
    /// </summary>
    internal enum Completion
    {
        None,
        ReadParameter,
        WriteParameter,
        ReadSensor,
        ReadFeatures,
        ReadEcu,
        ReadFps,
        ClearDiagInfo,
        TestingParameter,
        GenericRequest,

        /// <summary>A generic read of the fault page: GenericRequestCompleted, then ReadFpsCompleted.</summary>
        FaultPageRequest
    }

    /// <summary>
    /// The requests: each runs on a worker thread in the session it needs and ends with its
    /// completion event, raised on that thread.
    /// </summary>
    public partial class AbsFacade
    {
        /// <summary>The requests of the product's services that are not described by the definitions.</summary>
        internal ServiceSet Services
        {
            get { return _services; }
        }

        /// <summary>
        /// "Read_MemorybyAddress", "Read_MemoryPDM", "IO_Identifier": the objects' reads;
        /// "Write_MemorybyAddress": the objects' writes; "ECUSoftReset": the object's reset
        /// request (ECU reset when it has none); "Write_TerminalData": each object's Data is sent
        /// as it is and the unit's response, a refusal's 7F bytes too, comes back in Data. GenericRequestCompleted carries
        /// <paramref name="completedKey"/>; "Read_MemorybyAddress", the fault page's read, also
        /// ends with ReadFpsCompleted.
        /// </summary>
        public void ExecuteGenericRequests(string request, string completedKey, MemoryObj[] objs, CancellationTokenSource src,
            Session_Control_Type session)
        {
            Completion completion = request == "Read_MemorybyAddress" ? Completion.FaultPageRequest : Completion.GenericRequest;
            Request(completion, objs, src, session, token => Generic(request, objs, token), completedKey);
        }

        /// <summary>
        /// Runs <paramref name="work"/> on a worker thread, after the session change it needs, and
        /// raises the completion with the objects; a cancelled token gives Cancelled, a failure
        /// the Error. An unanswered request also raises <see cref="DeviceNotAckowledging"/>.
        /// </summary>
        internal void Request(Completion completion, MemoryObj[] objs, CancellationTokenSource src, Session_Control_Type session,
            Action<CancellationToken> work, string genericRequest = null)
        {
            CancellationToken token = src != null ? src.Token : CancellationToken.None;
            RunStep(src, t =>
            {
                EnsureSession(session, completion == Completion.TestingParameter, t);
                work(t);
            }, (error, cancelled) =>
            {
                if (error is TimeoutException)
                {
                    DeviceNotAckowledging?.Invoke(this, error.Message);
                }

                Raise(completion, new AbsCompletedEventArgs<MemoryObj>(objs, error, cancelled, null, genericRequest, token));
            }, completion + " " + genericRequest);
        }

        /// <summary>
        /// A flash service on a worker thread: FlashStepCompleted with the unit's response, a
        /// refusal as a negative response, no response with the error.
        /// </summary>
        internal void FlashStep(byte[] request, Session_Control_Type session, CancellationToken token)
        {
            DeviceResponse response = null;
            RunLocked(token, t =>
            {
                EnsureSession(session, false, t);
                response = new DeviceResponse(Exchange(request, t));
            }, error =>
            {
                var refusal = error as NegativeResponseException;
                if (refusal != null)
                {
                    response = new DeviceResponse(new byte[] { 0x7F, refusal.ServiceId, refusal.ResponseCode });
                    error = null;
                }
                else if (error is TimeoutException)
                {
                    DeviceNotAckowledging?.Invoke(this, error.Message);
                }

                FlashStepCompleted?.Invoke(this, new FlashStepCompletedEventArgs(response, error));
            });
        }

        internal void ReadAll(MemoryObj[] objs, CancellationToken token)
        {
            foreach (MemoryObj obj in objs ?? new MemoryObj[0])
            {
                ReadBlock(obj, token);
            }
        }

        /// <summary>
        /// Reads an object by its request, or by its address and length, into its Data and
        /// ResponseData (the response after the echoed service id and parameters) and converts
        /// the value named as its parameter into ValueStr.
        /// </summary>
        internal void ReadBlock(MemoryObj obj, CancellationToken token)
        {
            byte[] data;
            if (_offline)
            {
                lock (_mockUpImage)
                {
                    NeedMockUp();
                    byte[] stored;
                    // Never written, a block reads as erased memory.
                    data = _mockUpImage.TryGetValue(KeyOf(obj), out stored) ? (byte[])stored.Clone() : Enumerable.Repeat((byte)0xFF, obj.Data.Length).ToArray();
                }
            }
            else if (obj.Request != null)
            {
                data = Exchange(obj.Request, token).Skip(obj.Request.Length).ToArray();
            }
            else
            {
                data = Exchange(_services.ReadMemory(obj.MemoryAddress, obj.Data.Length), token).Skip(1).ToArray();
            }

            TakeResponse(obj, data);
        }

        /// <summary>
        /// Reads the fault memory: the objects of the fault tiles (groups "FPS...") take one fault
        /// record each, in order, and are cleared when there are fewer faults; the others are read
        /// as they are described.
        /// </summary>
        internal void ReadFaults(MemoryObj[] objs, CancellationToken token)
        {
            byte[] faults = null;
            int index = 0;
            foreach (MemoryObj obj in objs)
            {
                if (obj.Group == null || !obj.Group.StartsWith("FPS", StringComparison.Ordinal))
                {
                    ReadBlock(obj, token);
                    continue;
                }

                faults = faults ?? Exchange(_services.ReadFaults(), token);
                int at = _services.FaultHeaderLength + (index++ * _services.FaultRecordLength);
                Array.Clear(obj.Data, 0, obj.Data.Length);
                TakeResponse(obj, faults.Skip(at).Take(_services.FaultRecordLength).ToArray());
            }
        }

        internal void ClearFaults(CancellationToken token)
        {
            Exchange(_services.ClearFaults(), token);
        }

        /// <summary>
        /// Converts each object's ValueStr into the block and writes it where the first object's
        /// definition says, with its length; the trace values go into the segments of those names
        /// the whole object has. Without a whole object each object is written by itself, into
        /// its block as the unit holds it.
        /// </summary>
        internal void WriteParameters(MemoryObj[] objs, MemoryObj wholeObj, IDictionary<string, string> trace, CancellationToken token)
        {
            if (wholeObj == null)
            {
                foreach (MemoryObj obj in objs)
                {
                    string value = obj.ValueStr;
                    ReadBlock(obj, token);
                    obj.ValueStr = value;
                    ToEcu(obj, obj.ParameterName, value, obj.Data);
                    WriteBlock(obj, obj.Data, token);
                }

                return;
            }

            MemoryObj definition = objs[0];
            byte[] block = new byte[definition.Data.Length > 0 ? definition.Data.Length : wholeObj.Data.Length];
            Buffer.BlockCopy(wholeObj.Data, 0, block, 0, Math.Min(block.Length, wholeObj.Data.Length));
            foreach (MemoryObj obj in objs)
            {
                ToEcu(obj, obj.ParameterName, obj.ValueStr, block);
            }

            foreach (KeyValuePair<string, string> entry in trace ?? new Dictionary<string, string>())
            {
                if (wholeObj.DataSegments.ContainsKey(entry.Key))
                {
                    ToEcu(wholeObj, entry.Key, entry.Value, block);
                }
            }

            WriteBlock(definition, block, token);
            wholeObj.UpdateDataArray(block, 0);
        }

        private void Generic(string request, MemoryObj[] objs, CancellationToken token)
        {
            switch (request)
            {
                case "Read_MemorybyAddress":
                case "Read_MemoryPDM":
                case "IO_Identifier":
                    ReadAll(objs, token);
                    break;
                case "Write_MemorybyAddress":
                    foreach (MemoryObj obj in objs)
                    {
                        if (obj.ValueStr != null && obj.DataSegments.ContainsKey(obj.ParameterName ?? string.Empty))
                        {
                            ToEcu(obj, obj.ParameterName, obj.ValueStr, obj.Data);
                        }

                        WriteBlock(obj, obj.Data, token);
                    }

                    break;
                case "ECUSoftReset":
                    foreach (MemoryObj obj in objs)
                    {
                        byte[] reset = obj.Request ?? _services.EcuReset();
                        TakeResponse(obj, Exchange(reset, token).Skip(reset.Length).ToArray());
                        // The unit restarts in its default session, locked.
                        _unitSession = Session_Control_Type.Raceflex;
                        _access.CurrentSessionType = Session_Control_Type.Raceflex;
                        _securityLost = IsSecurityAccess;
                    }

                    break;
                case "Write_TerminalData":
                    foreach (MemoryObj obj in objs)
                    {
                        try
                        {
                            obj.Data = Exchange(obj.Data, token);
                        }
                        catch (NegativeResponseException refusal)
                        {
                            obj.Data = new byte[] { 0x7F, refusal.ServiceId, refusal.ResponseCode };
                        }

                        obj.ResponseData = obj.Data;
                    }

                    break;
                default:
                    throw new NotSupportedException("No generic request is named " + request + ".");
            }
        }

        private void WriteBlock(MemoryObj definition, byte[] data, CancellationToken token)
        {
            if (_offline)
            {
                lock (_mockUpImage)
                {
                    NeedMockUp();
                    _mockUpImage[KeyOf(definition)] = (byte[])data.Clone();
                }

                return;
            }

            Exchange(definition.WriteRequest != null ? definition.WriteRequest.Concat(data).ToArray() : _services.WriteMemory(definition.MemoryAddress, data), token);
        }

        private void NeedMockUp()
        {
            if (_offlineBlocked)
            {
                throw new TimeoutException("The offline mock-up device stopped answering.");
            }
        }

        /// <summary>Where the mock-up device keeps a block: under its read request, or its address.</summary>
        private static string KeyOf(MemoryObj obj)
        {
            return obj.Request != null ? BitConverter.ToString(obj.Request) : obj.MemoryAddress.ToString("X8", CultureInfo.InvariantCulture);
        }

        private void TakeResponse(MemoryObj obj, byte[] data)
        {
            if (obj.Data.Length == 0)
            {
                obj.Data = data;
            }
            else
            {
                obj.UpdateDataArray(data, 0);
            }

            obj.ResponseData = data;
            IAbsConverter converter = GetAbsConverter(obj);
            ArraySegment<byte> segment;
            if (converter != null && obj.DataSegments.TryGetValue(obj.ParameterName, out segment))
            {
                obj.ValueStr = converter.EcuToUser(ref segment, obj.Mantissa);
            }
        }

        /// <summary>
        /// Puts a value into the bytes of the object's segment <paramref name="name"/> within
        /// <paramref name="block"/>: through the segment's converter, or, without one, a number
        /// big-endian and other text as ASCII, zero-padded.
        /// </summary>
        private static void ToEcu(MemoryObj obj, string name, string value, byte[] block)
        {
            ArraySegment<byte> segment = obj.DataSegments[name];
            var target = new ArraySegment<byte>(block, segment.Offset, segment.Count);
            MemoryLookup lookup;
            if (obj.SubLookup.TryGetValue(name, out lookup) && lookup.AbsConverter != null)
            {
                lookup.AbsConverter.UserToEcu(value, ref target);
                return;
            }

            long number;
            byte[] raw = Encoding.ASCII.GetBytes(value ?? string.Empty);
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                raw = new byte[target.Count];
                for (int i = raw.Length - 1; i >= 0; i--, number >>= 8)
                {
                    raw[i] = (byte)number;
                }
            }

            Array.Clear(block, target.Offset, target.Count);
            Buffer.BlockCopy(raw, 0, block, target.Offset, Math.Min(raw.Length, target.Count));
        }

        private void Raise(Completion completion, AbsCompletedEventArgs<MemoryObj> e)
        {
            switch (completion)
            {
                case Completion.ReadParameter:
                    ReadParameterCompleted?.Invoke(this, e);
                    break;
                case Completion.WriteParameter:
                    WriteParameterCompleted?.Invoke(this, e);
                    break;
                case Completion.ReadSensor:
                    ReadSensorCompleted?.Invoke(this, e);
                    break;
                case Completion.ReadFeatures:
                    ReadFeaturesCompleted?.Invoke(this, e);
                    break;
                case Completion.ReadEcu:
                    ReadEcuCompleted?.Invoke(this, e);
                    break;
                case Completion.ReadFps:
                    ReadFpsCompleted?.Invoke(this, e);
                    break;
                case Completion.ClearDiagInfo:
                    ClearDiagInfoCompleted?.Invoke(this, e);
                    break;
                case Completion.TestingParameter:
                    TestingParameterCompleted?.Invoke(this, e);
                    break;
                case Completion.GenericRequest:
                    GenericRequestCompleted?.Invoke(this, e);
                    break;
                case Completion.FaultPageRequest:
                    GenericRequestCompleted?.Invoke(this, e);
                    ReadFpsCompleted?.Invoke(this, e);
                    break;
            }
        }
    }
}
