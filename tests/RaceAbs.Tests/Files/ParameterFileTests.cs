/*
 * Checks parameter files: writing and reading them as .xls and .xml, the refusals of
 * AbsAccessManager.Load and ImportXl, and the delivery and parameter checks, whose outcome lands
 * in the IntegrityHeader singleton. Load answers with the text "True" or "False" or with a
 * message, and check results are read from the header after each Load. The tests share the
 * AbsAccessManager and change its protocol and application path, hence the collection that keeps
 * them apart from the other classes in it. Limit and value comparison are tested directly through
 * the static IsWithinLimits and SameValue.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.ImportFiles;
using RaceAbsLogic.Response;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using Xunit;

namespace RaceAbs.Tests.Files
{
    [Collection("AbsAccessManager")]
    public class ParameterFileTests
    {
        /// <summary>The protocol the access manager is connected with now, as files name it.</summary>
        private static string Connected
        {
            // Read on each use, so a test that changes the protocol gets the new one in its files
            // and expected messages.
            get { return AbsAccessManager.Instance().GetConnectedProtocol.ToString(); }
        }

        private static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        }

        /// <summary>
        /// Builds a file with the vehicle-data parameter at index 0 and the application parameter
        /// (namespace Application#01) at index 1; tests remove or check them by that position.
        /// </summary>
        private static ParameterFile Sample(string protocol)
        {
            var file = new ParameterFile
            {
                Protocol = protocol, Version = "1.2.3.4", CustomerName = "jdoe", License = "Race Team",
                Date = new DateTime(2026, 5, 4, 3, 2, 1, DateTimeKind.Utc), BuildName = "B7", BarCode = "4711", Comment = "wet setup"
            };
            file.Parameters.Add(new Parameter { Namespace = "VehicleDataRACEABS", Name = "Wheelbase", Value = "2.55" });
            file.Parameters.Add(new Parameter { Namespace = "Application#01", Name = "SlipFront", Value = "12" });
            return file;
        }

        [Theory]
        [InlineData(".xls")]
        [InlineData(".xml")]
        public void A_parameter_set_written_to_a_file_reads_back_unchanged(string extension)
        {
            string path = TempFile(extension);
            ParameterFile written = Sample("CAN");

            // The same sample goes through the writer and the reader of the extension under test.
            if (extension == ".xls")
            {
                written.WriteXls(path);
            }
            else
            {
                written.WriteXml(path);
            }

            ParameterFile read = extension == ".xls" ? ParameterFile.ReadXls(path) : ParameterFile.ReadXml(path);
            Assert.Equal(new[] { "CAN", "1.2.3.4", "jdoe", "Race Team", "B7", "4711", "wet setup" },
                new[] { read.Protocol, read.Version, read.CustomerName, read.License, read.BuildName, read.BarCode, read.Comment });
            Assert.Equal(written.Date, read.Date);
            // Parameters come back in written order, with namespace, name and value intact.
            Assert.Equal(new[] { "VehicleDataRACEABS.Wheelbase=2.55", "Application#01.SlipFront=12" },
                read.Parameters.ConvertAll(p => p.Namespace + "." + p.Name + "=" + p.Value));
        }

        [Fact]
        public void A_file_that_is_not_a_parameter_file_of_this_version_is_not_valid()
        {
            AbsAccessManager access = AbsAccessManager.Instance();
            string notXml = TempFile(".xml");
            // Four inputs are refused: plain text that is no XML, a saved page whose root is
            // RaceAbs rather than a parameter file, a parameter file whose format number is
            // raised, and an .xls holding only a line of text.
            File.WriteAllText(notXml, "KONSERVIERUNG_FORMAT 2.0");
            string page = TempFile(".xml");
            File.WriteAllText(page, "<RaceAbs Version=\"1.0.0.0\"><Protocol caption=\"None\" /><VehicleData /></RaceAbs>");
            string newer = TempFile(".xml");
            Sample("None").WriteXml(newer);
            // Relies on WriteXml putting Format="1" in the text; the replace turns it into format
            // 2, which Load answers with False even in DeliveryCheck mode.
            File.WriteAllText(newer, File.ReadAllText(newer).Replace("Format=\"1\"", "Format=\"2\""));
            string notXls = TempFile(".xls");
            File.WriteAllText(notXls, "Page;Name;Value");

            Assert.Equal("False", access.Load(notXml));
            Assert.Equal("False", access.Load(page));
            Assert.Equal("False", access.Load(newer, true, true, ImportMode.DeliveryCheck));
            Assert.Equal("False", access.ImportXl(notXls));
        }

        [Fact]
        public void A_file_from_another_protocol_is_refused()
        {
            string path = TempFile(".xml");
            Sample("EBS").WriteXml(path);

            string result = AbsAccessManager.Instance().Load(path);

            // The message names the file's protocol and the connected one.
            Assert.Equal("The file was exported from a EBS unit and cannot be loaded into a " + Connected + " unit", result);
        }

        [Fact]
        public void A_check_fails_for_values_the_definitions_do_not_hold_and_a_parameter_check_needs_application_values()
        {
            AbsAccessManager access = AbsAccessManager.Instance();
            IntegrityHeader header = IntegrityHeader.GetInstance();
            string path = TempFile(".xml");
            // The file carries the connected protocol, so Load gets past the protocol check and
            // the results reflect the checks themselves.
            Sample(Connected).WriteXml(path);
            string noApplication = TempFile(".xml");
            ParameterFile vehicleOnly = Sample(Connected);
            // Removes SlipFront, leaving only the vehicle parameter.
            vehicleOnly.Parameters.RemoveAt(1);
            vehicleOnly.WriteXml(noApplication);

            // Load returns True because it ran, and the failed check shows only in the header.
            // SlipFront is not in the unit's definitions, so the delivery check fails and names it
            // with the file's value 12; the bar code comes from the file.
            Assert.Equal("True", access.Load(path, true, true, ImportMode.DeliveryCheck));
            Assert.Equal(DeliveryCheckResult.Check_Failed, header.DeliverCheckResult);
            Assert.Equal("4711", header.BarCode);
            Assert.Contains("Application#01.SlipFront: file 12, not in the unit's definitions", header.DeliveryCheckString);

            // A parameter check counts application parameters only. The vehicle parameter is left
            // out, which gives 1 of 1.
            Assert.Equal("True", access.Load(path, true, true, ImportMode.ParameterCheck));
            Assert.Equal(DeliveryCheckResult.Check_Failed, header.ParameterCheckResult);
            Assert.Equal("1 of 1 application parameters fail:\nApplication#01.SlipFront is not in the definitions", header.Verification);

            // With no application parameter to count, the verification text says the file holds
            // none.
            Assert.Equal("True", access.Load(noApplication, true, true, ImportMode.ParameterCheck));
            Assert.Equal("The file holds no application parameters", header.Verification);
        }

        [Fact]
        public void A_parameter_check_passes_application_values_within_their_definitions_limits_and_names_the_others()
        {
            AbsAccessManager access = AbsAccessManager.Instance();
            // The definition allows SlipFront from 0 to 20, and it gives AbsMode as an enum whose
            // items are Off for 0 and Race for 1.
            string definition = AbsAccess.DefinitionFileTests.WriteFile("Application#06.xml", "<Definitions><Request Key='ReadParameter' Address='0x3100'>"
                + "<Parameter Name='SlipFront' Min='0' Max='20' />"
                + "<Parameter Name='AbsMode' Converter='Enum' Display='Measurement_DropDown'><Item Value='0'>Off</Item><Item Value='1'>Race</Item></Parameter>"
                + "</Request></Definitions>");
            access.SetProtocol(RaceAbs_Protocol.RaceAbs);
            access.SetCanInterface(DeviceTypes.DeviceType.PEAK);
            access.InstantiateAccessManager();
            access.SetApplicationPath(Path.GetDirectoryName(definition));
            access.ReadParameterXmls(definition, Connected);
            var file = new ParameterFile { Protocol = Connected };
            file.Parameters.Add(new Parameter { Namespace = "Application#06", Name = "SlipFront", Value = "12" });
            file.Parameters.Add(new Parameter { Namespace = "Application#06", Name = "AbsMode", Value = "Race" });
            string good = TempFile(".xml");
            // good is written before SlipFront becomes 25, so the two files differ in that value
            // only.
            file.WriteXml(good);
            file.Parameters[0].Value = "25";
            string bad = TempFile(".xml");
            file.WriteXml(bad);

            // 12 lies within 0 to 20 and Race is an item's text, so both values pass.
            Assert.Equal("True", access.Load(good, true, true, ImportMode.ParameterCheck));
            Assert.Equal(DeliveryCheckResult.Check_Success, IntegrityHeader.GetInstance().ParameterCheckResult);
            Assert.Equal("True", access.Load(bad, true, true, ImportMode.ParameterCheck));
            Assert.Equal(DeliveryCheckResult.Check_Failed, IntegrityHeader.GetInstance().ParameterCheckResult);
            // 25 exceeds Max 20, so one of the two application parameters fails and is named with
            // its value.
            Assert.Equal("1 of 2 application parameters fail:\nApplication#06.SlipFront = 25: out of its limits", IntegrityHeader.GetInstance().Verification);
        }

        [Fact]
        public void Values_are_checked_against_the_limits_their_definitions_give()
        {
            // Limits are text, read in the notation of the data type: decimal for Double, hex for
            // Hex.
            var number = new MemoryObj { DataType = "Double", Min = "0.004", Max = "10", Mantissa = 2 };
            var hex = new MemoryObj { DataType = "Hex", Min = "10", Max = "FF" };
            var dropDown = new MemoryObj { DataType = "Byte", Min = "0", Max = "2", Display_Type = new DisplayType("Measurement_DropDown", new ObservableCollection<object> { "0=Off", "1=Road", "2=Race" }) };

            // Pins that 0,00 with a comma passes against Min 0.004 when Mantissa is 2, that 10.01
            // is above Max 10, and that non-numeric text fails.
            Assert.True(AbsAccessManager.IsWithinLimits(number, "0,00"));
            Assert.True(AbsAccessManager.IsWithinLimits(number, "10"));
            Assert.False(AbsAccessManager.IsWithinLimits(number, "10.01"));
            Assert.False(AbsAccessManager.IsWithinLimits(number, "fast"));
            // Hex 1A is 26, within 0x10 (16) to 0xFF (255). 0F is 15, below the limit, and a
            // signed value is refused.
            Assert.True(AbsAccessManager.IsWithinLimits(hex, "1A"));
            Assert.False(AbsAccessManager.IsWithinLimits(hex, "0F"));
            Assert.False(AbsAccessManager.IsWithinLimits(hex, "-1A"));
            // A drop-down accepts an item's text or its number; 3 is above Max 2 and has no item.
            Assert.True(AbsAccessManager.IsWithinLimits(dropDown, "Race"));
            Assert.True(AbsAccessManager.IsWithinLimits(dropDown, "2"));
            Assert.False(AbsAccessManager.IsWithinLimits(dropDown, "3"));
            // A String definition sets no limits here, so the text passes.
            Assert.True(AbsAccessManager.IsWithinLimits(new MemoryObj { DataType = "String" }, "any text"));
        }

        [Fact]
        public void A_delivered_value_equals_the_units_as_text_or_as_number_at_its_decimals()
        {
            // Numbers are compared after rounding to the given decimals: 2,504 rounds to 2.50 and
            // equals 2.5, while 2.51 differs. Race is compared as text, and a null unit value does
            // not match.
            Assert.True(AbsAccessManager.SameValue("2.50", "2.5", 2));
            Assert.True(AbsAccessManager.SameValue("2,504", "2.50", 2));
            Assert.False(AbsAccessManager.SameValue("2.51", "2.5", 2));
            Assert.True(AbsAccessManager.SameValue("Race", "Race", 0));
            Assert.False(AbsAccessManager.SameValue("Race", null, 0));
        }
    }
}
