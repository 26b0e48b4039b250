/*
 * Checks how AbsAccessManager reads a definitions XML for one protocol into blocks, single
 * parameters, groups and sensors, and how it refuses malformed files with an InvalidDataException
 * that names the file, the line and the fault. It also reads the shipped version map and OEM name
 * files. Each test writes its XML into a fresh temp folder through WriteFile. Every call goes to
 * the single instance from AbsAccessManager.Instance(), which keeps sensors, a name map and user
 * levels between reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Response;
using Xunit;

namespace RaceAbs.Tests.AbsAccess
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so tests that share the singleton
    /// cannot read or change its state at the same time.
    /// </summary>
    [Collection("AbsAccessManager")]
    public class DefinitionFileTests
    {
        /// <summary>
        /// Top-level requests hold for every protocol; a Protocol section with the same key takes
        /// their place. Read for "CAN", ReadParameter comes from the 'CAN TCP' section (22 01 00),
        /// not from the top-level Address 0x2000. SoftReset exists only in that section.
        /// </summary>
        private const string Definitions = @"<Definitions>
  <Request Key='ReadParameter' Address='0x2000' Group='Brake'>
    <Parameter Name='Old' />
  </Request>
  <Request Key='ReadSensor' Request='22 40 10' Group='ReadSensor'>
    <Parameter Name='Pressure' Converter='Int16' Factor='0.01' Mantissa='2' Display='Measurement_Display_Gauge' />
  </Request>
  <Protocol Name='CAN TCP'>
    <Request Key='ReadParameter' Request='22 01 00' WriteRequest='2E 01 00' Length='6' Group='Brake'>
      <Parameter Name='SlipLimit' Converter='UInt16' Factor='0.1' Max='50' Unit='%' />
      <Parameter Name='AbsMode' Converter='Enum' Display='Measurement_DropDown' AccessLevel='Author' Group='System'>
        <Item Value='0'>Off</Item>
        <Item Value='1'>Race</Item>
      </Parameter>
      <Parameter Name='UnlockCode' Converter='Hex' Offset='4' Length='2' Value='A5C3' Visible='false' />
    </Request>
    <Request Key='SoftReset' Request='11 01' />
  </Protocol>
  <Protocol Name='KWP'>
    <Request Key='ReadParameter' Request='21 80' Group='Brake'>
      <Parameter Name='SlipLimit' />
    </Request>
  </Protocol>
</Definitions>";

        /// <summary>Writes a file of that name and content into a new folder of its own; returns its path.</summary>
        internal static string WriteFile(string name, string content)
        {
            // A folder of its own per call lets the same file name be written twice without
            // clashing; the assertions check only the bare name, not the folder.
            string directory = Path.Combine(Path.GetTempPath(), "RaceAbsDefinitions" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void ReadsTheProtocolsRequestsIntoBlocksAndParameters()
        {
            AbsAccessManager access = AbsAccessManager.Instance();
            ReadParametersObjs objs = access.ReadParameterXmls(WriteFile("Brakes.xml", Definitions), "CAN");

            Assert.Equal(new[] { "ReadParameter", "ReadSensor", "SoftReset" }, objs.ReadParameters.Keys);
            MemoryObj block = objs.ReadParameters["ReadParameter"];
            Assert.Equal(new byte[] { 0x22, 0x01, 0x00 }, block.Request);
            Assert.Equal(new byte[] { 0x2E, 0x01, 0x00 }, block.WriteRequest);
            Assert.Equal("Brakes.xml", block.FileName);
            // The block's Data is Length (6) bytes long, with UnlockCode's Value A5C3 written at
            // its Offset 4.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0xA5, 0xC3 }, block.Data);
            // A parameter without an Offset follows the one before it: SlipLimit, a UInt16, takes
            // 0–2 and AbsMode takes 2–3. UnlockCode sits at its given Offset 4 with Length 2.
            Assert.Equal(new[] { (0, 2), (2, 1), (4, 2) }, block.DataSegments.Values.Select(s => (s.Offset, s.Count)));
            Assert.IsType<NumberConverter>(block.SubLookup["SlipLimit"].AbsConverter);

            List<MemoryObj> parameters = objs.ReadSeperateParameters["ReadParameter"];
            Assert.Equal(new[] { "SlipLimit", "AbsMode", "UnlockCode" }, parameters.Select(p => p.ParameterName));
            MemoryObj slip = parameters[0];
            // Max and Unit come from the parameter's attributes; Group is inherited from the
            // request. With a Factor of 0.1 the expected type is Double and the minimum is "0.0".
            Assert.Equal(("0.0", "50", "%", "Double", "Brake"), (slip.Min, slip.Max, slip.Unit, slip.DataType, slip.Group));
            MemoryObj mode = parameters[1];
            // A single parameter's segment views its own Data at the offset it had in the block.
            Assert.Equal(new KeyValuePair<string, ArraySegment<byte>>("AbsMode", new ArraySegment<byte>(mode.Data, 2, 1)), mode.DataSegments.Single());
            // Enum items are expected as "value=text" strings.
            Assert.Equal(new object[] { "0=Off", "1=Race" }, (ObservableCollection<object>)mode.Display_Type.DisplayArgs);
            Assert.Equal("A5C3", parameters[2].ValueStr);
            Assert.False(parameters[2].Visible);

            // A request without parameters is listed as its own block, the very same object.
            Assert.Same(objs.ReadParameters["SoftReset"], objs.ReadSeperateParameters["SoftReset"].Single());
            Assert.Equal(0x11u, objs.ReadParameters["SoftReset"].MemoryAddress);
            // A parameter's own Group (AbsMode in System) outranks its request's; the keys keep
            // the order in which the groups first appear.
            Assert.Equal(new[] { "Brake", "System", "ReadSensor" }, objs.ReadGroupSeperateParameters.Keys);
            Assert.Equal(new[] { "SlipLimit", "AbsMode", "UnlockCode", "Pressure" }, objs.ReadAllParameters.Keys);
            // Only Pressure, shown as a gauge, is expected among the sensors.
            Assert.Equal("Pressure", access.Sensors.GetSensors().Single().ParameterName);

            Assert.Equal(UserLevel.Author, access.GetParameterUserLevel("Brakes.xml", "ReadParameter", "AbsMode"));
            // A parameter without an AccessLevel gets the Base level.
            Assert.Equal(UserLevel.Base, access.GetParameterUserLevel("Brakes.xml", "ReadParameter", "SlipLimit"));
            Assert.Equal("Brakes.xml", access.GetNameMap["Brakes"]);

            // Reading the same file name again for "KWP" picks that protocol's ReadParameter;
            // SoftReset, which only 'CAN TCP' has, is left out.
            ReadParametersObjs kwp = access.ReadParameterXmls(WriteFile("Brakes.xml", Definitions), "KWP");
            Assert.Equal(new byte[] { 0x21, 0x80 }, kwp.ReadParameters["ReadParameter"].Request);
            Assert.Equal(new[] { "ReadParameter", "ReadSensor" }, kwp.ReadParameters.Keys);
        }

        [Theory]
        [InlineData("<Definitions><Request Key='A' Request='22 F1'><Parameter Name='X' Converter='Float' /></Request></Definitions>", "line 1: the converter Float is none of")]
        [InlineData("<Definitions><Request Key='A' /></Definitions>", "line 1: the request A needs a Request or an Address")]
        [InlineData("<Definitions>\n<Request Key='A' Address='1' Length='1'>\n<Parameter Name='X' Converter='UInt16' /></Request></Definitions>", "line 3: X ends after the 1 bytes of A")]
        [InlineData("<Definitions><Request Key='A' Address='1'><Parameter Name='X' Mantisa='2' /></Request></Definitions>", "line 1: Parameter has no attribute Mantisa")]
        [InlineData("<Definitions><Request Key='A' Address='1' /><Request Key='A' Address='2' /></Definitions>", "line 1: the request key A occurs twice")]
        [InlineData("<Definitions><Request Key='A' Request='2G' /></Definitions>", "line 1: the Request 2G is not bytes")]
        [InlineData("<Definitions><Request Key='A' Address='1'><Parameter Name='X' Value='300' /></Request></Definitions>", "line 1: the Value of X is refused")]
        [InlineData("<Definitions><Request Key='A' Address='1'><Parameter Name='X' AccessLevel='Boss' /></Request></Definitions>", "line 1: the AccessLevel Boss is none of")]
        [InlineData("<Definitions><Request Key='A' Address='1'>", "Bad.xml is not well-formed XML")]
        public void MalformedFileIsRefusedWithWhereAndWhat(string content, string message)
        {
            string path = WriteFile("Bad.xml", content);

            InvalidDataException error = Assert.Throws<InvalidDataException>(() => AbsAccessManager.Instance().ReadParameterXmls(path, "CAN"));
            Assert.StartsWith("Bad.xml", error.Message);
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void ShippedVersionMapAndOemNames()
        {
            string data = Path.Combine(AppContext.BaseDirectory, "Data");
            // The shipped files are copied into a Data folder next to the test assembly; the entry
            // whose end version holds "*" is expected to map to layout 1.
            Assert.Equal(1, AbsAccessManager.ReadVersionMapFile(Path.Combine(data, "VersionMap.xml")).Find(m => m.Version_Number_End.Contains("*")).Layout_Id);

            Dictionary<int, string> oems = new Dictionary<int, string>();
            Dictionary<int, Dictionary<int, string>> groups = new Dictionary<int, Dictionary<int, string>>();
            // Names are filed by Oem Id, and group names by Oem Id and then Group Id.
            AbsAccessManager.ReadOemNameFile(WriteFile("OemNames.xml", "<OemNames><Oem Id='3' Name='A'><Group Id='2' Name='B' /></Oem></OemNames>"), oems, groups);
            Assert.Equal(("A", "B"), (oems[3], groups[3][2]));
            // The shipped file is read into the same dictionaries, which adds its entries to those
            // already there.
            AbsAccessManager.ReadOemNameFile(Path.Combine(data, "OemNames.xml"), oems, groups);
            Assert.NotEmpty(oems[1]);
        }
    }
}
