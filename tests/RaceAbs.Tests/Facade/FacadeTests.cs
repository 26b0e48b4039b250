/*
 * Runs the shared access manager and its protocol facade against a simulated unit, joined as the
 * program joins them. Start selects the product and makes the access manager build its facade and
 * hardware. It returns the simulated unit behind either a virtual CAN adapter or a DoIP TCP
 * server. Connect then chains the facade's completion events through connection, security access
 * and the diagnostic session. Each request afterwards is started on the access manager and awaited
 * through the facade event that reports it, with WaitMs as the limit. Dispose closes the
 * connection and restores the TCP end point, because Start changes it for EBS.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AbsUnit;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.CommandCodes;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Flash;
using RaceAbsLogic.ImportFiles;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogic.Transport;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using Xunit;

namespace RaceAbs.Tests.Facade
{
    /// <summary>
    /// The access manager and its facade against the simulated unit, joined as the program joins
    /// them. The access manager is one for all tests: each test makes its facade anew, and the
    /// tests that use it run one after the other.
    /// </summary>
    [Collection("AbsAccessManager")]
    public partial class FacadeTests : IDisposable
    {
        /// <summary>
        /// Upper limit for every wait on a completion, in milliseconds.
        /// </summary>
        private const int WaitMs = 5000;
        private static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Data");
        /// <summary>
        /// The one access manager instance; it keeps state between tests, which is why Dispose
        /// resets it.
        /// </summary>
        private readonly AbsAccessManager _access = AbsAccessManager.Instance();

        /// <summary>
        /// Read anew on each use, because Start makes a new facade and the handlers must join the
        /// current one.
        /// </summary>
        private IFacade Facade
        {
            get { return _access.GetConnectedProtocolFacade(); }
        }

        public void Dispose()
        {
            _access.CloseConnection(null, null);
            // Restores the end point Start replaces for the EBS product, so later tests start from
            // the same address.
            _access.TcpEndPoint = "127.0.0.1:13400";
        }

        [Theory]
        [InlineData(RaceAbs_Protocol.RaceAbs, RaceAbs_Protocol.CAN)]
        [InlineData(RaceAbs_Protocol.RaceAbsM4, RaceAbs_Protocol.KWP)]
        [InlineData(RaceAbs_Protocol.EBS, RaceAbs_Protocol.TCP)]
        public void ConnectionChainReachesTheSession(RaceAbs_Protocol product, RaceAbs_Protocol protocol)
        {
            Start(product);

            // Each product connects over its own protocol: RaceAbs over CAN, M4 over KWP and EBS
            // over TCP.
            Assert.Null(Connect().Error);
            Assert.Equal(protocol, _access.GetConnectedProtocol);
            Assert.Equal(Session_Control_Type.Raceflex, _access.CurrentSessionType);
        }

        [Fact]
        public void RefusedKeyEndsSecurityAccessWithError()
        {
            // The unit now takes the seed itself as the expected key; the key the program sends
            // does not match it, so security access ends with a negative response.
            Start(RaceAbs_Protocol.RaceAbs).KeyForSeed = seed => seed;

            var refusal = Assert.IsType<NegativeResponseException>(Connect().Error);
            Assert.Equal(0x35, refusal.ResponseCode);
        }

        [Fact]
        public void WrittenParameterReadsBack()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            // A 12-byte block at 0x1000 whose first two bytes hold meaSpeed.
            MemoryObj speed = Parameter("meaSpeed", 0x1000, 12, 0, 2);
            speed.ValueStr = "4660";
            // The whole object marks where the write date goes in the block: eight bytes from
            // offset 4.
            var whole = new MemoryObj(0, 12, 100);
            whole.AddDataSegment("WriteDate", 4, 8);
            var date = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

            Assert.Null(Run(h => Facade.WriteParameterCompleted += (s, e) => h(e),
                () => _access.WriteParameter(new[] { speed }, whole, date, date, "tester", "tester", new CancellationTokenSource(), Facade.WriteSessionType, true)).Error);
            // 4660 is 0x1234, written big-endian into bytes 0 and 1. Bytes 2 and 3 stay zero, and
            // bytes 4 to 11 hold the date's ticks big-endian.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x00, 0x00 }.Concat(BitConverter.GetBytes(date.Ticks).Reverse()), unit.Image.Read(0x1000, 12));

            MemoryObj read = Parameter("meaSpeed", 0x1000, 12, 0, 2);
            Assert.Null(Run(h => Facade.ReadParameterCompleted += (s, e) => h(e),
                () => _access.ReadParameter(new[] { read }, new CancellationTokenSource(), Facade.ReadSessionType)).Error);
            Assert.Equal("4660", read.ValueStr);
        }

        [Fact]
        public void IoControlAndRoutineAreAnswered()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            // Sets the identifier to 0, so the 01 read back can only come from the valve request.
            unit.Image.WriteIdentifier(IdentifierKind.Data, 0x4050, new byte[] { 0x00 });
            unit.RoutineRunTime = TimeSpan.FromMilliseconds(800);
            // Request bytes taken as they stand: 0x2F is the UDS input/output control service on
            // identifier 0x4050, and 0x31 is routine control, with 01 to start and 03 to ask for
            // results of routine 0x4001. The result request sits at address 49, like a wizard's
            // result request.
            MemoryObj valve = Parameter("valveBlock", 0, 1, 0, 1, new byte[] { 0x2F, 0x40, 0x50, 0x03, 0x01 });
            MemoryObj bleed = Parameter("bleed", 0, 1, 0, 1, new byte[] { 0x31, 0x01, 0x40, 0x01 });
            MemoryObj result = Parameter("bleedResult", 49, 1, 0, 1, new byte[] { 0x31, 0x03, 0x40, 0x01 });

            Assert.Null(Run(h => Facade.TestingParameterCompleted += (s, e) => h(e),
                () => _access.TestingParameter(new[] { valve, bleed, result }, new CancellationTokenSource(), Facade.TestSessionType)).Error);
            Assert.Equal(new byte[] { 0x01 }, unit.Image.ReadIdentifier(IdentifierKind.Data, 0x4050));
            // The result reads 2 while the routine's 800 ms run time has not passed.
            Assert.Equal("2", result.ValueStr);

            // Waits out the run time so the next results request finds the routine finished, which
            // reads as 0.
            Thread.Sleep(unit.RoutineRunTime);
            Run(h => Facade.TestingParameterCompleted += (s, e) => h(e),
                () => _access.WizardTestingParameter(new[] { result }, new CancellationTokenSource(), Facade.TestSessionType));
            Assert.Equal("0", result.ValueStr);
        }

        [Fact]
        public void GenericRequestsCarryTerminalBytesAndRefusals()
        {
            Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            // Terminal data is sent as raw bytes; 0x22 is the UDS read-by-identifier service.
            var terminal = new MemoryObj { FileName = "Terminal", Data = new byte[] { 0x22, 0xF1, 0x91 } };

            AbsCompletedEventArgs<MemoryObj> e = Run(h => Facade.GenericRequestCompleted += (s, a) => h(a),
                () => Facade.ExecuteGenericRequests("Write_TerminalData", "Write_TerminalCompleted", new[] { terminal }, new CancellationTokenSource(), _access.CurrentSessionType));
            Assert.Equal("Write_TerminalCompleted", e.GenericRequest);
            // The unit's answer replaces Data: the positive response 0x62 with the identifier,
            // followed by the device identifier.
            Assert.Equal(new byte[] { 0x62, 0xF1, 0x91 }.Concat(Facade.Device_Id), terminal.Data);

            // A service byte the unit does not serve.
            terminal.Data = new byte[] { 0xBA, 0x01 };
            e = Run(h => Facade.GenericRequestCompleted += (s, a) => h(a),
                () => Facade.ExecuteGenericRequests("Write_TerminalData", "Write_TerminalCompleted", new[] { terminal }, new CancellationTokenSource(), _access.CurrentSessionType));
            // A negative answer is not an error: the request completes without one, and the answer
            // bytes are returned in Data.
            Assert.Null(e.Error);
            Assert.Equal(new byte[] { 0x7F, 0xBA, 0x11 }, terminal.Data);
        }

        [Fact]
        public void FaultMemoryIsReadIntoTheTilesAndCleared()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            unit.Image.ClearFaults(fault => true);
            unit.Image.AddFault(0x5A1234, 0x09);
            unit.Image.AddFault(0x5B0001, 0x08);
            // Three four-byte tiles named FPS1 to FPS3, one for each fault slot.
            MemoryObj[] tiles = Enumerable.Range(1, 3).Select(i => new MemoryObj(0, 4) { Group = "FPS" + i, FileName = "EcuInfo.xml" }).ToArray();
            // A stale byte in the third tile, to show that a slot without a fault is zeroed on
            // reading.
            tiles[2].Data[0] = 0x77;

            Assert.Null(Run(h => Facade.ReadFpsCompleted += (s, e) => h(e),
                () => _access.ReadFps(tiles, new CancellationTokenSource(), Facade.ECUSessionType)).Error);
            // Each fault fills a tile with its three-byte code and then its status byte.
            Assert.Equal(new byte[] { 0x5A, 0x12, 0x34, 0x09 }, tiles[0].Data);
            Assert.Equal(new byte[] { 0x5B, 0x00, 0x01, 0x08 }, tiles[1].Data);
            Assert.Equal(new byte[4], tiles[2].Data);

            Assert.Null(Run(h => Facade.ClearDiagInfoCompleted += (s, e) => h(e),
                () => _access.ClearDiagInfo(tiles, new CancellationTokenSource(), Facade.ECUSessionType)).Error);
            Assert.Empty(unit.Image.Faults);
        }

        [Fact]
        public void HexImageIsDownloadedWithTheCrcTheFlasherChecks()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            // 1500 bytes from i * 31 + 7 cut to a byte, so no run of values repeats at a 16-byte
            // step.
            byte[] image = Enumerable.Range(0, 1500).Select(i => (byte)(i * 31 + 7)).ToArray();
            // An Intel hex extended linear address record with 0x0002 puts the data records that
            // follow at 0x00020000.
            var hex = new StringBuilder(Record(4, 0, new byte[] { 0x00, 0x02 }));
            for (int at = 0; at < image.Length; at += 16)
            {
                // Sixteen bytes a record, 94 records in all; the last one holds 12 bytes.
                hex.Append(Record(0, at, image.Skip(at).Take(16).ToArray()));
            }

            DataFileHex file = new HexParser().LoadStream(new MemoryStream(Encoding.ASCII.GetBytes(hex + Record(1, 0, new byte[0]))));
            MemorySegment segment = file.MemorySegmentList.Single();
            // The CRC the flasher sends is computed over the parsed segment, not over the source
            // array.
            uint crc = Crypt.Crc32.CRC32(file.getDataBytesBig(segment.Address, segment.Size), segment.Size, 0);
            // The payload holds the bytes 00 02 00 00, then 00 05 DC (0x05DC is 1500, the image
            // length), then four zero bytes. It ends with the CRC in big-endian order.
            byte[] crcPayload = new byte[] { 0x00, 0x02, 0x00, 0x00, 0x00, 0x05, 0xDC }.Concat(new byte[4]).Concat(BitConverter.GetBytes(crc).Reverse()).ToArray();

            Download(0x80020000, segment.getDataBytes(0, 1500), 1024);
            FlashStep(() => _access.RoutineControl(Routine_Control.Verify_CRC, RoutineControl_SubFunction.start, crcPayload, new CancellationTokenSource(), Session_Control_Type.Programming_Session));
            // The downloaded bytes land in the unit's image at 0x00020000.
            Assert.Equal(image, unit.Image.Read(0x00020000, image.Length));

            // Flipping the lowest bit of the CRC makes the unit refuse the verification.
            crcPayload[crcPayload.Length - 1] ^= 0x01;
            DeviceResponse refused = Flash(() => _access.RoutineControl(Routine_Control.Verify_CRC, RoutineControl_SubFunction.start, crcPayload, new CancellationTokenSource(), Session_Control_Type.Programming_Session));
            // The refusal comes back as the response data of a completed step, not as an error.
            Assert.Equal(new byte[] { 0x7F, 0x31, 0x72 }, refused.Data);
        }

        [Fact]
        public void SilentUnitIsReportedAsNotAcknowledging()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            var notAcknowledged = new TaskCompletionSource<string>();
            Facade.DeviceNotAckowledging += (s, e) => notAcknowledged.TrySetResult(e);
            // A 200 ms waiting time makes the timeout come quickly instead of after the 3000 ms
            // Connect sets.
            Facade.SetWaitingTime(200);
            unit.Silent = true;

            AbsCompletedEventArgs<MemoryObj> e = Run(h => Facade.ReadParameterCompleted += (s, a) => h(a),
                () => _access.ReadParameter(new[] { Parameter("meaSpeed", 0x1000, 2, 0, 2) }, new CancellationTokenSource(), Facade.ReadSessionType));
            Assert.IsType<TimeoutException>(e.Error);
            Assert.True(notAcknowledged.Task.Wait(WaitMs));
        }

        [Fact]
        public void OfflineMockUpWritesAndReadsItsOwnImage()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            // Connects the mock-up instead of the unit, so the reads and writes below never reach
            // the simulated unit.
            Facade.ConnectMockUpDevice(_access.GetConnectedProtocol, Session_Control_Type.Raceflex);
            MemoryObj speed = Parameter("meaSpeed", 0x1000, 2, 0, 2);
            speed.ValueStr = "77";
            MemoryObj read = Parameter("meaSpeed", 0x1000, 2, 0, 2);

            Run(h => Facade.WriteParameterCompleted += (s, e) => h(e),
                () => _access.WriteParameter(new[] { speed }, new MemoryObj(0, 2, 100), DateTime.UtcNow, DateTime.UtcNow, "", "", null, Facade.WriteSessionType));
            Assert.Null(Run(h => Facade.ReadParameterCompleted += (s, e) => h(e),
                () => _access.ReadParameter(new[] { read }, null, Facade.ReadSessionType)).Error);
            Assert.Equal("77", read.ValueStr);
            // The unit's own bytes stay as they were, which shows the write went to the mock-up's
            // image.
            Assert.Equal(new byte[] { 0xFF, 0xFF }, unit.Image.Read(0x1000, 2));
            // Without a whole object a value goes into the block as it is held, beside the others.
            MemoryObj high = Parameter("meaHigh", 0x1000, 2, 0, 1);
            high.ValueStr = "1";
            Run(h => Facade.WriteParameterCompleted += (s, e) => h(e),
                () => _access.WriteParameter(new[] { high }, null, DateTime.UtcNow, DateTime.UtcNow, "", "", null, Facade.WriteSessionType));
            Run(h => Facade.ReadParameterCompleted += (s, e) => h(e), () => _access.ReadParameter(new[] { read }, null, Facade.ReadSessionType));
            // The block held 77 = 0x004D. Writing 1 into its first byte gives 0x014D, which reads
            // as 333.
            Assert.Equal("333", read.ValueStr);

            // A soft reset of the mock-up is not answered; after it, reads also time out until
            // ResetOfflineBlockers clears the block.
            Assert.IsType<TimeoutException>(Run(h => Facade.GenericRequestCompleted += (s, e) => h(e),
                () => _access.ExecuteGenericRequests("ECUSoftReset", "Reset", new[] { new MemoryObj() }, null, Session_Control_Type.NONE)).Error);
            Assert.IsType<TimeoutException>(Run(h => Facade.ReadParameterCompleted += (s, e) => h(e),
                () => _access.ReadParameter(new[] { read }, null, Facade.ReadSessionType)).Error);
            Facade.ResetOfflineBlockers();
            Assert.Null(Run(h => Facade.ReadParameterCompleted += (s, e) => h(e),
                () => _access.ReadParameter(new[] { read }, null, Facade.ReadSessionType)).Error);
        }

        [Fact]
        public void ExportedParametersPassTheDeliveryCheckOnlyWhileTheUnitHoldsThemAndAnImportRestoresThem()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            // Wheelbase is big-endian UInt16 at 0x3000 with factor 0.01 and a maximum of 5.
            // AbsMode is an enumeration in the next byte.
            string definition = AbsAccess.DefinitionFileTests.WriteFile("VehicleDataFILES.xml", "<Definitions><Request Key='ReadParameter' Address='0x3000'>"
                + "<Parameter Name='Wheelbase' Converter='UInt16' Factor='0.01' Mantissa='2' Max='5' />"
                + "<Parameter Name='AbsMode' Converter='Enum' Display='Measurement_DropDown'><Item Value='0'>Off</Item><Item Value='1'>Race</Item></Parameter>"
                + "</Request></Definitions>");
            string folder = Path.GetDirectoryName(definition);
            // Points the application path at the folder that holds the definition, next to the
            // export file.
            _access.SetApplicationPath(folder);
            _access.ReadParameterXmls(definition, _access.GetConnectedProtocol.ToString());
            // 0x00FF is 255, which reads as 2.55, and AbsMode 1 reads as "Race".
            unit.Image.Write(0x3000, new byte[] { 0x00, 0xFF, 0x01 });
            string exported = Path.Combine(folder, "RaceAbs.Export.CAN");
            var imported = new TaskCompletionSource<GlobalImportResult>();
            ImportListener.Instance(_access).GlobalImportCompleted += (s, e) => imported.TrySetResult((GlobalImportResult)s);

            Assert.Equal("True", _access.Export(exported, true, true, "before the change"));
            // 0x012C is 300, or 3.00, and AbsMode becomes 0, so the unit no longer holds the
            // exported values.
            unit.Image.Write(0x3000, new byte[] { 0x01, 0x2C, 0x00 });
            // A delivery check compares the file with the unit without writing anything to the
            // unit.
            Assert.Equal("True", _access.Load(exported, true, true, ImportMode.DeliveryCheck));
            Assert.Equal(DeliveryCheckResult.Check_Failed, IntegrityHeader.GetInstance().DeliverCheckResult);
            Assert.Contains("VehicleDataFILES.Wheelbase: file 2.55, unit 3.00, DIFFERENT", IntegrityHeader.GetInstance().DeliveryCheckString);

            // A normal load writes the exported values back; the result comes through the listener
            // event.
            Assert.Equal("True", _access.Load(exported));
            Assert.Equal(GlobalImportResult.Sucess, Await(imported.Task));
            Assert.Equal(new byte[] { 0x00, 0xFF, 0x01 }, unit.Image.Read(0x3000, 3));
            Assert.Equal("before the change", _access.GetImportHeader.Comment);
            // With the values restored, the same check now succeeds.
            Assert.Equal("True", _access.Load(exported, true, true, ImportMode.DeliveryCheck));
            Assert.Equal(DeliveryCheckResult.Check_Success, IntegrityHeader.GetInstance().DeliverCheckResult);
        }

        /// <summary>The shipped definitions read the unit's identification and vehicle data under each product's protocol.</summary>
        [Theory]
        [InlineData(RaceAbs_Protocol.RaceAbs, "VehicleDataABS.xml")]
        [InlineData(RaceAbs_Protocol.RaceAbsM4, "VehicleDataABSM4.xml")]
        [InlineData(RaceAbs_Protocol.EBS, "VehicleDataEBS.xml")]
        public void ShippedPageReadsTheUnitsValues(RaceAbs_Protocol product, string vehicleData)
        {
            Start(product);
            Assert.Null(Connect().Error);
            string protocol = _access.GetConnectedProtocol.ToString();
            // Joins the identification request of EcuInfo.xml with the product's vehicle data read
            // from the facade's application path. The first value of each comes from the unit.
            MemoryObj[] reads = _access.ReadParameterXmls(Path.Combine(DataFolder, "EcuInfo.xml"), protocol).ReadSeperateParameters["ReadEcu0"]
                .Concat(_access.ReadParameterXmls(Path.Combine(Facade.ApplicationPath, vehicleData), protocol).ReadSeperateParameters["ReadParameter"]).ToArray();

            Assert.Null(Run(h => Facade.ReadParameterCompleted += (s, e) => h(e), () => _access.ReadParameter(reads, null, Facade.ReadSessionType)).Error);
            Assert.Equal(new[] { "02651020", "2000" }, reads.Take(2).Select(r => r.ValueStr));
        }

        /// <summary>Makes the product's facade on a new simulated adapter, as the program does at start; returns its unit.</summary>
        private AbsControlUnit Start(RaceAbs_Protocol product)
        {
            // Stays 0 for the CAN and KWP products, which use the virtual adapter instead of a
            // port.
            int port = 0;
            if (product == RaceAbs_Protocol.EBS)
            {
                // Port 0 lets the system choose a free port; the probe is stopped at once so the
                // DoIP server can bind that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _access.TcpEndPoint = "127.0.0.1:" + port;
            }

            // The order matters: protocol, then the CAN interface, then instantiation, which
            // builds the facade and the hardware that Facade and CurrentHardware return.
            _access.SetProtocol(product);
            _access.SetCanInterface(DeviceTypes.DeviceType.PEAK);
            _access.InstantiateAccessManager();
            // The EBS unit is served by a DoIP server on the chosen port. The others are reached
            // through the bus of the virtual adapter that the access manager created.
            return product == RaceAbs_Protocol.EBS ? DoIpUnitServer.StartOn(port).Unit : ((VirtualCanAdapter)_access.CurrentHardware.Adapter).Bus.Unit;
        }

        /// <summary>The connection chain as the connection helper joins it; its last completion.</summary>
        private AsyncCompletedEventArgs Connect()
        {
            var done = new TaskCompletionSource<AsyncCompletedEventArgs>();
            // Each completion starts the next step: the connection is followed by establishing the
            // link.
            Facade.ConnectCompleted += (s, e) => _access.EstablishConnection(null, _access.GetConnectTokenSrc());
            Facade.EstablishConnectionCompleted += (s, e) =>
            {
                // Only CAN goes through security access before the session; KWP and TCP start the
                // session at once.
                if (_access.GetConnectedProtocol == RaceAbs_Protocol.CAN)
                {
                    _access.SecurityEcuAccess(_access.GetConnectTokenSrc());
                }
                else
                {
                    _access.StartDiagnosticSession(_access.GetConnectTokenSrc());
                }
            };
            Facade.SecurityEcuAccessCompleted += (s, e) =>
            {
                // A refused security access ends the chain with its error, so the caller sees it
                // as the last completion.
                if (e.Error != null)
                {
                    done.TrySetResult(e);
                }
                else
                {
                    _access.StartDiagnosticSession(null);
                }
            };
            // The session start is the last step; its completion is what Connect returns.
            Facade.StartDiagnosticSessionCompleted += (s, e) => done.TrySetResult(e);
            // Every handler is subscribed before the hardware is assigned and the reconnect
            // starts, so no completion is missed.
            Facade.CheckAndAssignHardware(_access.CurrentHardware);
            Facade.SetWaitingTime(3000);
            Facade.ReConnectDevice(_access.CurrentSessionType, _access.GetConnectTokenSrc());
            return Await(done.Task);
        }

        private static AbsCompletedEventArgs<MemoryObj> Run(Action<Action<AbsCompletedEventArgs<MemoryObj>>> subscribe, Action request)
        {
            var done = new TaskCompletionSource<AbsCompletedEventArgs<MemoryObj>>();
            // Subscribes before starting the request, so a completion raised at once is still
            // caught; the handler is never removed, and later completions on a finished source are
            // ignored.
            subscribe(e => done.TrySetResult(e));
            request();
            return Await(done.Task);
        }

        private DeviceResponse Flash(Action step)
        {
            var done = new TaskCompletionSource<FlashStepCompletedEventArgs>();
            EventHandler<FlashStepCompletedEventArgs> handler = (s, e) => done.TrySetResult(e);
            // Unlike Run, removes its handler after the step, so later flash steps do not reach
            // this source.
            Facade.FlashStepCompleted += handler;
            step();
            FlashStepCompletedEventArgs completed = Await(done.Task);
            Facade.FlashStepCompleted -= handler;
            Assert.Null(completed.Error);
            return completed.Response;
        }

        private static T Await<T>(Task<T> task)
        {
            // A missing completion fails within WaitMs instead of blocking the test.
            Assert.True(task.Wait(WaitMs), "No completion in time.");
            return task.Result;
        }

        /// <summary>A parameter of a block of <paramref name="length"/> bytes, as a definition describes it.</summary>
        private static MemoryObj Parameter(string name, uint address, uint length, int offset, int count, byte[] request = null)
        {
            // The block is length bytes long, and the named segment covers count bytes from
            // offset; request holds any raw request bytes to send.
            var obj = new MemoryObj(address, length) { ParameterName = name, FileName = "Test.xml", Request = request };
            obj.AddDataSegment(name, offset, count);
            // Every such parameter uses the local big-endian converter below.
            obj.SubLookup[name] = new MemoryLookup(new NumberConverter(), null, null, null, UserLevel.None);
            return obj;
        }

        /// <summary>An Intel hex record with its checksum.</summary>
        private static string Record(int type, int address, byte[] data)
        {
            byte[] bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            // The checksum is the two's complement of the byte sum; for an end record (00 00 00
            // 01) the sum is 1, giving 0xFF.
            return ":" + Convert.ToHexString(bytes) + ((byte)(256 - (bytes.Sum(b => b) % 256))).ToString("X2") + "\n";
        }

        /// <summary>An unsigned big-endian number shown in decimal.</summary>
        private sealed class NumberConverter : IAbsConverter
        {
            public EcuToUserHandler EcuToUser
            {
                get { return ToUser; }
            }

            public void UserToEcu(string value, ref ArraySegment<byte> data)
            {
                // ulong.Parse refuses negative or non-numeric text with an exception.
                ulong number = ulong.Parse(value);
                // Fills the segment from its last byte backward, so the value is big-endian and
                // bits beyond the segment's width are dropped.
                for (int i = data.Count - 1; i >= 0; i--, number >>= 8)
                {
                    data.Array[data.Offset + i] = (byte)number;
                }
            }

            private static string ToUser(ref ArraySegment<byte> data, int mantissa)
            {
                // Folds the bytes in order into one big-endian number; the mantissa is ignored.
                return data.Aggregate(0UL, (number, b) => (number << 8) | b).ToString();
            }
        }
    }
}
