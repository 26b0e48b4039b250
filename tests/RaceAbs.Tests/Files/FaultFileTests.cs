/*
 * Checks the shipped fault-text files against the simulated unit's fault list, and checks how
 * AbsAccessManager loads, replaces and keeps these files. All tests share the one AbsAccessManager
 * instance, so the class joins the "AbsAccessManager" collection, which xUnit does not run in
 * parallel with the other classes of that collection. Each test loads the files it asserts on
 * before asserting.
 */
using System;
using System.IO;
using AbsUnit;
using RaceAbsLogic.AbsAccess;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using Xunit;

namespace RaceAbs.Tests.Files
{
    [Collection("AbsAccessManager")]
    public class FaultFileTests
    {
        private static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Data");

        [Fact]
        public void The_shipped_diagnostic_error_file_has_a_text_for_each_fault_of_the_unit()
        {
            AbsAccessManager access = AbsAccessManager.Instance();

            access.ReadTkWinxErrors(Path.Combine(DataFolder, "UdsFps.xml"));

            Assert.Equal("2651020", access.GetUdsTkWinxErrors.BB);
            Assert.Equal("010000", access.GetUdsTkWinxErrors.Version);
            Assert.Equal("C0031", access.GetUdsTkWinxErrors.TKWinxErrorDict[0x4031].Name);
            Assert.Equal("Hydraulic unit", access.GetUdsTkWinxErrors.TKWinxErrorDict[0x4121].Node);
            // Turns each fault code into its table key by dropping the low byte. A code such as
            // 0x403100 becomes the short 0x4031, the key asserted above. The code goes into the
            // failure message as six hex digits.
            foreach (Fault fault in UnitImage.LoadDefault().Faults)
            {
                Assert.True(access.GetUdsTkWinxErrors.TKWinxErrorDict.ContainsKey((short)(fault.Code >> 8)), fault.Code.ToString("X6"));
            }
        }

        [Fact]
        public void The_shipped_fps_file_has_a_text_for_each_fault_of_the_unit_and_none_for_others()
        {
            AbsAccessManager access = AbsAccessManager.Instance();

            access.readFpsFile(Path.Combine(DataFolder, "RaceAbsM4.fps"));

            Assert.Equal("01.00.00", access.Fps.SoftwareVersion);
            Assert.Equal("Wheel speed sensor front left: no signal", access.Fps.InnerFind(0x31, 0x00).COMMENT);
            // InnerFind gives an entry whose NAME is null for a code the file lacks, rather than
            // null itself, so .NAME can be read directly.
            Assert.Null(access.Fps.InnerFind(0x31, 0x01).NAME);
            foreach (Fault fault in UnitImage.LoadDefault().Faults)
            {
                // Splits the code into two bytes. The byte cast of Code >> 8 keeps bits 8 to 15
                // and the cast of Code keeps bits 0 to 7, so 0x403100 looks up 0x31, 0x00, the
                // wheel speed entry asserted above.
                Assert.NotNull(access.Fps.InnerFind((byte)(fault.Code >> 8), (byte)fault.Code).NAME);
            }
        }

        [Fact]
        public void At_start_the_product_gets_the_fault_texts_of_the_data_folder()
        {
            AbsAccessManager access = AbsAccessManager.Instance();
            // A user file is loaded first, so the assertions below show that instantiation
            // replaces it with the data folder's RaceAbsM4.fps.
            string linked = AbsAccess.DefinitionFileTests.WriteFile("Linked.fps", "31 00 Linked by the user");
            access.readFpsFile(linked);

            access.SetProtocol(RaceAbs_Protocol.RaceAbsM4);
            access.SetCanInterface(DeviceTypes.DeviceType.PEAK);
            access.InstantiateAccessManager();

            Assert.Equal(Path.Combine(DataFolder, "RaceAbsM4.fps"), access.GetDiagFilePath);
            Assert.Equal("WheelSpeedFL", access.Fps.InnerFind(0x31, 0x00).NAME);
            Assert.Equal("2651020", access.GetUdsTkWinxErrors.BB);
        }

        [Fact]
        public void A_malformed_fault_file_is_refused_with_its_line_and_the_linked_file_stays()
        {
            AbsAccessManager access = AbsAccessManager.Instance();
            string fps = AbsAccess.DefinitionFileTests.WriteFile("Broken.fps", "SoftwareVersion=01.00.00\n31 00 WheelSpeedFL no signal\n3X 00 Broken entry\n");
            string xml = AbsAccess.DefinitionFileTests.WriteFile("Broken.xml", "<TKWinXErrors BB=\"1\" Version=\"01\"><Error Code=\"G1\" Name=\"x\" /></TKWinXErrors>");
            // The good files are loaded first, and after both refusals their entries must still
            // answer, so a failed read leaves what was loaded before in place.
            access.readFpsFile(Path.Combine(DataFolder, "RaceAbsM4.fps"));
            access.ReadTkWinxErrors(Path.Combine(DataFolder, "UdsFps.xml"));

            InvalidDataException fpsError = Assert.Throws<InvalidDataException>(() => access.readFpsFile(fps));
            Assert.Throws<InvalidDataException>(() => access.ReadTkWinxErrors(xml));

            Assert.Contains("line 3", fpsError.Message);
            Assert.Equal("PumpMotor", access.Fps.InnerFind(0x21, 0x00).NAME);
            Assert.Equal("2651020", access.GetUdsTkWinxErrors.BB);
        }
    }
}
