/*
 * Drives RtfConverter directly: Extract writes a skeleton and returns translation units, and
 * Restore with PostProcess rebuilds the RTF from a hand-written XLIFF. A second test checks that
 * each paragraph's unit ID appears in the skeleton, even when two paragraphs have the same text.
 */
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using Xunit;

namespace XliffKit.Tests
{
    public class RtfTests
    {
        /// <summary>
        /// A backslash before a newline ends a paragraph, and the {\b ...} group makes "Save" bold.
        /// The hex escape stays in the display string exactly as written.
        /// </summary>
        private const string Rtf = "{\\rtf1\\ansi\\ansicpg1252\\deff0{\\fonttbl{\\f0 Arial;}}\n\\f0\\fs20 First paragraph. Click {\\b Save} now.\\\n\\\nAnother paragraph. Caf\\'e9 menu.\n}";

        [Fact]
        public void RtfConverterExtractsParagraphsAndRestoresThem()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("doc.rtf", Rtf);
                var converter = new RtfConverter(original, "en", null);
                var units = converter.Extract(original, files.Url("doc.rtf.skl")).ToList();
                Assert.Equal(new[] { "First paragraph.", "Click Save now.", "Another paragraph.", "Caf\\'e9 menu." },
                    units.SelectMany(u => u.SegSource.Segments).Select(s => s.TokenizedString.DisplayString).ToArray());

                // a caller keeps the units in an XLIFF file, translated, and restores from it
                foreach (var unit in units)
                    for (int i = 0; i < unit.SegSource.Segments.Count; i++)
                        unit.Target[i].TokenizedString = i == 0 ? TELTATRO.TextUtilitiesKit.TokenizedString.Create("Übersetzt.") : unit.SegSource[i].TokenizedString;
                // The file name follows the name_language.ext.xlf pattern, so GetXliff(original,
                // "ar") finds it. The skl element points at the skeleton written by Extract.
                files.Write("doc_ar.rtf.xlf", "<xliff version=\"1.2\" xmlns=\"urn:oasis:names:tc:xliff:document:1.2\"><file original=\"doc.rtf\" source-language=\"en\" target-language=\"ar\" datatype=\"rtf\">"
                    + "<header><skl><external-file href=\"doc.rtf.skl\" /></skl></header><body>" + string.Concat(units.Select(u => u.ToXml().OuterXml)) + "</body></file></xliff>");
                XliffFile xliff = XliffFile.GetXliff(original, "ar");
                // Restore runs outside trial mode, as TestFiles.Restore also arranges.
                GlobalVariables.InTrial = false;
                converter.Restore(xliff, files.Url("doc.rtf.skl"), files.Url("out.rtf"));
                converter.PostProcess(files.Url("out.rtf"), "ar");
                Assert.Equal("{\\rtf1\\fbidis\\ansi\\ansicpg1256\\deff0{\\fonttbl{\\f0 Arial;}}\n\\f0\\fs20 \\u220?bersetzt. Click {\\b Save} now.\\\n\\\n\\u220?bersetzt. Caf\\'e9 menu.\n}\n",
                    files.Read("out.rtf"));
            }
        }

        [Fact]
        public void RtfParagraphsTakeAnIDEach()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("two.rtf", "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}\n\\f0 Same text.\\\n\\\n\\\n\\\nSame text.\\\n\\\nOne {\\b bold} end.\n}");
                var units = new RtfConverter(original, "en", null).Extract(original, files.Url("two.rtf.skl")).ToList();
                Assert.Equal(new[] { "Same text.", "Same text.", "One bold end." }, units.SelectMany(u => u.SegSource.Segments).Select(s => s.TokenizedString.DisplayString).ToArray());
                string skeleton = files.Read("two.rtf.skl");
                // StringFromID turns each numeric unit ID into the marker the skeleton holds, so
                // both "Same text." paragraphs must have distinct markers.
                Assert.All(units, u => Assert.Contains(TranslationUnit.StringFromID(int.Parse(u.ID)), skeleton));
            }
        }
    }
}
