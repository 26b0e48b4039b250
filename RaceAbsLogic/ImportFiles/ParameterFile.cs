using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using RaceAbsLogic.AbsAccess;
using RaceAbsModel.Utils;

namespace RaceAbsLogic.ImportFiles
{
    /// <summary>
    /// A parameter file of the program: for which protocol and by whom it was exported, when, with
    /// which comment, and the values of the pages' parameters (page, name, value). It is written as
    /// XML (the export) or as an Excel workbook with a "Header" and a "Parameters" sheet.
    /// </summary>
    internal class ParameterFile
    {
        /// <summary>The newest layout this program reads; a file of a newer one is not valid.</summary>
        internal const int CurrentFormat = 1;

        private const string RootName = "RaceAbsParameters";
        private const string HeaderSheet = "Header";
        private const string ParameterSheet = "Parameters";

        /// <summary>The connected protocol the file was exported from, as its name.</summary>
        public string Protocol { get; set; }

        /// <summary>The layout of the file.</summary>
        public int Format { get; set; } = CurrentFormat;

        /// <summary>The version of the program that exported the file.</summary>
        public string Version { get; set; }

        /// <summary>The Windows user who exported the file.</summary>
        public string CustomerName { get; set; }

        /// <summary>The owner of the licence the file was exported under.</summary>
        public string License { get; set; }

        /// <summary>The export's date, in UTC.</summary>
        public DateTime Date { get; set; }

        public string BuildName { get; set; }

        /// <summary>The bar code of the unit the file was exported from; names the delivery report.</summary>
        public string BarCode { get; set; }

        public string Comment { get; set; }

        /// <summary>The values: <see cref="Parameter.Namespace"/> is the page, a definition file's name without extension.</summary>
        public List<Parameter> Parameters { get; } = new List<Parameter>();

        /// <summary>The header as names and texts, in the order they are written.</summary>
        private IEnumerable<KeyValuePair<string, string>> HeaderFields()
        {
            yield return new KeyValuePair<string, string>("Protocol", Protocol);
            yield return new KeyValuePair<string, string>("Format", Format.ToString(CultureInfo.InvariantCulture));
            yield return new KeyValuePair<string, string>("Version", Version);
            yield return new KeyValuePair<string, string>("Customer", CustomerName);
            yield return new KeyValuePair<string, string>("License", License);
            yield return new KeyValuePair<string, string>("Date", Date.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
            yield return new KeyValuePair<string, string>("BuildName", BuildName);
            yield return new KeyValuePair<string, string>("BarCode", BarCode);
            yield return new KeyValuePair<string, string>("Comment", Comment);
        }

        private void SetHeaderField(string name, string value)
        {
            switch (name)
            {
                case "Protocol": Protocol = value; break;
                case "Format": Format = int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture); break;
                case "Version": Version = value; break;
                case "Customer": CustomerName = value; break;
                case "License": License = value; break;
                case "Date": Date = DateTimeUtils.ParseAndGiveDateTime(value); break;
                case "BuildName": BuildName = value; break;
                case "BarCode": BarCode = value; break;
                case "Comment": Comment = value; break;
            }
        }

        /// <summary>A file needs its protocol and a layout this program knows; a newer program's is refused.</summary>
        private ParameterFile Validated(string fileName)
        {
            if (string.IsNullOrEmpty(Protocol))
            {
                throw new InvalidDataException(fileName + " names no protocol.");
            }

            if (Format < 1 || Format > CurrentFormat)
            {
                throw new InvalidDataException(fileName + " has no layout this program reads (" + Format + ").");
            }

            return this;
        }

        #region XML

        /// <summary>
        /// Writes <c>&lt;RaceAbsParameters Protocol=.. Format=.. Version=.. Customer=.. License=..
        /// Date=.. BuildName=.. BarCode=.. Comment=..&gt;</c> with one
        /// <c>&lt;Parameter Page=.. Name=.. Value=.. /&gt;</c> per value.
        /// </summary>
        public void WriteXml(string fileName)
        {
            XElement root = new XElement(RootName);
            foreach (KeyValuePair<string, string> field in HeaderFields())
            {
                if (field.Value != null)
                {
                    root.SetAttributeValue(field.Key, field.Value);
                }
            }

            foreach (Parameter parameter in Parameters)
            {
                root.Add(new XElement("Parameter", new XAttribute("Page", parameter.Namespace),
                    new XAttribute("Name", parameter.Name), new XAttribute("Value", parameter.Value ?? string.Empty)));
            }

            new XDocument(root).Save(fileName);
        }

