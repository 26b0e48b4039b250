// Stand-in for the EBS unit on the network: a TCP listener that serves a simulated unit with DoIP
// framing (ISO 13400-2). No EBS unit exists here; see the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AbsUnit
{
    /// <summary>
    /// Listens on this machine's loopback address and answers DoIP diagnostic messages (payload
    /// type 0x8001) addressed to <see cref="UnitAddress"/>: an acknowledgement (0x8002), then the
    /// unit's answers as diagnostic messages. A message to another address gets a negative
    /// acknowledgement (0x8003), another payload type a generic header negative acknowledgement.
    /// </summary>
    public class DoIpUnitServer
    {
        /// <summary>The unit's logical DoIP address.</summary>
        public const ushort UnitAddress = 0x0010;

        private const ushort DiagnosticMessage = 0x8001;
        private const ushort DiagnosticAck = 0x8002;
        private const ushort DiagnosticNack = 0x8003;
        private const ushort HeaderNack = 0x0000;

        private static readonly Dictionary<int, DoIpUnitServer> Servers = new Dictionary<int, DoIpUnitServer>();

        private readonly TcpListener _listener;

        private DoIpUnitServer(AbsControlUnit unit, int port)
        {
            Unit = unit;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptClients) { IsBackground = true, Name = "DoIP unit " + port }.Start();
        }

        /// <summary>The unit the listener serves.</summary>
        public AbsControlUnit Unit { get; }

        /// <summary>
        /// The listener on the port, started with a UDS unit on first use. The EBS unit does not
        /// ask for security access.
        /// </summary>
        public static DoIpUnitServer StartOn(int port)
        {
            lock (Servers)
            {
                DoIpUnitServer server;
                if (!Servers.TryGetValue(port, out server))
                {
                    server = new DoIpUnitServer(new AbsControlUnit(UnitProtocol.Uds, false), port);
                    Servers.Add(port, server);
                }

                return server;
            }
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    var reader = new BinaryReader(stream);
                    byte[] header;
                    while ((header = reader.ReadBytes(8)).Length == 8)
                    {
                        int type = (header[2] << 8) | header[3];
                        int length = (header[4] << 24) | (header[5] << 16) | (header[6] << 8) | header[7];
                        if (header[0] != 0x02 || header[1] != 0xFD || length < 0)
                        {
                            Write(stream, HeaderNack, new byte[] { 0x00 });
                            return;
                        }

                        byte[] payload = reader.ReadBytes(length);
                        if (payload.Length < length || Unit.Silent)
                        {
                            continue;
                        }

                        if (type != DiagnosticMessage || length < 5)
                        {
                            Write(stream, HeaderNack, new byte[] { (byte)(type != DiagnosticMessage ? 0x01 : 0x04) });
                            continue;
                        }

                        byte[] addresses = { payload[2], payload[3], payload[0], payload[1] };
                        if (((payload[2] << 8) | payload[3]) != UnitAddress)
                        {
                            Write(stream, DiagnosticNack, addresses.Concat(new byte[] { 0x03 }).ToArray());
                            continue;
                        }

                        Write(stream, DiagnosticAck, addresses.Concat(new byte[] { 0x00 }).ToArray());
                        foreach (byte[] answer in Unit.Answer(payload.Skip(4).ToArray()))
                        {
                            Write(stream, DiagnosticMessage, addresses.Concat(answer).ToArray());
                        }
                    }
                }
                catch (IOException)
                {
                    // The tester closed the connection.
                }
            }
        }

        private static void Write(Stream stream, ushort type, byte[] payload)
        {
            int length = payload.Length;
            byte[] header = { 0x02, 0xFD, (byte)(type >> 8), (byte)type, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length };
            stream.Write(header.Concat(payload).ToArray(), 0, header.Length + length);
        }
    }
}
