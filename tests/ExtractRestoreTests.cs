/*
 * Round-trips several text formats: each is extracted to XLIFF, translated with the TestFiles
 * helper, restored to a new file, and compared with exact expected text. Cases cover plain text
 * with sentence splitting and a segment regex filter, Java properties with Unicode escaping, SQL
 * literals with doubled quotes, and generic XML with and without a filter document. A missing
 * input gives null.
 */
using System.Xml;
using TELTATRO.XliffKit;
using Xunit;

namespace XliffKit.Tests
{
    public class ExtractRestoreTests
    {
        [Fact]
        public void PlainTextRoundTrip()
        {
            using (var files = new TestFiles())
            {
                // Text is split after ., ? and !, and entities such as &copy; and &#36; stay
                // literal in the source rather than being decoded.
                string text = "Hello world. Is this split? Yes!\n\nA second paragraph & more &copy; &#36;5.\n";
                var original = files.Write("notes.txt", text);
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                Assert.Equal(new[] { "Hello world.", "Is this split?", "Yes!", "A second paragraph & more &copy; &#36;5." }, TestFiles.Sources(xliff));
                Assert.True(files.Url("notes_fr.txt.xlf").DoesFileExist());

                TestFiles.Translate(xliff, s => "[" + s + "]");
                // Restore replaces only segment text and keeps the spaces and the blank line
                // between segments.
                Assert.Equal("[Hello world.] [Is this split?] [Yes!]\n\n[A second paragraph & more &copy; &#36;5.]\n", files.Restore(original, "fr", "out.txt"));

                XliffFile.GetXliff(original, "fr").Restore(files.Url("trial.txt"));
                Assert.NotEqual(files.Read("out.txt"), files.Read("trial.txt"));
                // With the extra true argument, the restored output equals the original text
                // exactly.
                Assert.Equal(text, files.Restore(original, "fr", "source.txt", true));

                var filter = new XmlDocument();
                // segmentRegex keeps capture group 1 of each matching line. "title: Hello" gives
                // Hello, while "empty:" captures an empty string and produces no segment.
                filter.LoadXml("<TorbeTraFilter><settings><segments segmentRegex=\"^\\w+:(.*)$\" /></settings></TorbeTraFilter>");
                Assert.Equal(new[] { "Hello" }, TestFiles.Sources(XliffFile.GetXliff(files.Write("keys.txt", "title: Hello\nempty:\n"), "en", "fr", filter)));
            }
        }

        [Fact]
        public void JavaPropertiesRoundTrip()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("app.properties", "# greeting\ngreeting=Hello there.\nfarewell = Good bye.\n");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "de", null);
                Assert.Equal(new[] { "Hello there.", "Good bye." }, TestFiles.Sources(xliff));
                // The first segment carries "greeting" as its comment, a value that both the #
                // line and the key supply here.
                Assert.Equal("greeting", xliff.TranslationUnits[0].SegSource[0].Comment);

                TestFiles.Translate(xliff, s => s == "Hello there." ? "Cześć." : "Żegnaj.");
                Assert.Equal("# greeting\ngreeting=Cze\\u015B\\u0107.\nfarewell = \\u017Begnaj.\n", files.Restore(original, "de", "out.properties"));
            }
        }

        [Fact]
        public void SqlRoundTrip()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("data.sql", "INSERT INTO t VALUES ('It''s here', 'Plain text');\n");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                // A doubled quote inside a SQL literal is read as one apostrophe, and is doubled
                // again on restore, so C'est becomes C''est.
                Assert.Equal(new[] { "It's here", "Plain text" }, TestFiles.Sources(xliff));

                TestFiles.Translate(xliff, s => s == "It's here" ? "C'est ici" : "Texte");
                Assert.Equal("INSERT INTO t VALUES ('C''est ici', 'Texte');\n", files.Restore(original, "fr", "out.sql"));
            }
        }

        [Fact]
        public void AnyXmlWithoutFilterKeepsInlineTags()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("doc.xml", "<doc>\n  <title>The <b>first</b> title</title>\n  <p>One. Two.</p>\n</doc>\n");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                // Without a filter, the inline b tag stays inside the title segment, while the p
                // text splits into two sentences.
                Assert.Equal(new[] { "The first title", "One.", "Two." }, TestFiles.Sources(xliff));

                TestFiles.Translate(xliff, s => s.Replace("first", "premier").Replace("title", "titre").Replace("One", "Un").Replace("Two", "Deux"));
                // Restore adds xml:lang with the target language to the root and keeps the
                // original whitespace.
                Assert.Equal("<doc xml:lang=\"fr\">\n  <title>The <b>premier</b> titre</title>\n  <p>Un. Deux.</p>\n</doc>\n", files.Restore(original, "fr", "out.xml"));
            }
        }

        [Fact]
        public void AnyXmlFilterChoosesElementsAndAttributes()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("doc.xml", "<!DOCTYPE doc [\n\n<!ELEMENT doc ANY>\n]>\n<doc><title>Title</title><note>Skip <code><title>me</title></code></note><img alt=\"A picture\" /></doc>");
                var filter = new XmlDocument();
                filter.LoadXml("<TorbeTraFilter><settings><nodes>"
                    + "<node name=\"title\" translatableTag=\"true\"><nodeAttributes /></node>"
                    + "<node name=\"img\" translatableTag=\"false\"><nodeAttributes><nodeAttribute attributeName=\"alt\" attributeTranslatable=\"true\" /></nodeAttributes></node>"
                    + "<node name=\"note\" translatableTag=\"false\" /><node name=\"code\" translatableTag=\"false\"><nodeAttributes /></node>"
                    + "</nodes></settings></TorbeTraFilter>");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", filter);
                // Only title text and the img alt are translatable. The title nested in code
                // inside note is skipped, and attribute text comes before element text in the
                // sources.
                Assert.Equal(new[] { "A picture", "Title" }, TestFiles.Sources(xliff));
                TestFiles.Translate(xliff, TestFiles.Upper);
                // The internal DOCTYPE subset, blank line included, is written back unchanged.
                Assert.Contains("<!DOCTYPE doc [\n\n<!ELEMENT doc ANY>\n]>\n", files.Restore(original, "fr", "out.xml"));

                filter.LoadXml("<TorbeTraFilter><settings><nodes><node name=\"title\" translatableTag=\"true\"><nodeAttributes /></node>"
                    + "<node name=\"b\" inline=\"true\"><nodeAttributes><nodeAttribute attributeName=\"class\"><exclude values=\"x\" /></nodeAttribute></nodeAttributes></node></nodes></settings></TorbeTraFilter>");
                // With b marked inline and its class k not among the excluded values, the bold
                // word is left out of the source, leaving the two spaces that surrounded it.
                Assert.Equal(new[] { "Title  end" }, TestFiles.Sources(XliffFile.GetXliff(files.Write("b.xml", "<doc><title>Title <b class=\"k\">bold</b> end</title></doc>"), "en", "fr", filter)));
            }
        }

        [Fact]
        public void MissingFileGivesNoXliff()
        {
            using (var files = new TestFiles())
            {
                Assert.Null(XliffFile.GetXliff(files.Url("absent.txt"), "en", "fr", null));
            }
        }
    }
}
