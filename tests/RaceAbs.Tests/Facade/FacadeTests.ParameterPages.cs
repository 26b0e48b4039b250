using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AbsUnit;
using RaceAbs.Tests.Files;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogic.VersionHandler;
using RaceAbsModel.DeviceService;
using RaceAbsModel.Wrappers;
using Xunit;

namespace RaceAbs.Tests.Facade
{
    /// <summary>The parameter pages and the layouts they are built from, joined as the pages and the ribbon join them.</summary>
    public partial class FacadeTests
    {

        /// <summary>
        /// The vehicle data page of the shipped layout: its block read and each value converted; a
        /// value written into the block as read and read back beside the others; a value beyond its
        /// limit refused; a page file saved, read back and imported.
        /// </summary>
        [Fact]
        public void VehicleDataPageReadsWritesRefusesAndImportsItsFile()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            ReadParametersObjs page = _access.ReadParameterXmls(Path.Combine(DataFolder, "_1", "VehicleDataABS.xml"), _access.GetConnectedProtocol.ToString());
            MemoryObj block = page.ReadParameters["ReadParameter"];
            Dictionary<string, MemoryObj> parameters = page.ReadSeperateParameters["ReadParameter"].ToDictionary(p => p.ParameterName);

            Assert.Equal("2000 12 Race", Shown(block));
            parameters["SlipLimit"].ValueStr = "20";
            Assert.Null(Write(block, parameters["SlipLimit"]).Error);
            Assert.Equal("2000 20 Race", Shown(block));

            parameters["SlipLimit"].ValueStr = "31";
            Assert.IsType<ArgumentOutOfRangeException>(Write(block, parameters["SlipLimit"]).Error);
            Assert.Equal(new byte[] { 0x07, 0xD0, 0x14, 0x01 }, unit.Image.ReadIdentifier(IdentifierKind.Data, 0x0100));

            DeserializedObj file = _access.DeserializeXml(PageXmlTests.SavePage("VehicleDataABS", DateTime.UtcNow, "SlipLimit", "25", "Slip limit", "AbsMode", "Rain", "ABS mode"),
                "userControlVehicleDataABS", "VehicleDataABS");
            file.DeserializedList.ForEach(value => parameters[value.Name].ValueStr = value.Value);
            Assert.Null(Write(block, file.DeserializedList.Select(value => parameters[value.Name]).ToArray()).Error);
            Assert.Equal("2000 25 Rain", Shown(block));
        }

        /// <summary>
        /// A function switch is written, as its page writes it, from the whole object its read
        /// filled for it alone: the switch that shares its block keeps its value.
        /// </summary>
        [Fact]
        public void FunctionSwitchWriteKeepsTheSwitchSharingItsBlock()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Connect();
            ReadParametersObjs page = _access.ReadParameterXmls(Path.Combine(DataFolder, "CanConfiguration.xml"), _access.GetConnectedProtocol.ToString());
            MemoryObj block = page.ReadParameters["ReadParameterMultiswitch"];
            Shown(block);
            var whole = new MemoryObj(0, 100, 0);
            ArraySegment<byte> read = block.DataSegments["OffPostion"];
            whole.AddDataSegment("OffPostion", read.Array, read.Offset, read.Count);
            MemoryObj offPosition = page.ReadAllParameters["OffPostion"].ShallowCopy();
            offPosition.ValueStr = "6";

            Assert.Null(Write(whole, offPosition).Error);
            Assert.Equal(new byte[] { 0x06, 0x01 }, unit.Image.Read(0x202, 2));
        }

        /// <summary>The values the CAN baud rate switch's page hands on are the rates of the ribbon's baud rate map.</summary>
        [Fact]
        public void BaudRateSwitchValuesAreTheRibbonsRates()
        {
            var items = (IEnumerable<object>)_access.ReadParameterXmls(Path.Combine(DataFolder, "CanConfiguration.xml"), "CAN").ReadAllParameters["Can1BaudrateSwitch"].Display_Type.DisplayArgs;

            Assert.Equal(new[] { Baudrates._500k, Baudrates._1M }, items.Select(item => _access.BaudRateMap[item.ToString().Split('=')[0]]));
        }

        /// <summary>
        /// The layout list and version map of the data; offline, with no layout chosen yet, the
        /// ribbon takes the "*" layout's folder, and the path change has that layout's definition
        /// files read again in place of those read before.
        /// </summary>
        [Fact]
        public void OfflineTheStarLayoutIsChosenAndItsDefinitionsAreRead()
        {
            Start(RaceAbs_Protocol.RaceAbs);
            string before = AbsAccess.DefinitionFileTests.WriteFile("VehicleDataABS.xml", "<Definitions><Request Key='ReadSensor' Request='22 01 01'><Parameter Name='BatteryVoltage' /></Request></Definitions>");
            _access.ReadParameterXmls(before, "CAN");
            Facade.ApplicationPathChanged += (s, e) => Facade.UpdateBackendXmls();

            Assert.Equal(new[] { "_1" }, _access.GetLayoutList());
            Assert.True(string.IsNullOrEmpty(Facade.ApplicationPath));
            VersionMap star = _access.GetLayoutCustomDisplyList().Find(map => map.Version_Number_End.Contains("*"));
            _access.SetApplicationPath(Path.Combine(Facade.ApplicationCommonPath(), "_" + star.Layout_Id));

            Assert.Equal(1, VersionMapHandler.GetInstance(_access).GetValidVersionMapForId(Path.GetFileName(Facade.ApplicationPath)).Layout_Id);
            Assert.Equal(UserLevel.Developer, _access.GetParameterUserLevel("VehicleDataABS.xml", "ReadSensor", "BatteryVoltage"));
        }

        /// <summary>Reads a block as a page does and shows its values as the page's controls convert them.</summary>
        private string Shown(MemoryObj block)
        {
            Assert.Null(Run(h => Facade.ReadParameterCompleted += (s, e) => h(e), () => _access.ReadParameter(new[] { block }, null, Facade.ReadSessionType)).Error);
            return string.Join(" ", block.DataSegments.Select(segment =>
            {
                ArraySegment<byte> value = segment.Value;
                return block.SubLookup[segment.Key].AbsConverter.EcuToUser(ref value, 0);
            }));
        }

        /// <summary>Writes values into a whole block as the pages do.</summary>
        private AbsCompletedEventArgs<MemoryObj> Write(MemoryObj whole, params MemoryObj[] values)
        {
            return Run(h => Facade.WriteParameterCompleted += (s, e) => h(e),
                () => _access.WriteParameter(values, whole, DateTime.UtcNow, DateTime.UtcNow, "tester", "tester", null, Facade.WriteSessionType, true));
        }
    }
}
