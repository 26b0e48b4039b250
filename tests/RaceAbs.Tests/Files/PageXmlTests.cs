/*
 * Writes page XML in the layout the product saves and reads it back through
 * AbsAccessManager.DeserializeXml. SavePage writes a temporary file with a RaceAbs root, a
 * Protocol caption, the exporting user, the export time as ticks and one element per parameter
 * under the page element, then opens the file as an XPathDocument for the tests.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using RaceAbsLogic.AbsAccess;
using Xunit;

namespace RaceAbs.Tests.Files
{
    public class PageXmlTests
    {
        /// <summary>The parameters of the saved pages: name, value and caption of each.</summary>
        private static readonly string[] Values = { "Wheelbase", "2.55", "Wheel base", "AbsMode", "Race", "ABS mode" };

        /// <summary>Writes a page's XML as BaseUserControl.MenuItem_SaveClick does: name, value and caption of each parameter.</summary>
        internal static XPathDocument SavePage(string pageName, DateTime exported, params string[] parameters)
        {
            // A fresh GUID name keeps the files of repeated or parallel runs apart.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            using (var writer = new XmlTextWriter(new FileStream(file, FileMode.Create), Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("RaceAbs");
                writer.WriteAttributeString("Version", "1.0.0.0");
                writer.WriteStartElement("Protocol");
                writer.WriteAttributeString("caption", "CAN");
                writer.WriteEndElement();
                writer.WriteStartElement("ExportedBy");
                writer.WriteString("jdoe");
                writer.WriteEndElement();
                writer.WriteStartElement("ExportedDate");
                // Ticks keep the full precision of the time, so the ModifiedDate read back can
                // equal the DateTime passed in; DateTime equality compares ticks only.
                writer.WriteString(exported.Ticks.ToString());
                writer.WriteEndElement();
                writer.WriteStartElement(pageName);
                // Parameters come in triples of name, value and caption. The length must be a
                // multiple of three, otherwise parameters[i + 1] or parameters[i + 2] throws
                // IndexOutOfRangeException.
                for (int i = 0; i < parameters.Length; i += 3)
                {
                    writer.WriteStartElement(parameters[i]);
                    writer.WriteAttributeString("value", parameters[i + 1]);
                    writer.WriteAttributeString("caption", parameters[i + 2]);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            // The using block has closed the writer and its FileStream, so the file can be opened
            // again here.
            return new XPathDocument(file);
        }

        [Fact]
        public void A_saved_page_reads_back_with_its_values_protocol_user_and_date()
        {
            DateTime exported = new DateTime(2026, 3, 1, 10, 30, 0, DateTimeKind.Utc);

            // The second argument is the page's older element name and the third its current one;
            // the saved element here uses the current name.
            DeserializedObj page = AbsAccessManager.Instance().DeserializeXml(SavePage("VehicleData", exported, Values), "userControlVehicleDataABS", "VehicleData");

            Assert.Equal("CAN", page.Protocol);
            Assert.Equal("VehicleData", page.PageName);
            Assert.Equal("jdoe", page.ModifiedUser);
            Assert.Equal(exported, page.ModifiedDate);
            Assert.Equal(new[] { "Wheelbase=2.55 (Wheel base)", "AbsMode=Race (ABS mode)" },
                page.DeserializedList.ConvertAll(p => p.Name + "=" + p.Value + " (" + p.Text + ")"));
        }

        [Fact]
        public void A_file_of_the_page_under_its_old_name_fits_and_one_of_another_page_does_not()
        {
            AbsAccessManager access = AbsAccessManager.Instance();
            DateTime exported = DateTime.UtcNow;

            // A page saved under its older element name still yields both parameters, while a page
            // element of any other name makes DeserializeXml return null.
            Assert.Equal(2, access.DeserializeXml(SavePage("userControlVehicleDataABS", exported, Values), "userControlVehicleDataABS", "VehicleData").DeserializedList.Count);
            Assert.Null(access.DeserializeXml(SavePage("Configuration", exported, Values), "userControlVehicleDataABS", "VehicleData"));
        }
    }
}
