/*
 * Carries UDS requests to the unit over TCP in DoIP framing. Open connects within a time limit and
 * starts a background thread that splits the incoming stream into DoIP messages and queues each as
 * payload type and payload. Request holds a lock, so one exchange runs at a time. It drains stale
 * messages, writes the request as a diagnostic message, and lets ResponseWait take answers from
 * the queue through ReceiveAnswer. The reader completes its queue when the connection ends, and
 * ReceiveAnswer turns that into an IOException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RaceAbsLogging;
using RaceAbsModel.Devices;

namespace RaceAbsLogic.Transport
{
    /// <summary>
    /// UDS over TCP with DoIP framing (ISO 13400-2): each request goes out as a diagnostic message
    /// (payload type 0x8001) from <see cref="TesterAddress"/> to <see cref="UnitAddress"/>; the
    /// unit's acknowledgements (0x8002) are passed over and its diagnostic messages are the answers.
    /// </summary>
    public class DoIpChannel : IDiagnosticChannel
    {
        /// <summary>The tester's logical DoIP address.</summary>
        public const ushort TesterAddress = 0x0E00;

        /// <summary>The unit's logical DoIP address.</summary>
        public const ushort UnitAddress = 0x0010;

        private const ushort DiagnosticMessage = 0x8001;
        private const ushort DiagnosticAck = 0x8002;
        private const int ConnectTimeoutMs = 3000;

        private static readonly Logger _log = Logger.GetLogger();

        private readonly CanHardware _hardware;
        private readonly string _host;
        private readonly int _port;
        private readonly object _exchangeLock = new object();
        private TcpClient _client;
        /// <summary>
        /// Starts as an empty queue so Flush works before the first Open; each Open swaps in a new
        /// queue, so a reader from an earlier connection cannot feed the current one.
        /// </summary>
        private BlockingCollection<KeyValuePair<ushort, byte[]>> _received = new BlockingCollection<KeyValuePair<ushort, byte[]>>();

        /// <param name="hardware">The CAN hardware chosen at start, which the channel reports.</param>
        /// <param name="endPoint">The unit's address as "host:port".</param>
        public DoIpChannel(CanHardware hardware, string endPoint)
        {
            _hardware = hardware;
            ParseEndPoint(endPoint, out _host, out _port);
        }

        public CanHardware CurrentHardware()
        {
            return _hardware;
        }

        public bool IsOpen
        {
            get { return _client != null && _client.Connected; }
        }

        /// <summary>Connects to the unit; throws when it does not accept the connection in time.</summary>
        public void Open()
        {
            // Drops any earlier connection first, so calling Open again reconnects.
            Close();
            var client = new TcpClient();
            Task connect = client.ConnectAsync(_host, _port);
            // Waits at most ConnectTimeoutMs for the connect; on a timeout the client is disposed
            // and the method throws.
            if (Task.WhenAny(connect, Task.Delay(ConnectTimeoutMs)).Result != connect)
            {
                client.Dispose();
                throw new TimeoutException("The unit at " + _host + ":" + _port + " did not accept the connection.");
            }

            // Once the connect finished in time, this rethrows its own failure, such as a refused
            // connection.
            connect.GetAwaiter().GetResult();
            var received = new BlockingCollection<KeyValuePair<ushort, byte[]>>();
            NetworkStream stream = client.GetStream();
            new Thread(() => ReadMessages(stream, received)) { IsBackground = true, Name = "DoIP " + _host + ":" + _port }.Start();
            // The queue is set before the client, so IsOpen turns true only once the new reader's
            // queue is in place.
            _received = received;
            _client = client;
        }

        public void Close()
        {
            if (_client != null)
            {
                // Disposing the client closes its stream, which ends the reader thread's loop, and
                // the reader then completes its queue.
                _client.Dispose();
                _client = null;
            }
        }

        public byte[] Request(byte[] request, int timeoutMs, CancellationToken token)
        {
            lock (_exchangeLock)
            {
                // Throws when not open, and drops messages left from an interrupted exchange so
                // they cannot pass for this answer.
                BeginExchange();
                WriteDiagnosticMessage(request);
                return ResponseWait.Await(request, timeoutMs, deadline => ReceiveAnswer(deadline, token));
            }
        }

        /// <summary>Drops the messages that wait unread.</summary>
        public bool Flush()
        {
            KeyValuePair<ushort, byte[]> message;
            while (_received.TryTake(out message))
            {
                _log.Debug("DoIP message of type 0x" + message.Key.ToString("X4") + " dropped.");
            }

            return IsOpen;
        }

        /// <summary>Splits "host:port".</summary>
        internal static void ParseEndPoint(string endPoint, out string host, out int port)
        {
            int colon = endPoint.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(endPoint.Substring(colon + 1), out port))
            {
                throw new ArgumentException("The end point '" + endPoint + "' is not host:port.", nameof(endPoint));
            }

            host = endPoint.Substring(0, colon);
        }

        private void BeginExchange()
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("The DoIP channel is not open.");
            }

            Flush();
        }

        private void WriteDiagnosticMessage(byte[] request)
        {
            int length = request.Length + 4;
            // For a request 22 F1 90 the length is 7, the header is 02 FD 80 01 00 00 00 07, and
            // 0E 00 00 10 follow, then the request: 15 bytes in all.
            byte[] header = { 0x02, 0xFD, DiagnosticMessage >> 8, DiagnosticMessage & 0xFF, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length };
            byte[] addresses = { TesterAddress >> 8, TesterAddress & 0xFF, UnitAddress >> 8, UnitAddress & 0xFF };
            byte[] message = header.Concat(addresses).Concat(request).ToArray();
            _client.GetStream().Write(message, 0, message.Length);
        }

        /// <summary>The user data of the next diagnostic message from the unit.</summary>
        private byte[] ReceiveAnswer(DateTime deadline, CancellationToken token)
        {
            while (true)
            {
                KeyValuePair<ushort, byte[]> message;
                // A false result while the queue is still open means the wait ran out, and the
                // loop tries again; cancellation throws out of TryTake.
                if (!_received.TryTake(out message, ResponseWait.Remaining(deadline), token))
                {
                    // Completed and empty means the reader has stopped, so no answer can come.
                    if (_received.IsCompleted)
                    {
                        throw new IOException("The unit closed the connection.");
                    }

                    continue;
                }

                if (message.Key == DiagnosticMessage && message.Value.Length > 4)
                {
                    // The first four bytes are the source and target addresses; the rest is the
                    // unit's response.
                    return message.Value.Skip(4).ToArray();
                }

                // Acknowledgements are passed over. Any other payload type, or a diagnostic
                // message of four bytes or fewer, ends the exchange.
                if (message.Key != DiagnosticAck)
                {
                    throw new IOException("The unit refused the message: payload type 0x" + message.Key.ToString("X4") + ", code 0x" + message.Value.LastOrDefault().ToString("X2") + ".");
                }
            }
        }

        /// <summary>Reads DoIP messages until the connection ends; an ended connection completes the queue.</summary>
        private static void ReadMessages(Stream stream, BlockingCollection<KeyValuePair<ushort, byte[]>> received)
        {
            try
            {
                var reader = new BinaryReader(stream);
                byte[] header;
                // ReadBytes returns fewer than 8 bytes only at the end of the stream, and that
                // ends the loop.
                while ((header = reader.ReadBytes(8)).Length == 8)
                {
                    // Bytes 4 to 7 give the payload length, big-endian, and bytes 2 and 3 give the
                    // payload type. Bytes 0 and 1 are not checked.
                    int length = (header[4] << 24) | (header[5] << 16) | (header[6] << 8) | header[7];
                    byte[] payload = reader.ReadBytes(length);
                    if (payload.Length < length)
                    {
                        break;
                    }

                    received.Add(new KeyValuePair<ushort, byte[]>((ushort)((header[2] << 8) | header[3]), payload));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                _log.Debug("DoIP connection ended: " + ex.Message);
            }
            finally
            {
                // Runs on every way out, so a waiting ReceiveAnswer learns that the connection is
                // gone.
                received.CompleteAdding();
            }
        }
    }
}
