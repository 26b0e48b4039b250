// Stand-in for the ABS control unit: its KWP2000 (ISO 14230) services. See AbsControlUnit.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AbsUnit
{
    public partial class AbsControlUnit
    {
        private byte[] AnswerKwp(byte[] request, List<byte[]> answers)
        {
            switch (request[0])
            {
                case 0x10:
                    NeedLength(request, 2);
                    Session[] sessions = { Session.Default, Session.Programming, Session.Extended };
                    int mode = Array.IndexOf(new byte[] { 0x81, 0x85, 0x89 }, request[1]);
                    if (mode < 0)
                    {
                        throw new Refusal(SubFunctionNotSupported);
                    }

                    ChangeSession(sessions[mode]);
                    return new byte[] { 0x50, request[1] };
                case 0x3E:
                    if (request.Length > 2)
                    {
                        throw new Refusal(IncorrectLength);
                    }

                    if (request.Length == 2 && request[1] != 0x01 && request[1] != 0x02)
                    {
                        throw new Refusal(SubFunctionNotSupported);
                    }

                    return request.Length == 2 && request[1] == 0x02 ? null : new byte[] { 0x7E };
                case 0x27:
                    return SecurityAccess(request);
                case 0x1A:
                    NeedLength(request, 2);
                    return Join(new byte[] { 0x5A, request[1] }, Identifier(IdentifierKind.EcuIdentification, request[1]));
                case 0x21:
                    NeedLength(request, 2);
                    return Join(new byte[] { 0x61, request[1] }, Identifier(IdentifierKind.Local, request[1]));
                case 0x3B:
                    NeedLength(request, 3, false);
                    WriteIdentifier(IdentifierKind.Local, request[1], request.Skip(2).ToArray());
                    return new byte[] { 0x7B, request[1] };
                case 0x23:
                    NeedLength(request, 5);
                    return Join(new byte[] { 0x63 }, ReadMemory(BigEndian(request, 1, 3), request[4]));
                case 0x3D:
                    NeedLength(request, 5, false);
                    NeedLength(request, 5 + request[4]);
                    WriteMemory(BigEndian(request, 1, 3), request.Skip(5).ToArray());
                    return new byte[] { 0x7D, request[1], request[2], request[3] };
                case 0x30:
                    NeedLength(request, 3, false);
                    int parameter = Array.IndexOf(new byte[] { 0x00, 0x01, 0x04, 0x05, 0x07 }, request[2]);
                    if (parameter < 0)
                    {
                        throw new Refusal(SubFunctionNotSupported);
                    }

                    IoAction[] actions = { IoAction.ReturnToEcu, IoAction.Report, IoAction.ResetToDefault, IoAction.Freeze, IoAction.Adjust };
                    byte[] value = IoControl(IdentifierKind.Local, request[1], actions[parameter], request.Skip(3).ToArray());
                    return Join(new byte[] { 0x70, request[1], request[2] }, value);
                case 0x31:
                    NeedSession(_session != Session.Default);
                    NeedLength(request, 2, false);
                    return Join(new byte[] { 0x71, request[1] }, StartRoutine(request[1], request.Skip(2).ToArray(), answers));
                case 0x32:
                    NeedSession(_session != Session.Default);
                    NeedLength(request, 2);
                    StopRoutine(request[1]);
                    return new byte[] { 0x72, request[1] };
                case 0x33:
                    NeedSession(_session != Session.Default);
                    NeedLength(request, 2);
                    return Join(new byte[] { 0x73, request[1] }, RoutineResults(request[1]));
                case 0x11:
                    NeedLength(request, 2);
                    if (request[1] < 1 || request[1] > 3)
                    {
                        throw new Refusal(SubFunctionNotSupported);
                    }

                    Reset();
                    return new byte[] { 0x51, request[1] };
                case 0x18:
                    NeedLength(request, 4);
                    List<Fault> faults = Image.Faults
                        .Where(f => InKwpGroup(f, BigEndian(request, 2, 2)) && (request[1] == 0 || (f.Status & request[1]) != 0))
                        .ToList();
                    return Join(new byte[] { 0x58, (byte)faults.Count }, faults.SelectMany(f => new[] { (byte)(f.Code >> 8), (byte)f.Code, f.Status }));
                case 0x14:
                    NeedLength(request, 3);
                    uint group = BigEndian(request, 1, 2);
                    if (Image.ClearFaults(f => InKwpGroup(f, group)) == 0 && group != 0xFF00)
                    {
                        throw new Refusal(RequestOutOfRange);
                    }

                    return new byte[] { 0x54, request[1], request[2] };
                case 0x34:
                    NeedLength(request, 8);
                    if (request[4] != 0)
                    {
                        throw new Refusal(RequestOutOfRange);
                    }

                    RequestDownload(BigEndian(request, 1, 3), BigEndian(request, 5, 3));
                    return new byte[] { 0x74, (byte)MaxBlockLength };
                case 0x36:
                    return TransferData(request);
                case 0x37:
                    return TransferExit();
                default:
                    throw new Refusal(ServiceNotSupported);
            }
        }

        /// <summary>
        /// KWP groups of trouble codes: 0xFF00 is every code, a group with its low 14 bits clear is a
        /// family (powertrain, chassis, body, network), any other value one code.
        /// </summary>
        private static bool InKwpGroup(Fault fault, uint group)
        {
            uint code = fault.Code & 0xFFFF;
            return group == 0xFF00 || ((group & 0x3FFF) == 0 ? (code & 0xC000) == group : code == group);
        }
    }
}
