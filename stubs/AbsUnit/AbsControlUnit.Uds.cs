// Stand-in for the ABS control unit: its UDS (ISO 14229) services. See AbsControlUnit.cs.
using System.Collections.Generic;
using System.Linq;

namespace AbsUnit
{
    public partial class AbsControlUnit
    {
        /// <summary>The fault status bits the unit reports.</summary>
        private const byte StatusAvailabilityMask = 0xFF;

        private byte[] AnswerUds(byte[] request, List<byte[]> answers)
        {
            byte sub = request.Length > 1 ? (byte)(request[1] & 0x7F) : (byte)0;
            bool suppress = request.Length > 1 && (request[1] & 0x80) != 0;
            byte[] response;
            uint address;
            uint length;
            int end;
            switch (request[0])
            {
                case 0x10:
                    NeedLength(request, 2);
                    if (sub < 1 || sub > 3)
                    {
                        throw new Refusal(SubFunctionNotSupported);
                    }

                    ChangeSession(sub == 1 ? Session.Default : sub == 2 ? Session.Programming : Session.Extended);
                    // P2 50 ms, P2* 5000 ms (in 10 ms steps).
                    response = new byte[] { 0x50, sub, 0x00, 0x32, 0x01, 0xF4 };
                    break;
                case 0x3E:
                    NeedLength(request, 2);
                    if (sub != 0)
                    {
                        throw new Refusal(SubFunctionNotSupported);
                    }

                    response = new byte[] { 0x7E, 0x00 };
                    break;
                case 0x11:
                    NeedLength(request, 2);
                    if (sub < 1 || sub > 3)
                    {
                        throw new Refusal(SubFunctionNotSupported);
                    }

                    Reset();
                    response = new byte[] { 0x51, sub };
                    break;
                case 0x31:
                    // Served in every session, as the EBS testing page starts its routines in the
                    // one the unit is in; the flash routines ask for the programming session.
                    NeedLength(request, 4, false);
                    uint routine = BigEndian(request, 2, 2);
                    byte[] result;
                    if (sub == 1)
                    {
                        result = StartRoutine(routine, request.Skip(4).ToArray(), answers);
                    }
                    else if (sub == 2)
                    {
                        StopRoutine(routine);
                        result = new byte[0];
                    }
                    else if (sub == 3)
                    {
                        result = RoutineResults(routine);
                    }
                    else
                    {
                        throw new Refusal(SubFunctionNotSupported);
                    }

                    response = Join(new byte[] { 0x71, sub, request[2], request[3] }, result);
                    break;
                case 0x27:
                    // SecurityAccess gets the raw sub-function byte, not the masked one, and
                    // refuses any value above 0x7E with SubFunctionNotSupported. ISO 14229 reads
                    // bit 7 of this byte as the request to suppress the positive response, so a
                    // request with that bit set is refused here instead of being served without an
                    // answer.
                    return SecurityAccess(request);
                case 0x22:
                    if (request.Length < 3 || request.Length % 2 == 0)
                    {
                        throw new Refusal(IncorrectLength);
                    }

                    var data = new List<byte> { 0x62 };
                    for (int i = 1; i < request.Length; i += 2)
                    {
                        data.AddRange(request.Skip(i).Take(2));
                        data.AddRange(Identifier(IdentifierKind.Data, BigEndian(request, i, 2)));
                    }

                    return data.ToArray();
                case 0x2E:
                    NeedLength(request, 4, false);
                    WriteIdentifier(IdentifierKind.Data, BigEndian(request, 1, 2), request.Skip(3).ToArray());
                    return new byte[] { 0x6E, request[1], request[2] };
                case 0x2F:
                    NeedLength(request, 4, false);
                    IoAction[] actions = { IoAction.ReturnToEcu, IoAction.ResetToDefault, IoAction.Freeze, IoAction.Adjust };
                    if (request[3] >= actions.Length)
                    {
                        throw new Refusal(RequestOutOfRange);
                    }

                    byte[] value = IoControl(IdentifierKind.Data, BigEndian(request, 1, 2), actions[request[3]], request.Skip(4).ToArray());
                    return Join(new byte[] { 0x6F, request[1], request[2], request[3] }, value);
                case 0x23:
                    NeedLength(request, 2, false);
                    end = AddressAndLength(request, 1, out address, out length);
                    NeedLength(request, end);
                    return Join(new byte[] { 0x63 }, ReadMemory(address, length));
                case 0x3D:
                    NeedLength(request, 2, false);
                    end = AddressAndLength(request, 1, out address, out length);
                    NeedLength(request, end + (int)length);
                    WriteMemory(address, request.Skip(end).ToArray());
                    return Join(new byte[] { 0x7D }, request.Skip(1).Take(end - 1));
                case 0x19:
                    NeedLength(request, 2, false);
                    if (sub != 0x02)
                    {
                        throw new Refusal(SubFunctionNotSupported);
                    }

                    NeedLength(request, 3);
                    return Join(new byte[] { 0x59, 0x02, StatusAvailabilityMask }, Image.Faults
                        .Where(f => (f.Status & request[2]) != 0)
                        .SelectMany(f => new[] { (byte)(f.Code >> 16), (byte)(f.Code >> 8), (byte)f.Code, f.Status }));
                case 0x14:
                    NeedLength(request, 4);
                    uint group = BigEndian(request, 1, 3);
                    if (Image.ClearFaults(f => group == 0xFFFFFF || f.Code == group) == 0 && group != 0xFFFFFF)
                    {
                        throw new Refusal(RequestOutOfRange);
                    }

                    return new byte[] { 0x54 };
                case 0x34:
                    NeedLength(request, 3, false);
                    end = AddressAndLength(request, 2, out address, out length);
                    NeedLength(request, end);
                    if (request[1] != 0)
                    {
                        throw new Refusal(RequestOutOfRange);
                    }

                    RequestDownload(address, length);
                    return new byte[] { 0x74, 0x20, (byte)(MaxBlockLength >> 8), (byte)MaxBlockLength };
                case 0x36:
                    return TransferData(request);
                case 0x37:
                    return TransferExit();
                default:
                    throw new Refusal(ServiceNotSupported);
            }

            return suppress ? null : response;
        }

        /// <summary>
        /// Reads an address-and-length format byte at <paramref name="at"/> (high nibble: length
        /// bytes, low nibble: address bytes) and the fields after it; returns the index past them.
        /// </summary>
        private static int AddressAndLength(byte[] request, int at, out uint address, out uint length)
        {
            int lengthBytes = request[at] >> 4;
            int addressBytes = request[at] & 0x0F;
            if (lengthBytes < 1 || lengthBytes > 4 || addressBytes < 1 || addressBytes > 4)
            {
                throw new Refusal(RequestOutOfRange);
            }

            int end = at + 1 + addressBytes + lengthBytes;
            NeedLength(request, end, false);
            address = BigEndian(request, at + 1, addressBytes);
            length = BigEndian(request, at + 1 + addressBytes, lengthBytes);
            return end;
        }
    }
}
