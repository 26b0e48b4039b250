using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RaceAbsLogging;
using RaceAbsModel.Devices;

namespace RaceAbsLogic.Transport
{
    /// <summary>
    /// ISO-TP (ISO 15765-2) over the CAN hardware: requests go out on <see cref="RequestId"/> as a
    /// single frame or as a first frame with consecutive frames paced by the unit's flow control;
    /// answers come back on <see cref="ResponseId"/> and are reassembled. One exchange runs at a time.
    /// </summary>
    public class IsoTpChannel : IDiagnosticChannel
    {
        /// <summary>CAN id of the frames from the tester to the unit.</summary>
        public const uint RequestId = 0x6F1;

        /// <summary>CAN id of the frames from the unit to the tester.</summary>
        public const uint ResponseId = 0x6F9;

        /// <summary>How long to wait for a flow control or consecutive frame (N_Bs, N_Cr).</summary>
        private const int FrameTimeoutMs = 1000;

        /// <summary>Longest wait on the adapter between looks at cancellation and flushes.</summary>
        private const int SliceMs = 50;

        private const int MaxMessageLength = 4095;
        private const byte Padding = 0xAA;

        private static readonly Logger _log = Logger.GetLogger();

        private readonly CanHardware _hardware;
        private readonly object _exchangeLock = new object();
        private bool _open;
        private int _flushes;

        public IsoTpChannel(CanHardware hardware)
        {
            _hardware = hardware;
        }

        public CanHardware CurrentHardware()
        {
            return _hardware;
        }

        public bool IsOpen
        {
            get { return _open && _hardware.GetBusState; }
        }

        /// <summary>Opens the adapter; throws when its bus is not active.</summary>
        public void Open()
        {
            _hardware.Open();
            if (!_hardware.GetBusState)
            {
                throw new IOException("The CAN bus of " + _hardware.DeviceType + " is not active.");
            }

            DropReceivedFrames();
            _open = true;
        }

        public void Close()
        {
            _open = false;
            _hardware.Adapter.Close();
        }

        public byte[] Request(byte[] request, int timeoutMs, CancellationToken token)
        {
            lock (_exchangeLock)
            {
                int flushes = BeginExchange();
                SendMessage(request, flushes, token);
                return ResponseWait.Await(request, timeoutMs, deadline => ReceiveMessage(deadline, flushes, token));
            }
        }

        /// <summary>
        /// Drops a half-received or half-sent multi-frame message: an exchange still running ends
        /// with an <see cref="IOException"/>, and the frames waiting in the adapter are discarded.
        /// </summary>
        public bool Flush()
        {
            Interlocked.Increment(ref _flushes);
            _log.Debug("ISO-TP flushed, frames dropped: " + DropReceivedFrames());
            return IsOpen;
        }

        /// <summary>Discards what an earlier exchange left behind; returns the flush count the exchange runs under.</summary>
        private int BeginExchange()
        {
            if (!_open)
            {
                throw new InvalidOperationException("The ISO-TP channel is not open.");
            }

            DropReceivedFrames();
            return Volatile.Read(ref _flushes);
        }

        private int DropReceivedFrames()
        {
            int count = 0;
            CanFrame frame;
            while (_hardware.Adapter.TryReceive(out frame, 0))
            {
                count++;
            }

            return count;
        }

        private void SendMessage(byte[] message, int flushes, CancellationToken token)
        {
            if (message.Length == 0 || message.Length > MaxMessageLength)
            {
                throw new ArgumentException("An ISO-TP message holds 1 to 4095 bytes.", nameof(message));
            }

            if (message.Length <= 7)
            {
                SendFrame(new[] { (byte)message.Length }.Concat(message));
                return;
            }

            SendFrame(new[] { (byte)(0x10 | (message.Length >> 8)), (byte)message.Length }.Concat(message.Take(6)));
            int offset = 6;
            int sequence = 1;
            while (offset < message.Length)
            {
                byte[] flow = NextFrame(DateTime.UtcNow.AddMilliseconds(FrameTimeoutMs), flushes, token);
                int status = flow[0] & 0x0F;
                if (flow[0] >> 4 != 3 || flow.Length < 3 || status == 1)
                {
                    continue;
                }

                if (status != 0)
                {
                    throw new IOException("The unit cannot take a message of " + message.Length + " bytes.");
                }

                int blockSize = flow[1];
                int separationMs = flow[2] <= 0x7F ? flow[2] : flow[2] >= 0xF1 && flow[2] <= 0xF9 ? 1 : 0x7F;
                for (int sent = 0; offset < message.Length && (blockSize == 0 || sent < blockSize); sent++)
                {
                    if (sent > 0 && separationMs > 0)
                    {
                        Thread.Sleep(separationMs);
                    }

                    SendFrame(new[] { (byte)(0x20 | sequence) }.Concat(message.Skip(offset).Take(7)));
                    offset += 7;
                    sequence = (sequence + 1) & 0x0F;
                }
            }
        }

        private byte[] ReceiveMessage(DateTime deadline, int flushes, CancellationToken token)
        {
            while (true)
            {
                byte[] data = NextFrame(deadline, flushes, token);
                int type = data[0] >> 4;
                int length = data[0] & 0x0F;
                if (type == 0 && length > 0 && length < data.Length)
                {
                    return data.Skip(1).Take(length).ToArray();
                }

                if (type == 1 && data.Length == 8 && ((length << 8) | data[1]) > 7)
                {
                    return ReceiveSegmented(data, flushes, token);
                }
            }
        }

        /// <summary>Takes the consecutive frames after a first frame; the flow control lets the unit send them all at once.</summary>
        private byte[] ReceiveSegmented(byte[] firstFrame, int flushes, CancellationToken token)
        {
            var message = new List<byte>(firstFrame.Skip(2));
            int total = ((firstFrame[0] & 0x0F) << 8) | firstFrame[1];
            int sequence = 1;
            SendFrame(new byte[] { 0x30, 0x00, 0x00 });
            while (message.Count < total)
            {
                byte[] data = NextFrame(DateTime.UtcNow.AddMilliseconds(FrameTimeoutMs), flushes, token);
                if (data[0] >> 4 != 2)
                {
                    continue;
                }

                if ((data[0] & 0x0F) != sequence)
                {
                    throw new IOException("Consecutive frame " + (data[0] & 0x0F) + " came where " + sequence + " was due.");
                }

                message.AddRange(data.Skip(1).Take(Math.Min(7, total - message.Count)));
                sequence = (sequence + 1) & 0x0F;
            }

            return message.ToArray();
        }

        /// <summary>The next frame from the unit; throws on timeout, cancellation or a flush.</summary>
        private byte[] NextFrame(DateTime deadline, int flushes, CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (Volatile.Read(ref _flushes) != flushes)
                {
                    throw new IOException("The exchange was dropped by a flush.");
                }

                CanFrame frame;
                if (_hardware.Adapter.TryReceive(out frame, Math.Min(SliceMs, ResponseWait.Remaining(deadline)))
                    && frame.Id == ResponseId && frame.Data != null && frame.Data.Length > 0)
                {
                    return frame.Data;
                }
            }
        }

        private void SendFrame(IEnumerable<byte> data)
        {
            byte[] content = data.ToArray();
            byte[] frame = Enumerable.Repeat(Padding, 8).ToArray();
            Array.Copy(content, frame, content.Length);

            _hardware.Adapter.Send(new CanFrame(RequestId, frame));
        }
    }
}
