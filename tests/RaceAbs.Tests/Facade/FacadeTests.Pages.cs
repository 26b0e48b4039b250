/*
 * Runs the fault page and the ribbon's File group against the simulated unit, using the shipped
 * definition files. Each test starts the product's facade, connects, and reads EcuInfo.xml under
 * the connected protocol. This fills the access manager's lookups and the error texts that the
 * assertions use. Faults are placed in the unit's image directly. Requests go through the access
 * manager, and each one is awaited on its facade completion event. Imports report their result
 * through the ImportListener event rather than through their return value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AbsUnit;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.ImportFiles;
using RaceAbsLogic.Response;
using RaceAbsModel.DeviceService;
using Xunit;

namespace RaceAbs.Tests.Facade
{
    /// <summary>The fault page and the ribbon's File group against the simulated unit, with the shipped data.</summary>
    public partial class FacadeTests
    {
        /// <summary>The shipped unit information and fault page definitions, read as the fault page reads them.</summary>
        private ReadParametersObjs EcuInfo()
        {
            // The protocol's name selects which entries of the file are read, so this call also
            // depends on Connect having set the connected protocol.
            return _access.ReadParameterXmls(Path.Combine(DataFolder, "EcuInfo.xml"), _access.GetConnectedProtocol.ToString());
        }

        [Fact]
        public void FaultPageShowsTheUnitsFaultsWithTheShippedTextsClearsThemAndWritesTheBuildInfo()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            ReadParametersObjs ecuInfo = EcuInfo();
            // Every ReadFps request of the file becomes a fault tile, in the order the lookup
            // enumerates them; the six expected titles below depend on that order.
            MemoryObj[] tiles = ecuInfo.ReadParameters.Where(r => r.Key.StartsWith("ReadFps")).Select(r => r.Value).ToArray();
            MemoryObj[] identity = ecuInfo.ReadSeperateParameters["ReadEcu0"].Concat(ecuInfo.ReadSeperateParameters["ReadEcu1"]).ToArray();
            // Empties the unit's fault memory first, so only the two faults added here can show.
            unit.Image.ClearFaults(fault => true);
            unit.Image.AddFault(0x403101, 0x09);
            unit.Image.AddFault(0x412100, 0x08);
            // The tile's title, as the page finds it: the fault path's text in the diagnostic error file.
            Func<MemoryObj, string> title = tile =>
            {
                // The first two bytes of the fault path form a big-endian 16-bit key for the error
                // dictionary; a tile with no text gives null.
                ArraySegment<byte> path = tile.DataSegments["meaFpsFPath"];
                var key = (short)((path.Array[path.Offset] << 8) | path.Array[path.Offset + 1]);
                return _access.GetUdsTkWinxErrors.TKWinxErrorDict.TryGetValue(key, out var error) ? error.Name + "---" + error.ShortDescription : null;
            };

            Assert.Null(Run(h => Facade.ReadParameterCompleted += (s, e) => h(e), () => _access.ReadParameter(identity, null, Facade.ECUSessionType)).Error);
            Assert.Null(Run(h => Facade.ReadFpsCompleted += (s, e) => h(e), () => _access.ReadFps(tiles, null, Facade.ECUSessionType)).Error);
            // Only the first two tiles are filled, one for each fault added; the other four have
            // no entry in the dictionary.
            Assert.Equal(new[] { "C0031---Wheel speed sensor front left", "C0121---Return pump motor", null, null, null, null }, tiles.Select(title));
            ArraySegment<byte> type = tiles[0].DataSegments["meaFpsFType"];
            Assert.Equal("1", tiles[0].SubLookup["meaFpsFType"].AbsConverter.EcuToUser(ref type, 0));
            // The header shows the software number as a number; the file's version has two digits a part.
            Assert.Equal(_access.GetUdsTkWinxErrors.BB, double.Parse(identity[0].ValueStr, CultureInfo.InvariantCulture).ToString("F0", CultureInfo.InvariantCulture));
            Assert.Equal(_access.GetUdsTkWinxErrors.Version, identity[1].ValueStr.Replace(".", string.Empty));

            Assert.Null(Run(h => Facade.ClearDiagInfoCompleted += (s, e) => h(e),
                () => _access.ClearDiagInfo(ecuInfo.ReadSeperateParameters["WriteParameter"].ToArray(), null, Facade.ECUSessionType)).Error);
            // Reads the tiles again after clearing; every title must now be null.
            Run(h => Facade.ReadFpsCompleted += (s, e) => h(e), () => _access.ReadFps(tiles, null, Facade.ECUSessionType));
            Assert.All(tiles, tile => Assert.Null(title(tile)));

            var build = ecuInfo.ReadSeperateParameters["ReadParameter0"];
            string ticks = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc).Ticks.ToString(CultureInfo.InvariantCulture);
            // Every build parameter gets a value before the write. The date is given as a UTC tick
            // count, and every field other than the name and the date gets "1".
            build.ForEach(p => p.ValueStr = p.ParameterName == "meaBuildName" ? "Wet setup" : p.ParameterName == "meaBuildDate" ? ticks : "1");
            Assert.Null(Run(h => Facade.WriteParameterCompleted += (s, e) => h(e), () => _access.WriteParameter(build.ToArray(),
                new MemoryObj(0x110, 0x40, 0) { FileName = "EcuInfo.xml" }, DateTime.UtcNow, DateTime.UtcNow, "", "", null, Facade.WriteSessionType, true)).Error);
            MemoryObj read = ecuInfo.ReadParameters["ReadParameter0"];
            // A separate read of the whole ReadParameter0 block shows what the unit now holds, not
            // the values set on the objects just written.
            Run(h => Facade.ReadParameterCompleted += (s, e) => h(e), () => _access.ReadParameter(new[] { read }, null, Facade.ReadSessionType));
            Assert.Equal(new[] { "Wet setup", "1", ticks }, new[] { "meaBuildName", "meaBuildCanActive", "meaBuildDate" }.Select(name =>
            {
                ArraySegment<byte> segment = read.DataSegments[name];
                return read.SubLookup[name].AbsConverter.EcuToUser(ref segment, 2);
            }));
            // BuildDate is filled asynchronously after ReadBuildInfo, so it is polled for up to
            // WaitMs. It is expected as the written UTC time shown in local time with the current
            // culture.
            _access.ReadBuildInfo(null);
            string date = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc).ToLocalTime().ToString(CultureInfo.CurrentCulture);
            Assert.True(SpinWait.SpinUntil(() => _access.BuildDate == date, WaitMs), _access.BuildDate);
        }

        /// <summary>The KWP unit's fault records give the code and type that its .fps file names the faults by.</summary>
        [Fact]
        public void KwpFaultTileFindsItsTextByTheCodeAndTypeOfItsRecord()
        {
            // Starts the M4 product, which connects over KWP.
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbsM4);
            Connect();
            MemoryObj[] tiles = EcuInfo().ReadParameters.Where(r => r.Key.StartsWith("ReadFps")).Select(r => r.Value).ToArray();
            unit.Image.ClearFaults(fault => true);
            unit.Image.AddFault(0x403400, 0x09);
            unit.Image.AddFault(0x40AB00, 0x09);

            Assert.Null(Run(h => Facade.ReadFpsCompleted += (s, e) => h(e), () => _access.ReadFps(tiles, null, Facade.ECUSessionType)).Error);
            string[] texts = tiles.Take(2).Select(tile =>
            {
                ArraySegment<byte> fault = tile.DataSegments["panFpsFault"];
                // A KWP tile holds the fault code byte and the type byte, which the .fps file is
                // searched by; the second fault has no entry, so its comment is null.
                return _access.Fps.InnerFind(fault.Array[fault.Offset], fault.Array[fault.Offset + 1]).COMMENT;
            }).ToArray();
            Assert.Equal(new[] { "Wheel speed sensor front right: no signal", null }, texts);
        }

        [Fact]
        public void ExcelExportImportedIntoAChangedUnitRestoresItAndCarriesTheBarCodeOfTheDeliveryReport()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            EcuInfo();
            // A unique temporary file name keeps runs apart, since the tests share one access
            // manager.
            string xls = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xls");
            var imported = new TaskCompletionSource<GlobalImportResult>();
            // TrySetResult keeps only the first import result, so further events do not throw.
            ImportListener.Instance(_access).GlobalImportCompleted += (s, e) => imported.TrySetResult((GlobalImportResult)s);

            Assert.Equal("True", _access.ExportXl(xls, true, true, "dry setup"));
            // The bar code is read from the exported sheet itself, not from the unit.
            Assert.Equal("ABS0000123", ParameterFile.ReadXls(xls).BarCode);
            // Overwrites the ten bytes that hold the bar code, so the import has something to
            // restore.
            unit.Image.Write(0x1A0, Encoding.ASCII.GetBytes("CHANGED000"));
            // The "True" from ImportXl only says the import started; its outcome comes through the
            // listener event awaited next.
            Assert.Equal("True", _access.ImportXl(xls));
            Assert.Equal(GlobalImportResult.Sucess, Await(imported.Task));
            Assert.Equal("ABS0000123", Encoding.ASCII.GetString(unit.Image.Read(0x1A0, 10)));
            Assert.Equal("dry setup", _access.GetImportHeader.Comment);
        }

        /// <summary>The outcomes the ribbon reports beside success: nothing importable, and a unit that does not answer.</summary>
        [Fact]
        public void ImportOfRefusedValuesIsRejectedAndOneTheUnitDoesNotAnswerEndsInError()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            EcuInfo();
            var file = new ParameterFile { Protocol = _access.GetConnectedProtocol.ToString() };
            // 7 is outside the limits of meaBuildCanActive, so nothing of this file can be
            // imported.
            file.Parameters.Add(new Parameter { Namespace = "EcuInfo", Name = "meaBuildCanActive", Value = "7" });
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            file.WriteXml(path);
            var results = new List<GlobalImportResult>();
            EventHandler completed = (s, e) => results.Add((GlobalImportResult)s);
            ImportListener.Instance(_access).GlobalImportCompleted += completed;

            Assert.Equal("True", _access.Load(path));
            // Load still returns "True"; the refusal appears only in the import header and in a
            // Rejected result.
            Assert.Equal("Not imported:\nEcuInfo.meaBuildCanActive: out of its limits", _access.GetImportHeader.ImportResult);
            file.Parameters[0].Value = "0";
            file.WriteXml(path);
            // A short waiting time makes the silent unit time out quickly during the second
            // import.
            Facade.SetWaitingTime(200);
            unit.Silent = true;
            Assert.Equal("True", _access.Load(path));
            ImportListener.Instance(_access).GlobalImportCompleted -= completed;

            // Both events arrive in order: first the rejected file, then the valid one that failed
            // because the unit gave no answer.
            Assert.Equal(new[] { GlobalImportResult.Rejected, GlobalImportResult.Error }, results);
            Assert.Contains("Reading EcuInfo.xml failed", ImportListener.Instance(_access).ImportError);
        }
    }
}
