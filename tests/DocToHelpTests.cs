/*
 * Covers three DocToHelp-related pieces: which converter is chosen for a .d2h file, how
 * per-language XLIFF files are found in a folder tree, and how topic links are rewritten inside a
 * Word document. The last test builds a docx with the Open XML SDK, edits it through
 * AsposeWrapper, and reads it back to check both link forms.
 */
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using TELTATRO.CoreKit;
using TELTATRO.MsWordInteropKit;
using TELTATRO.XliffKit;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace XliffKit.Tests
{
    public class DocToHelpTests
    {
        [Fact]
        public void ProjectIsReadThroughTheAccessEngine()
        {
            using (var files = new TestFiles())
            {
                var project = files.Write("help.d2h", "not an Access database here");
                Assert.IsType<DocToHelpConverter>(Converter.GetConverterForFile(project, "en", "fr", null));
                // The extension selects the converter, but the content is not a readable project,
                // so extraction is expected to throw rather than return null.
                Assert.ThrowsAny<System.Exception>(() => XliffFile.GetXliff(project, "en", "fr", null));
            }
        }

        [Fact]
        public void ProjectXliffFilesAreFoundByTargetLanguage()
        {
            using (var files = new TestFiles())
            {
                Directory.CreateDirectory(Path.Combine(files.Folder, "Topics"));
                var topic = files.Write("Topics/intro.htm", "<html><body><p>Welcome here.</p></body></html>");
                XliffFile.GetXliff(topic, "en", "fr", null);
                XliffFile.GetXliff(topic, "en", "de", null);
                // After both extractions there are two .xlf files next to the topic. Each one is
                // reloaded with no language arguments, and filtering on TargetLanguage keeps only
                // the fr file.
                var french = new UrlList(FileSystem.Shared.CollectFiles(new Url(files.Folder), FileTreeOperation.ToBottom).FindFilesWithExtensionIn("xlf")
                    .Where(xlf => XliffFile.GetXliff(xlf).TargetLanguage == "fr"));
                // The target language is inserted before the original extension, so intro.htm with
                // fr becomes intro_fr.htm.xlf.
                Assert.Equal(files.Url("Topics/intro_fr.htm.xlf"), french.Single());
                // Removing .xlf gives intro_fr.htm, and GetUrlWithoutLanguage then gives back the
                // original topic URL.
                Assert.Equal(topic, french.Single().RemoveExtension().GetUrlWithoutLanguage());
            }
        }

        [Fact]
        public void WordLinksFollowRenamedTopics()
        {
            using (var files = new TestFiles())
            {
                string path = Path.Combine(files.Folder, "manual.docx");
                using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                {
                    // The paragraph holds the old title twice, once in a HYPERLINK field code and
                    // once as a hyperlink anchor, so a single mapping entry must update both.
                    doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(
                        new W.Run(new W.FieldCode(" HYPERLINK \"topic=Old Title\" ")), new W.Hyperlink(new W.Run(new W.Text("See"))) { Anchor = "Old Title" })));
                }
                var wrapper = new AsposeWrapper();
                wrapper.OpenCurrentDocument(new Url(path), false);
                wrapper.UpdateDocToHelpImageLinks(new System.Collections.Generic.Dictionary<string, string> { { "Old Title", "Neuer Titel" } });
                wrapper.SaveCurrentDocumentAs(new Url(path), MsWordWrapper.FileFormat.Docx);
                using (var doc = WordprocessingDocument.Open(path, false))
                {
                    Assert.Equal(" HYPERLINK \"topic=Neuer Titel\" ", doc.MainDocumentPart.Document.Descendants<W.FieldCode>().Single().Text);
                    Assert.Equal("Neuer Titel", doc.MainDocumentPart.Document.Descendants<W.Hyperlink>().Single().Anchor.Value);
                }
            }
        }
    }
}
