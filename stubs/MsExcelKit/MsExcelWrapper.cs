// Stand-in for the Microsoft Excel wrapper: Excel cannot be had here. Called members only. It does the work on .xlsx
// workbooks through DocumentFormat.OpenXml; a binary .xls needs Excel and says so.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.MsWordInteropKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

namespace TELTATRO.MsExcelKit
{
    /// <summary>The order in which the cells are read: along the rows, or down the columns.</summary>
    public enum CellDirection { InrowsHorizontallTranslation, IncolumnsVerticalTranslation }

    public class MsExcelWrapper
    {
        private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private readonly Dictionary<string, string> mSettings;
        private OfficePackage<SpreadsheetDocument> mWorkbook;

        public MsExcelWrapper() : this(null) { }

        public MsExcelWrapper(Dictionary<string, string> settings)
        {
            mSettings = settings ?? new Dictionary<string, string>();
        }

        public static string GetStringForCellDirection(CellDirection direction) { return direction.ToString(); }

        private bool Setting(string name)
        {
            string value;
            return !mSettings.TryGetValue(name, out value) || !"False".Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        private CellDirection Direction
        {
            get
            {
                string value;
                CellDirection direction;
                return mSettings.TryGetValue("Direction", out value) && Enum.TryParse(value, out direction) ? direction : CellDirection.InrowsHorizontallTranslation;
            }
        }

        public void OpenWorkbook(IUrl url)
        {
            if (!url.HasExtensionIn("xlsx") && !url.RemoveExtension().HasExtensionIn("xlsx"))
                throw new NotSupportedException("Opening " + url.Name + " (not a .xlsx) needs Microsoft Excel, which is not installed.");
            mWorkbook = new OfficePackage<SpreadsheetDocument>(url, stream => SpreadsheetDocument.Open(stream, true));
        }

        private XDocument Part(OpenXmlPart part) { return mWorkbook.Part(part); }

        /// <summary>
        /// Gives each text cell (and sheet name, as the settings say) to replace: extracting, replace gets the unit's
        /// number and gives the marker to put in the cell, and the cells come back as units; restoring, replace gets
        /// the cell's text and gives the text to put there, in XML text form (empty to leave it).
        /// </summary>
        public IEnumerable<KeyValuePair<string, ITokenizedString>> FindFormattedRuns(bool restoring, Func<string, string> replace)
        {
            var units = new List<KeyValuePair<string, ITokenizedString>>();
            WorkbookPart book = mWorkbook.Package.WorkbookPart;
            XDocument workbook = Part(book);
            List<string> shared = book.SharedStringTablePart == null ? new List<string>()
                : Part(book.SharedStringTablePart).Root.Elements(S + "si").Select(si => String.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToList();
            Func<string, string, string> take = (text, type) =>
            {
                if (restoring)
                    return XmlNodeCreator.FromXmlText(replace(text));
                units.Add(new KeyValuePair<string, ITokenizedString>(type, TokenizedString.Create(XmlNodeCreator.ToXmlText(text))));
                return replace(units.Count.ToString(CultureInfo.InvariantCulture));
            };
            foreach (XElement sheet in workbook.Descendants(S + "sheet").ToList())
            {
                if (!Setting("includeHiddenWorksheet") && (string)sheet.Attribute("state") == "hidden")
                    continue;
                if (Setting("includeSheetLabels"))
                    Rename(sheet.Attribute("name"), take((string)sheet.Attribute("name"), "x-excel-sheet"));
                XDocument cells = Part(book.GetPartById((string)sheet.Attribute(R + "id")));
                foreach (XElement cell in Ordered(cells).Where(c => IsText(c)))
                {
                    string text = (string)cell.Attribute("t") == "s" ? shared[Int32.Parse(cell.Element(S + "v").Value)] : String.Concat(cell.Descendants(S + "t").Select(t => t.Value));
                    string replacement = take(text, "x-excel-cell");
                    if (String.IsNullOrEmpty(replacement))
                        continue;
                    cell.ReplaceNodes(new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), replacement)));
                    cell.SetAttributeValue("t", "inlineStr");
                }
            }
            return units;
        }

        /// <summary>Renames a sheet as Excel does: the formulas and defined names that name it take its new name.</summary>
        private void Rename(XAttribute name, string replacement)
        {
            if (String.IsNullOrEmpty(replacement))
                return;
            Regex reference = new Regex(@"(?<![\w.'])(?:'" + Regex.Escape(name.Value.Replace("'", "''")) + "'|" + Regex.Escape(name.Value) + ")!", RegexOptions.IgnoreCase);
            string renamed = "'" + replacement.Replace("'", "''") + "'!";
            WorkbookPart book = mWorkbook.Package.WorkbookPart;
            foreach (XElement formula in book.WorksheetParts.SelectMany(sheet => Part(sheet).Descendants(S + "f")).Concat(Part(book).Descendants(S + "definedName")))
                formula.Value = reference.Replace(formula.Value, m => renamed);
            name.Value = replacement;
        }

        /// <summary>Text cells: shared and inline strings, not numbers, and not formulas (whose results Excel computes).</summary>
        private bool IsText(XElement cell)
        {
            string type = (string)cell.Attribute("t");
            return (type == "s" || type == "inlineStr") && cell.Element(S + "f") == null
                && (Setting("includeHiddenRowAndColumn") || (string)cell.Parent.Attribute("hidden") != "1");
        }

        private IEnumerable<XElement> Ordered(XDocument sheet)
        {
            var cells = sheet.Descendants(S + "c").ToList();
            if (Direction == CellDirection.InrowsHorizontallTranslation)
                return cells;
            return cells.OrderBy(c => Column((string)c.Attribute("r"))).ThenBy(c => cells.IndexOf(c));
        }

        private static string Column(string reference)
        {
            string letters = new string((reference ?? String.Empty).TakeWhile(Char.IsLetter).ToArray());
            return letters.PadLeft(3);
        }

        public void CloseAndSave(IUrl url)
        {
            mWorkbook.SaveTo(url);
            mWorkbook = null;
        }
    }
}
