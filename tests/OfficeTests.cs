/*
 * Builds small word-processing, presentation and spreadsheet packages with the Open XML SDK,
 * extracts each into XLIFF, translates it with the TestFiles helpers and restores a target file,
 * then reopens the output to check text, formatting, language marks and structure. Each round trip
 * runs in a fixed order: create the source, call GetXliff, check the segment sources, call
 * Translate (which saves the XLIFF), call Restore, then inspect. Flat single-XML packages are also
 * round-tripped. Legacy binary files and 2003-style XML are only checked for the exception they
 * raise.
 */
using System.IO;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using TELTATRO.XliffKit;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;
using P = DocumentFormat.OpenXml.Presentation;
using D = DocumentFormat.OpenXml.Drawing;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace XliffKit.Tests
{
    public class OfficeTests
    {
        /// <summary>
        /// Builds one run whose properties carry the requested bold, italic and hidden marks. The
        /// properties element is always present, even when it is empty.
        /// </summary>
        private static W.Run Run(string text, bool bold = false, bool italic = false, bool hidden = false)
        {
            var props = new W.RunProperties();
            if (bold) props.Append(new W.Bold());
            if (italic) props.Append(new W.Italic());
            // Vanish is the run property for hidden text. It is what the hiddenText filter setting
            // acts on in the second test.
            if (hidden) props.Append(new W.Vanish());
            // Preserve keeps spaces at the edges of a run, such as the one in "Hello ", in the
            // saved XML, so the adjacent runs still join into readable sentences.
            return new W.Run(props, new W.Text(text) { Space = SpaceProcessingModeValues.Preserve });
        }

        /// <summary>
        /// Writes the shared test document: four body paragraphs covering bold and italic runs, a
        /// tab plus a line break, hidden text, and a hyperlink followed by a footnote reference,
        /// plus a footnotes part and an empty settings part. Returns the file path.
        /// </summary>
        private static string Docx(TestFiles files, string name)
        {
            string path = Path.Combine(files.Folder, name);
            using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                main.Document = new W.Document(new W.Body(
                    new W.Paragraph(Run("Hello "), Run("world", bold: true), Run(". Then "), Run("more", italic: true), Run(".")),
                    new W.Paragraph(Run("Tab"), new W.Run(new W.TabChar()), Run("here"), new W.Run(new W.Break()), Run("Line two.")),
                    new W.Paragraph(Run("Shown."), Run("Hidden.", hidden: true)),
                    new W.Paragraph(Run("Visit "), new W.Hyperlink(Run("our site")) { Id = "rId9" }, Run(" for details. See the note."), new W.Run(new W.FootnoteReference { Id = 1 }), Run(" Ask Bob."))));
                // The relationship id must equal the Hyperlink Id set above, "rId9", or the
                // hyperlink would point at no relationship.
                main.AddHyperlinkRelationship(new System.Uri("http://example.com/"), true, "rId9");
                // Footnote Id 1 matches the FootnoteReference Id in the fourth paragraph. Its text
                // is extracted as the last unit.
                main.AddNewPart<FootnotesPart>().Footnotes = new W.Footnotes(new W.Footnote(new W.Paragraph(new W.Run(new W.FootnoteReferenceMark()), Run(" Footnote text here."))) { Id = 1 });
                // The settings part starts empty, so the UpdateFieldsOnOpen flag checked after
                // restore can only come from the restore step.
                main.AddNewPart<DocumentSettingsPart>().Settings = new W.Settings();
            }
            return path;
        }

        /// <summary>
        /// Returns the inner text of each top-level body paragraph, reading the file without write
        /// access. Footnote text is not included because it lives in a separate part.
        /// </summary>
        private static string[] Paragraphs(string path)
        {
            using (var doc = WordprocessingDocument.Open(path, false))
                return doc.MainDocumentPart.Document.Body.Elements<W.Paragraph>().Select(p => p.InnerText).ToArray();
        }

        /// <summary>
        /// Default extraction with a null filter. Paragraphs are split into sentences, tabs and
        /// line breaks stay inside their segment, hidden text is included, and footnotes come last.
        /// </summary>
        [Fact]
        public void WordDocumentRoundTrip()
        {
            using (var files = new TestFiles())
            {
                var original = new TELTATRO.CoreKit.Url(Docx(files, "doc.docx"));
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                // For example, "Tab", tab, "here", break, "Line two." reads as the single source
                // "TabhereLine two." because neither the tab nor the break adds display text. The
                // footnote mark keeps "See the note. Ask Bob." as one segment.
                Assert.Equal(new[] { "Hello world.", "Then more.", "TabhereLine two.", "Shown.Hidden.", "Visit our site for details.", "See the note. Ask Bob.", "Footnote text here." }, TestFiles.Sources(xliff));
                // In tagged form, the bold run becomes a span with b="1" around its text.
                Assert.Equal("Hello <span b=\"1\">world</span>.", xliff.TranslationUnits[0].SegSource[0].TokenizedString.TaggedString);

                TestFiles.Translate(xliff, TestFiles.Upper);
                files.Restore(original, "fr", "out.docx");
                string restored = Path.Combine(files.Folder, "out.docx");
                // Restored segments of one paragraph are joined with their spaces, so two segments
                // give "HELLO WORLD. THEN MORE.". There are four body paragraphs because the
                // footnote stays in its own part.
                Assert.Equal(new[] { "HELLO WORLD. THEN MORE.", "TABHERELINE TWO.", "SHOWN.HIDDEN.", "VISIT OUR SITE FOR DETAILS. SEE THE NOTE. ASK BOB." }, Paragraphs(restored));
                using (var doc = WordprocessingDocument.Open(restored, false))
                {
                    // Single asserts that the bold span came back as exactly one bold run. It must
                    // also carry the target language "fr".
                    var bold = doc.MainDocumentPart.Document.Body.Descendants<W.Run>().Single(r => r.RunProperties?.Bold != null);
                    Assert.Equal("WORLD", bold.InnerText);
                    Assert.Equal("fr", bold.RunProperties.Languages.Val.Value);
                    Assert.True(doc.MainDocumentPart.DocumentSettingsPart.Settings.Elements<W.UpdateFieldsOnOpen>().Single().Val.Value);
                    var second = doc.MainDocumentPart.Document.Body.Elements<W.Paragraph>().ElementAt(1);
                    Assert.Single(second.Descendants<W.TabChar>());
                    Assert.Single(second.Descendants<W.Break>());
                    Assert.Equal("OUR SITE", doc.MainDocumentPart.Document.Descendants<W.Hyperlink>().Single().InnerText);
                    // Parent is the run that holds the footnote reference. Its neighbours show
                    // whether the translated text kept its place on both sides of the mark.
                    var mark = doc.MainDocumentPart.Document.Descendants<W.FootnoteReference>().Single().Parent;
                    Assert.EndsWith("SEE THE NOTE.", mark.PreviousSibling().InnerText);
                    Assert.Equal(" ASK BOB.", mark.NextSibling().InnerText);
                    Assert.Equal(" FOOTNOTE TEXT HERE.", doc.MainDocumentPart.FootnotesPart.Footnotes.InnerText);
                }
            }
        }

        /// <summary>
        /// Same document, but with a filter: soft breaks end a segment, hidden text is dropped, and
        /// minor formatting is not kept.
        /// </summary>
        [Fact]
        public void WordFilterSplitsAtLineBreaksAndLeavesHiddenText()
        {
            using (var files = new TestFiles())
            {
                var filter = new XmlDocument();
                filter.LoadXml("<TorbeTraFilter><settings><segmenting softBreak=\"Insert tag and create new segment\" tab=\"Insert tag\" />"
                    + "<content comments=\"true\" hiddenText=\"false\" index=\"true\" footnote=\"true\" /><style includeMinorFormatting=\"false\" /></settings></TorbeTraFilter>");
                XliffFile xliff = XliffFile.GetXliff(new TELTATRO.CoreKit.Url(Docx(files, "doc.docx")), "en", "fr", filter);
                // Compared with the default test, "TabhereLine two." splits into "Tabhere" and
                // "Line two.", and "Hidden." disappears.
                Assert.Equal(new[] { "Hello world.", "Then more.", "Tabhere", "Line two.", "Shown.", "Visit our site for details.", "See the note. Ask Bob.", "Footnote text here." }, TestFiles.Sources(xliff));
                // A binary .doc cannot be read directly. The exception message has to name the
                // word-processing application needed to convert it.
                Assert.Contains("Microsoft Word", Assert.ThrowsAny<System.Exception>(() => XliffFile.GetXliff(files.Write("old.doc", "binary"), "en", "fr", null)).Message);
            }
        }
    
        /// <summary>
        /// ToFlatOpcString stores the whole package as one XML document. That document is extracted
        /// and restored like a .docx. Word 2003 XML, detected by its wordml namespace, only raises
        /// an exception.
        /// </summary>
        [Fact]
        public void Word2007XmlIsAFlatPackageAndWord2003XmlNeedsWord()
        {
            using (var files = new TestFiles())
            {
                string flat;
                using (var doc = WordprocessingDocument.Open(Docx(files, "doc.docx"), false))
                    flat = doc.ToFlatOpcString();
                var original = files.Write("doc.xml", flat);
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                Assert.Equal("Hello world.", TestFiles.Sources(xliff).First());
                TestFiles.Translate(xliff, TestFiles.Upper);
                System.Xml.Linq.XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                var restored = System.Xml.Linq.XDocument.Parse(files.Restore(original, "fr", "out.xml"));
                // Joins every w:t text of the first restored paragraph, because the sentence spans
                // several runs.
                Assert.Equal("HELLO WORLD. THEN MORE.", string.Concat(restored.Descendants(w + "p").First().Descendants(w + "t").Select(t => t.Value)));

                var word2003 = files.Write("old.xml", "<?xml version=\"1.0\"?>\n<?mso-application progid=\"Word.Document\"?>\n<w:wordDocument xmlns:w=\"http://schemas.microsoft.com/office/word/2003/wordml\"><w:body><w:p><w:r><w:t>Old.</w:t></w:r></w:p></w:body></w:wordDocument>");
                Assert.Contains("Microsoft Word", Assert.ThrowsAny<System.Exception>(() => XliffFile.GetXliff(word2003, "en", "fr", null)).Message);
            }
        }

        /// <summary>
        /// Builds a text-box shape whose text body lists BodyProperties and ListStyle before the
        /// paragraphs. This is the element order the presentation schema expects in a text body.
        /// </summary>
        private static P.Shape TextBox(params D.Paragraph[] paragraphs)
        {
            return new P.Shape(new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Text" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.ShapeProperties(), new P.TextBody(new OpenXmlElement[] { new D.BodyProperties(), new D.ListStyle() }.Concat(paragraphs)));
        }

        private static D.Run PptRun(string text, bool bold = false)
        {
            // Bold is left null rather than false when not requested, so only the bold run has the
            // attribute. The restore check relies on that.
            return new D.Run(new D.RunProperties { Language = "en-US", Bold = bold ? true : (bool?)null }, new D.Text(text));
        }

        /// <summary>
        /// Two slides, the first with a bold run. The target "ar" tests that language and
        /// right-to-left marks are added on restore.
        /// </summary>
        [Fact]
        public void PowerPointPresentationRoundTrip()
        {
            using (var files = new TestFiles())
            {
                string path = Path.Combine(files.Folder, "talk.pptx");
                using (var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
                {
                    var presentation = doc.AddPresentationPart();
                    presentation.Presentation = new P.Presentation(new P.SlideIdList());
                    // Slide ids begin at 256, the lowest value the presentation schema allows.
                    // Each slide then takes the next id.
                    uint id = 256;
                    foreach (var box in new[] { TextBox(new D.Paragraph(PptRun("First "), PptRun("slide", true), PptRun("."))), TextBox(new D.Paragraph(PptRun("Second slide.")), new D.Paragraph(PptRun("More text."))) })
                    {
                        var slide = presentation.AddNewPart<SlidePart>();
                        slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" }, new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()), new P.GroupShapeProperties(), box)));
                        // The id list fixes slide order. The check below reads slides through this
                        // list rather than through SlideParts.
                        presentation.Presentation.SlideIdList.Append(new P.SlideId { Id = id++, RelationshipId = presentation.GetIdOfPart(slide) });
                    }
                }
                var original = new TELTATRO.CoreKit.Url(path);
                XliffFile xliff = XliffFile.GetXliff(original, "en", "ar", null);
                Assert.Equal(new[] { "First slide.", "Second slide.", "More text." }, TestFiles.Sources(xliff));

                TestFiles.Translate(xliff, TestFiles.Upper);
                files.Restore(original, "ar", "out.pptx");
                using (var doc = PresentationDocument.Open(Path.Combine(files.Folder, "out.pptx"), false))
                {
                    var runs = doc.PresentationPart.SlideParts.SelectMany(s => s.Slide.Descendants<D.Run>()).ToList();
                    // Concatenates slide text in id-list order, so the translated sentences must
                    // appear slide by slide: "FIRST SLIDE." then "SECOND SLIDE.MORE TEXT.".
                    Assert.Equal("FIRST SLIDE.SECOND SLIDE.MORE TEXT.", string.Concat(doc.PresentationPart.Presentation.SlideIdList.Elements<P.SlideId>().Select(i => ((SlidePart)doc.PresentationPart.GetPartById(i.RelationshipId)).Slide.InnerText)));
                    Assert.Equal("SLIDE", runs.Single(r => r.RunProperties.Bold != null && r.RunProperties.Bold.Value).InnerText);
                    Assert.All(runs, r => Assert.Equal("ar", r.RunProperties.Language.Value));
                    // Every paragraph must be marked right-to-left, including those that had no
                    // paragraph properties before.
                    Assert.All(doc.PresentationPart.SlideParts.SelectMany(s => s.Slide.Descendants<D.Paragraph>()), p => Assert.True(p.ParagraphProperties.RightToLeft.Value));
                }
            }
        }

        /// <summary>
        /// Flat presentation XML needs no application. A binary .ppt throws NotSupportedException
        /// unless an XML copy named after it with ".xml" appended sits beside it; in that case
        /// GetXliff on the .ppt reads the copy.
        /// </summary>
        [Fact]
        public void PowerPoint2007XmlNeedsNoPowerPointAndPptTakesItsXmlCopy()
        {
            using (var files = new TestFiles())
            {
                string xml = "<?xml version=\"1.0\"?>\n<?mso-application progid=\"PowerPoint.Show\"?>\n<pkg:package xmlns:pkg=\"http://schemas.microsoft.com/office/2006/xmlPackage\">"
                    + "<pkg:part pkg:name=\"/ppt/slides/slide1.xml\"><pkg:xmlData><p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
                    + "<p:cSld><p:spTree><p:sp><p:txBody><a:p><a:r><a:t>Hello slide.</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld></pkg:xmlData></pkg:part></pkg:package>\n";
                var flat = files.Write("talk.xml", xml);
                XliffFile xliff = XliffFile.GetXliff(flat, "en", "fr", null);
                Assert.Equal(new[] { "Hello slide." }, TestFiles.Sources(xliff));
                TestFiles.Translate(xliff, TestFiles.Upper);
                // Upper leaves tags alone, so only the slide text is upper-cased inside a:t.
                Assert.Contains("<a:t>HELLO SLIDE.</a:t>", files.Restore(flat, "fr", "out.xml"));

                Assert.Throws<System.NotSupportedException>(() => XliffFile.GetXliff(files.Write("old.ppt", "binary"), "en", "fr", null));
                files.Write("old.ppt.xml", xml);
                Assert.Equal(new[] { "Hello slide." }, TestFiles.Sources(XliffFile.GetXliff(files.Url("old.ppt"), "en", "fr", null)));
            }
        }

        /// <summary>
        /// Two sheets, one row each. Cell A1 is a shared string and B1 is a number in the first
        /// sheet and a formula pointing at Sheet1 in the second. Only text cells and, with this
        /// filter, sheet names become segments.
        /// </summary>
        [Fact]
        public void ExcelWorkbookRoundTripTakesOnlyTextCells()
        {
            using (var files = new TestFiles())
            {
                string path = Path.Combine(files.Folder, "book.xlsx");
                using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
                {
                    var book = doc.AddWorkbookPart();
                    book.Workbook = new S.Workbook(new S.Sheets());
                    var shared = book.AddNewPart<SharedStringTablePart>();
                    // Shared string indexes 0 and 1 are the CellValue texts of the two A1 cells
                    // below.
                    shared.SharedStringTable = new S.SharedStringTable(new S.SharedStringItem(new S.Text("Price")), new S.SharedStringItem(new S.Text("Total & tax")));
                    uint sheetId = 1;
                    foreach (var row in new[] { new S.Row(new S.Cell { CellReference = "A1", DataType = S.CellValues.SharedString, CellValue = new S.CellValue("0") }, new S.Cell { CellReference = "B1", CellValue = new S.CellValue("42") }),
                                                new S.Row(new S.Cell { CellReference = "A1", DataType = S.CellValues.SharedString, CellValue = new S.CellValue("1") }, new S.Cell { CellReference = "B1", CellFormula = new S.CellFormula("Sheet1!B1+1"), CellValue = new S.CellValue("43") }) })
                    {
                        var sheet = book.AddNewPart<WorksheetPart>();
                        sheet.Worksheet = new S.Worksheet(new S.SheetData(row));
                        // SheetId is read before the post-increment, so the names come out
                        // "Sheet1" and "Sheet2" with ids 1 and 2.
                        book.Workbook.Sheets.Append(new S.Sheet { Id = book.GetIdOfPart(sheet), SheetId = sheetId, Name = "Sheet" + sheetId++ });
                    }
                }
                var original = new TELTATRO.CoreKit.Url(path);
                var filter = new XmlDocument();
                // includeSheetLabels adds each sheet name as a segment ahead of that sheet's
                // cells, which gives the order asserted next.
                filter.LoadXml("<TorbeTraFilter><settings><translationDirection Direction=\"InrowsHorizontallTranslation\" /><Sheet includeSheetLabels=\"true\" /></settings></TorbeTraFilter>");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "de", filter);
                Assert.Equal(new[] { "Sheet1", "Price", "Sheet2", "Total & tax" }, TestFiles.Sources(xliff));

                // Translate passes and expects XLIFF text, so the ampersand has to be written as
                // &amp;, which restores to a plain "&".
                TestFiles.Translate(xliff, s => s == "Price" ? "Preis" : s == "Sheet1" ? "Daten" : s == "Sheet2" ? "Summe" : "Summe &amp; Steuer");
                files.Restore(original, "de", "out.xlsx");
                using (var doc = SpreadsheetDocument.Open(Path.Combine(files.Folder, "out.xlsx"), false))
                {
                    var cells = doc.WorkbookPart.WorksheetParts.SelectMany(w => w.Worksheet.Descendants<S.Cell>()).ToList();
                    // The translations are read from the cells' own inner text, sorted because
                    // sheet enumeration order is not fixed.
                    Assert.Equal(new[] { "Preis", "Summe & Steuer" }, cells.Where(c => c.DataType != null).Select(c => c.InnerText).OrderBy(t => t).ToArray());
                    // Inner text joins formula and cached value. "'Daten'!B1+1" followed by "43"
                    // shows that the sheet rename reached the formula, quoted, while the numbers
                    // stayed untranslated.
                    Assert.Equal(new[] { "42", "'Daten'!B1+143" }, cells.Where(c => c.DataType == null).Select(c => c.InnerText).ToArray());
                    Assert.Equal(new[] { "Daten", "Summe" }, doc.WorkbookPart.Workbook.Sheets.Elements<S.Sheet>().Select(s => s.Name.Value).ToArray());
                }

                // A binary .xls throws, and its message names the spreadsheet application needed.
                Assert.Contains("Microsoft Excel", Assert.ThrowsAny<System.Exception>(() => XliffFile.GetXliff(files.Write("old.xls", "binary"), "en", "de", null)).Message);
            }
        }
    }
}
