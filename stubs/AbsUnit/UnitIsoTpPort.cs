// Stand-in for the ABS control unit's ISO-TP (ISO 15765-2) layer on the CAN bus. See the README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RaceAbsModel.Devices;

namespace AbsUnit
{
    /// <summary>
    /// The unit's side of ISO-TP: it reassembles the tester's single, first and consecutive frames
    /// (sending flow control every <see cref="BlockSize"/> frames), hands each request to the unit
    /// and segments the answers, honouring the tester's flow control. It works within the sender's
    /// call: every frame is handled as it arrives.
    /// </summary>
    internal class UnitIsoTpPort
    {
        /// <summary>
        /// Receive sorts each frame by the high nibble of its first byte into single, first,
        /// consecutive or flow-control handling. A new single or first frame calls Restart, which
        /// drops any unfinished transfer and queued answers. Answers go out through SendNext, one
        /// multi-frame answer at a time, each waiting for the tester's flow control.
        /// </summary>
        private const byte BlockSize = 8;
        private const byte Padding = 0xAA;

        private readonly object _sync = new object();
        private readonly AbsControlUnit _unit;
        private readonly uint _requestId;
        private readonly uint _responseId;
        private readonly Action<CanFrame> _send;
        private readonly Queue<byte[]> _pending = new Queue<byte[]>();

        private byte[] _rxMessage;
        private int _rxLength;
        private int _rxSequence;
        private int _rxBlock;

        private byte[] _txMessage;
        private int _txLength;
        private int _txSequence;

        public UnitIsoTpPort(AbsControlUnit unit, uint requestId, uint responseId, Action<CanFrame> send)
        {
            _unit = unit;
            _requestId = requestId;
            _responseId = responseId;
            _send = send;
        }

        public void Receive(CanFrame frame)
        {
            byte[] data = frame.Data;
            if (frame.Id != _requestId || data == null || data.Length == 0 || _unit.Silent)
            {
                return;
            }

            lock (_sync)
            {
                switch (data[0] >> 4)
                {
                    case 0:
                        int length = data[0] & 0x0F;
                        if (length > 0 && length < data.Length)
                        {
                            Restart();
                            Process(data.Skip(1).Take(length).ToArray());
                        }

                        break;
                    case 1:
                        int total = ((data[0] & 0x0F) << 8) | data[1];
                        if (total > 7 && data.Length == 8)
                        {
                            Restart();
                            _rxMessage = new byte[total];
                            Array.Copy(data, 2, _rxMessage, 0, 6);
                            _rxLength = 6;
                            _rxSequence = 1;
                            SendFlowControl();
                        }

                        break;
                    case 2:
                        ReceiveConsecutive(data);
                        break;
                    case 3:
                        ReceiveFlowControl(data);
                        break;
                }
            }
        }

        private void Restart()
        {
            _rxMessage = null;
            _txMessage = null;
            _pending.Clear();
        }

        private void ReceiveConsecutive(byte[] data)
        {
            if (_rxMessage == null)
            {
                return;
            }

            if ((data[0] & 0x0F) != _rxSequence)
            {
                _rxMessage = null;
                return;
            }

            int count = Math.Min(Math.Min(7, data.Length - 1), _rxMessage.Length - _rxLength);
            Array.Copy(data, 1, _rxMessage, _rxLength, count);
            _rxLength += count;
            _rxSequence = (_rxSequence + 1) & 0x0F;
            if (_rxLength == _rxMessage.Length)
            {
                byte[] request = _rxMessage;
                _rxMessage = null;
                Process(request);
            }
            else if (++_rxBlock == BlockSize)
            {
                SendFlowControl();
            }
        }

        private void SendFlowControl()
        {
            _rxBlock = 0;
            Send(new byte[] { 0x30, BlockSize, 0x00 });
        }

        private void ReceiveFlowControl(byte[] data)
        {
            if (_txMessage == null || data.Length < 3)
            {
                return;
            }

            int status = data[0] & 0x0F;
            if (status == 2)
            {
                _txMessage = null;
                SendNext();
            }
            else if (status == 0)
            {
                SendConsecutive(data[1], data[2]);
            }
        }

        private void Process(byte[] request)
        {
            foreach (byte[] answer in _unit.Answer(request))
            {
                _pending.Enqueue(answer);
            }

            SendNext();
        }

        /// <summary>Sends the queued answers until one needs flow control from the tester.</summary>
        private void SendNext()
        {
            while (_txMessage == null && _pending.Count > 0)
            {
                byte[] answer = _pending.Dequeue();
                if (answer.Length <= 7)
                {
                    Send(new[] { (byte)answer.Length }.Concat(answer).ToArray());
                }
                else
                {
                    _txMessage = answer;
                    _txLength = 6;
                    _txSequence = 1;
                    Send(new[] { (byte)(0x10 | (answer.Length >> 8)), (byte)answer.Length }.Concat(answer.Take(6)).ToArray());
                }
            }
        }

        private void SendConsecutive(byte blockSize, byte separation)
        {
            int sent = 0;
            while (_txLength < _txMessage.Length && (blockSize == 0 || sent < blockSize))
            {
                if (sent > 0)
                {
                    // For separation times 0xF1 to 0xF9 this sleeps 1 ms, while ISO 15765-2 gives
                    // those values 100 to 900 microseconds.
                    Thread.Sleep(separation <= 0x7F ? separation : separation >= 0xF1 && separation <= 0xF9 ? 1 : 0x7F);
                }

                Send(new[] { (byte)(0x20 | _txSequence) }.Concat(_txMessage.Skip(_txLength).Take(7)).ToArray());
                _txLength += 7;
                _txSequence = (_txSequence + 1) & 0x0F;
                sent++;
            }

            if (_txLength >= _txMessage.Length)
            {
                _txMessage = null;
                SendNext();
            }
        }

        private void Send(byte[] data)
        {
            byte[] frame = Enumerable.Repeat(Padding, 8).ToArray();
            Array.Copy(data, frame, data.Length);
            _send(new CanFrame(_responseId, frame));
        }
    }
}
