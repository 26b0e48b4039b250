using System;
using System.Net;
using AbsUnit;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;

namespace RaceAbsLogic.Transport
{
    /// <summary>
    /// Creates the channel a connected protocol talks through.
    /// </summary>
    public static class DiagnosticChannels
    {
        /// <summary>
        /// CAN (UDS) and KWP run over ISO-TP on the CAN hardware, TCP over DoIP to
        /// <paramref name="tcpEndPoint"/> ("host:port").
        /// </summary>
        public static IDiagnosticChannel Create(RaceAbs_Protocol connectedProtocol, CanHardware hardware, string tcpEndPoint)
        {
            switch (connectedProtocol)
            {
                case RaceAbs_Protocol.CAN:
                case RaceAbs_Protocol.KWP:
                    // The adapter is the simulated one (see CanAdapters): its unit speaks the chosen
                    // product's services. The ABS unit asks for security access, the ABS M4 does not.
                    var adapter = hardware.Adapter as VirtualCanAdapter;
                    if (adapter != null)
                    {
                        adapter.Bus.Unit.Protocol = connectedProtocol == RaceAbs_Protocol.KWP ? UnitProtocol.Kwp : UnitProtocol.Uds;
                        adapter.Bus.Unit.RequiresSecurity = connectedProtocol == RaceAbs_Protocol.CAN;
                    }

                    return new IsoTpChannel(hardware);
                case RaceAbs_Protocol.TCP:
                    string host;
                    int port;
                    DoIpChannel.ParseEndPoint(tcpEndPoint, out host, out port);
                    IPAddress address;
                    if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                        || (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address)))
                    {
                        // No EBS unit exists here: on this machine the simulated unit's listener
                        // answers on the end point's port.
                        DoIpUnitServer.StartOn(port);
                    }

                    return new DoIpChannel(hardware, tcpEndPoint);
                default:
                    throw new ArgumentException("No diagnostic channel serves " + connectedProtocol + ".", nameof(connectedProtocol));
            }
        }
    }
}
