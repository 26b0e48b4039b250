/*
 * Exercises diagnostic channels with UDS requests. OpenCanChannel builds a PEAK CAN channel whose
 * adapter is a VirtualCanAdapter with a simulated AbsControlUnit on its bus, so tests can prepare
 * or inspect the unit's image directly. Request returns the positive response, and the tests show
 * it throwing NegativeResponseException on a refusal and TimeoutException when no answer comes.
 * Unlock performs security access before protected requests. The DoIP test uses a TCP channel on a
 * loopback port instead.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AbsUnit;
using RaceAbsLogic.Transport;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using RaceAbsModel.Wrappers;
using Xunit;

namespace RaceAbs.Tests.Transport
{
    public class DiagnosticChannelTests
    {
        private const int TimeoutMs = 2000;

        private static IDiagnosticChannel OpenCanChannel(out AbsControlUnit unit)
        {
            var hardware = new CanHardware(DeviceTypes.DeviceType.PEAK, CanAdapters.Create(DeviceTypes.DeviceType.PEAK), Baudrates._1M);
            IDiagnosticChannel channel = DiagnosticChannels.Create(RaceAbs_Protocol.CAN, hardware, "127.0.0.1:13400");
            channel.Open();
            // The cast holds for the adapter CanAdapters.Create returns here, and it exposes the
            // unit behind the channel.
            unit = ((VirtualCanAdapter)hardware.Adapter).Bus.Unit;
            return channel;
        }

        private static byte[] Request(IDiagnosticChannel channel, params byte[] request)
        {
            // Each request waits up to 2000 ms for its answer.
            return channel.Request(request, TimeoutMs, CancellationToken.None);
        }

        private static void Unlock(IDiagnosticChannel channel)
        {
            // Requests a seed with 0x27 0x01. The positive response starts 0x67 0x01, so Skip(2)
            // leaves only the seed bytes.
            byte[] seed = Request(channel, 0x27, 0x01).Skip(2).ToArray();
            // Sends the key derived from the seed with 0x27 0x02; its response is not checked.
            Request(channel, new byte[] { 0x27, 0x02 }.Concat(SecurityAccessKey.FromSeed(seed)).ToArray());
        }

        [Fact]
        public void LongWriteAndLongReadRoundTripOverIsoTp()
        {
            AbsControlUnit unit;
            IDiagnosticChannel channel = OpenCanChannel(out unit);
            // Creates the data identifier 0xF1A0 with 100 bytes in the unit, so the write and read
            // below address an existing identifier of that length.
            unit.Image.WriteIdentifier(IdentifierKind.Data, 0xF1A0, new byte[100]);
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)(i * 7)).ToArray();
            Unlock(channel);

            // 100 data bytes exceed one CAN frame, so the request and the answer travel segmented
            // over ISO-TP. Positive responses carry the service ID plus 0x40: 0x2E gives 0x6E and
            // 0x22 gives 0x62.
            Assert.Equal(new byte[] { 0x6E, 0xF1, 0xA0 }, Request(channel, new byte[] { 0x2E, 0xF1, 0xA0 }.Concat(data).ToArray()));
            Assert.Equal(new byte[] { 0x62, 0xF1, 0xA0 }.Concat(data), Request(channel, 0x22, 0xF1, 0xA0));
        }

        [Fact]
        public void RefusalSurfacesAsNegativeResponse()
        {
            AbsControlUnit unit;
            IDiagnosticChannel channel = OpenCanChannel(out unit);

            // No Unlock precedes this write, and the unit answers with negative response code
            // 0x33, security access denied.
            var refusal = Assert.Throws<NegativeResponseException>(() => Request(channel, 0x2E, 0xF1, 0x91, 1, 2, 3, 4));
            Assert.Equal(0x2E, refusal.ServiceId);
            Assert.Equal(0x33, refusal.ResponseCode);
        }

        [Fact]
        public void AnswerAfterResponsePendingIsReturned()
        {
            AbsControlUnit unit;
            IDiagnosticChannel channel = OpenCanChannel(out unit);
            unit.Image.Write(0x1000, new byte[] { 1, 2, 3, 4 });
            // Switches to session 0x02 and unlocks before the routine control request.
            Request(channel, 0x10, 0x02);
            Unlock(channel);

            // Routine 0xFF00 over 4 bytes at 0x1000 must end in the positive answer 0x71, which
            // Request returns. Afterwards the four bytes written above read 0xFF.
            Assert.Equal(new byte[] { 0x71, 0x01, 0xFF, 0x00 }, Request(channel, 0x31, 0x01, 0xFF, 0x00, 0, 0, 0x10, 0, 0, 0, 4));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, unit.Image.Read(0x1000, 4));
        }

        [Fact]
        public void SilentUnitTimesOut()
        {
            AbsControlUnit unit;
            IDiagnosticChannel channel = OpenCanChannel(out unit);
            unit.Silent = true;

            // Uses a short 100 ms timeout. With the unit silent no answer arrives, and
            // TimeoutException is thrown.
            Assert.Throws<TimeoutException>(() => channel.Request(new byte[] { 0x22, 0xF1, 0x90 }, 100, CancellationToken.None));
        }

        [Fact]
        public void DoIpChannelRoundTripsRequests()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the channel to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A TCP channel takes no CAN hardware, so null is passed.
            IDiagnosticChannel channel = DiagnosticChannels.Create(RaceAbs_Protocol.TCP, null, "127.0.0.1:" + port);
            channel.Open();
            // Seventeen bytes, A to Q, serve as the value written to and read back from identifier
            // 0xF190.
            byte[] vin = Enumerable.Range(0, 17).Select(i => (byte)('A' + i)).ToArray();

            Assert.Equal(new byte[] { 0x6E, 0xF1, 0x90 }, Request(channel, new byte[] { 0x2E, 0xF1, 0x90 }.Concat(vin).ToArray()));
            Assert.Equal(new byte[] { 0x62, 0xF1, 0x90 }.Concat(vin), Request(channel, 0x22, 0xF1, 0x90));
            channel.Close();
        }
    }
}