        /// <exception cref="InvalidDataException">The file is not a parameter file this program reads.</exception>
        /// <exception cref="XmlException">The file is not XML.</exception>
        public static ParameterFile ReadXml(string fileName)
        {
            XElement root = XDocument.Load(fileName).Root;
            if (root.Name != RootName)
            {
                throw new InvalidDataException(fileName + " is not a parameter file.");
            }

            ParameterFile file = new ParameterFile { Format = 0 };
            foreach (XAttribute attribute in root.Attributes())
            {
                file.SetHeaderField(attribute.Name.LocalName, attribute.Value);
            }

            foreach (XElement element in root.Elements("Parameter"))
            {
                file.Add((string)element.Attribute("Page"), (string)element.Attribute("Name"), (string)element.Attribute("Value"), fileName);
            }

            return file.Validated(fileName);
        }

        #endregion

        #region Excel

        /// <summary>
        /// Writes an Excel 97 workbook: the sheet "Header" with a field name and its text a row,
        /// the sheet "Parameters" with the titles Page, Name, Value and then a row per value.
        /// </summary>
        public void WriteXls(string fileName)
        {
            HSSFWorkbook book = new HSSFWorkbook();
            ISheet header = book.CreateSheet(HeaderSheet);
            foreach (KeyValuePair<string, string> field in HeaderFields())
            {
                AddRow(header, field.Key, field.Value ?? string.Empty);
            }

            ISheet values = book.CreateSheet(ParameterSheet);
            AddRow(values, "Page", "Name", "Value");
            foreach (Parameter parameter in Parameters)
            {
                AddRow(values, parameter.Namespace, parameter.Name, parameter.Value ?? string.Empty);
            }

            using (FileStream stream = File.Create(fileName))
            {
                book.Write(stream);
            }
        }

        /// <exception cref="InvalidDataException">The workbook lacks a sheet or a row is incomplete.</exception>
        public static ParameterFile ReadXls(string fileName)
        {
            IWorkbook book;
            using (FileStream stream = File.OpenRead(fileName))
            {
                book = new HSSFWorkbook(stream);
            }

            ISheet header = book.GetSheet(HeaderSheet);
            ISheet values = book.GetSheet(ParameterSheet);
            if (header == null || values == null)
            {
                throw new InvalidDataException(fileName + " lacks the sheet " + (header == null ? HeaderSheet : ParameterSheet) + ".");
            }

            ParameterFile file = new ParameterFile { Format = 0 };
            for (int i = header.FirstRowNum; i <= header.LastRowNum; i++)
            {
                IRow row = header.GetRow(i);
                if (row != null && !string.IsNullOrEmpty(Text(row, 0)) && !string.IsNullOrEmpty(Text(row, 1)))
                {
                    file.SetHeaderField(Text(row, 0), Text(row, 1));
                }
            }

            for (int i = values.FirstRowNum + 1; i <= values.LastRowNum; i++)
            {
                IRow row = values.GetRow(i);
                if (row != null)
                {
                    file.Add(Text(row, 0), Text(row, 1), Text(row, 2), fileName);
                }
            }

            return file.Validated(fileName);
        }

        private static void AddRow(ISheet sheet, params string[] texts)
        {
            IRow row = sheet.CreateRow(sheet.PhysicalNumberOfRows);
            for (int i = 0; i < texts.Length; i++)
            {
                row.CreateCell(i).SetCellValue(texts[i]);
            }
        }

        /// <summary>A cell's text; a number typed into the sheet by hand as invariant text.</summary>
        private static string Text(IRow row, int column)
        {
            ICell cell = row.GetCell(column);
            if (cell == null)
            {
                return null;
            }

            return cell.CellType == CellType.Numeric
                ? cell.NumericCellValue.ToString(CultureInfo.InvariantCulture)
                : cell.ToString();
        }

        #endregion

        private void Add(string page, string name, string value, string fileName)
        {
            if (string.IsNullOrEmpty(page) || string.IsNullOrEmpty(name) || value == null)
            {
                throw new InvalidDataException(fileName + " has a value without page, name or value.");
            }

            Parameters.Add(new Parameter { Namespace = page, Name = name, Value = value });
        }
    }
}
