/*
 * Tests the stylesheet path: content strings are extracted to XLIFF, translated and restored into
 * CSS, and the same sample is also parsed directly through CssStylesheet. The shared Css sample
 * mixes a comment, an @media block, escaped quotes, non-string content values, and quoted braces
 * and semicolons.
 */
using System.Linq;
using TELTATRO.CssKit;
using TELTATRO.XliffKit;
using Xunit;

namespace XliffKit.Tests
{
    public class CssTests
    {
        /// <summary>
        /// Only quoted content values are expected as sources. The content inside the leading
        /// comment, counter(item) and none yield nothing, while a semicolon inside the attribute
        /// selector and braces inside a string must not end a rule.
        /// </summary>
        private const string Css = "/* notes: content: \"not this\"; */\nh1::before { content: \"Chapter \"; color: red; }\n"
            + "@media print {\n  p.note::before { content: 'Note: it\\'s'; font-family: \"Times New Roman\"; }\n  ol li { content: counter(item); }\n}\n"
            + "a[title=\"x;y\"]::after { content: \"More { info }\" /* c */; }\nh2::after { content: \"End\"; content: none; }\n";

        [Fact]
        public void CssRoundTrip()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("styles.css", Css);
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                Assert.Equal(new[] { "Chapter", "Note: it's", "More { info }", "End" }, TestFiles.Sources(xliff));

                TestFiles.Translate(xliff, s => s.Replace("Chapter", "Chapitre").Replace("Note: it's", "Remarque : c'est").Replace("More", "Plus").Replace("End", "Fin"));
                // In the expected output, restored values are written in single quotes with any
                // inner apostrophe escaped, and the trailing space of "Chapter " stays outside the
                // segment. Every other character of the sheet is unchanged.
                Assert.Equal(Css.Replace("\"Chapter \"", "'Chapitre '").Replace("'Note: it\\'s'", "'Remarque : c\\'est'").Replace("\"More { info }\"", "'Plus { info }'").Replace("\"End\"", "'Fin'"),
                    files.Restore(original, "fr", "out.css"));
            }
        }

        [Fact]
        public void ParserSkipsCommentsAndEscapedQuotesAndNestedBlocks()
        {
            using (var files = new TestFiles())
            {
                var sheet = new CssStylesheet();
                sheet.Load(files.Write("s.css", Css), true);
                Assert.Equal(new[] { "h1::before", "p.note::before", "a[title=\"x;y\"]::after", "h2::after" },
                    sheet.TranslatableItems.Select(p => p.Key.Selector).ToArray());
                // An unclosed block makes Load throw InvalidDataException.
                Assert.Throws<System.IO.InvalidDataException>(() => sheet.Load(files.Write("bad.css", "p { content: 'x';"), true));
            }
        }
    }
}
