/*
 * Round-trips markup and project formats: each is extracted to XLIFF, translated by uppercasing or
 * a mapping, restored, and the output is checked as text or as parsed XML. Cases cover XHTML
 * topics with right-to-left targets and keyword terms, DITA topics and page layouts, a table of
 * Catapult-style project and list files, a multi-language strings file, a story XML that gets a
 * font for a Japanese target, image property files that carry a capture bitmap, and a project
 * whose variables hold RTF.
 */
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XliffKit;
using Xunit;

namespace XliffKit.Tests
{
    public class MarkupFormatsTests
    {
        [Fact]
        public void XhtmlTopicRoundTrip()
        {
            using (var files = new TestFiles())
            {
                // The sample mixes a head title, inline b and br, an image alt, a link title, and
                // a keyword element whose term holds two entries separated by a semicolon.
                var original = files.Write("topic.htm", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<html xmlns:TorbeTra=\"http://www.teltatro.com/Schemas/TorbeTra.xsd\">\n"
                    + "  <head><title>Topic title</title></head>\n  <body>\n    <p>Click <b>Save</b> now.<br />Then close it.</p>\n"
                    + "    <p><img src=\"a.png\" alt=\"A picture\" /> See <a href=\"m.htm\" title=\"More\">it</a>.</p>\n    <p><TorbeTra:keyword term=\"Saving;Fish &amp; chips\" />Keywords.</p>\n  </body>\n</html>\n");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "ar", null);
                // Attribute values come first, then element text in document order. The br splits
                // one paragraph into two segments, and the text after the image keeps its leading
                // space.
                Assert.Equal(new[] { "A picture", "More", "Topic title", "Click Save now.", "Then close it.", " See it.", "Keywords." }, TestFiles.Sources(xliff));

                TestFiles.Translate(xliff, TestFiles.Upper);
                string restored = files.Restore(original, "ar", "out.htm");
                // An ar target adds xml:lang and dir="rtl" to the root after its existing
                // namespace attribute.
                Assert.Contains("<html xmlns:TorbeTra=\"http://www.teltatro.com/Schemas/TorbeTra.xsd\" xml:lang=\"ar\" dir=\"rtl\">", restored);
                Assert.Contains("<p>CLICK <b>SAVE</b> NOW.<br />THEN CLOSE IT.</p>", restored);
                Assert.Contains("<img src=\"a.png\" alt=\"A PICTURE\" /> SEE <a href=\"m.htm\" title=\"MORE\">IT</a>.", restored);
                // Keyword terms are split on the semicolon into untranslatable units that keep the
                // &amp; entity, while the term attribute in the output is unchanged.
                Assert.Equal(new[] { "Saving", "Fish &amp; chips" }, xliff.UntranslatableUnits.SelectMany(u => u.SegSource.Segments).Select(seg => seg.TokenizedString.TaggedString).ToArray());
                Assert.Contains("term=\"Saving;Fish &amp; chips\"", restored);
                // The saved XLIFF must not contain an empty default namespace declaration.
                Assert.DoesNotContain("xmlns=\"\"", files.Read("topic_ar.htm.xlf"));

                var plain = files.Write("plain.htm", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head></head><body><p>Hello.</p></body></html>");
                TestFiles.Translate(XliffFile.GetXliff(plain, "en", "fr", null), TestFiles.Upper);
                Directory.CreateDirectory(Path.Combine(files.Folder, "Source"));
                // For this plain XHTML page restored into a Source subfolder, the output is
                // expected to contain a utf-8 charset content value.
                Assert.Contains("content=\"text/html;charset=utf-8\"", files.Restore(plain, "fr", "Source/plain.htm"));
            }
        }

        [Fact]
        public void DitaTopicAndPageLayout()
        {
            using (var files = new TestFiles())
            {
                var dita = files.Write("c.dita", "<?xml version=\"1.0\"?>\n<!DOCTYPE concept PUBLIC \"-//OASIS//DTD DITA Concept//EN\" \"concept.dtd\">\n"
                    + "<concept id=\"c\"><title>About cats</title><conbody><p>Cats purr <b>loudly</b>.</p></conbody></concept>");
                XliffFile xliff = XliffFile.GetXliff(dita, "en", "de", null);
                Assert.Equal(new[] { "About cats", "Cats purr loudly." }, TestFiles.Sources(xliff));
                TestFiles.Translate(xliff, TestFiles.Upper);
                // The restored file keeps its DOCTYPE, so XmlResolver is set to null to stop the
                // loader from fetching concept.dtd.
                var restored = new XmlDocument { XmlResolver = null };
                restored.LoadXml(files.Restore(dita, "de", "out.dita"));
                Assert.Equal("CATS PURR <b>LOUDLY</b>.", restored.SelectSingleNode("//p").InnerXml);

                var layout = files.Write("l.flpgl", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>Layout</title></head><body><p>Page <img src=\"x.png\" alt=\"Logo\" /></p></body></html>");
                // As in the topic, the img alt comes before the head title, and "Page " keeps the
                // space before the image.
                Assert.Equal(new[] { "Logo", "Layout", "Page " }, TestFiles.Sources(XliffFile.GetXliff(layout, "en", "de", null)));
            }
        }

        /// <summary>
        /// Each row gives a file name whose extension selects the format, the XML body, and the
        /// expected sources joined by |. The resx row shows that a data entry with a type attribute
        /// yields no source, and the concept map row yields a single Cats source.
        /// </summary>
        [Theory]
        [InlineData("toc.fltoc", "<CatapultToc><TocEntry Title=\"Start &amp; run\"><TocEntry Title=\"Install\" /></TocEntry></CatapultToc>", "Start & run|Install")]
        [InlineData("seq.flbrs", "<CatapultBrowseSequence><TocEntry Title=\"Step one\" /></CatapultBrowseSequence>", "Step one")]
        [InlineData("g.flglo", "<CatapultGlossary><GlossaryEntry><Terms><Term>Widget</Term></Terms><Definition>A small part.</Definition></GlossaryEntry></CatapultGlossary>", "Widget|A small part.")]
        [InlineData("v.flvar", "<CatapultVariableSet><Variable Name=\"Company\">Example Corp</Variable></CatapultVariableSet>", "Example Corp")]
        [InlineData("t.fltar", "<CatapultTarget><Variables><Variable Name=\"Title\">My help</Variable></Variables></CatapultTarget>", "My help")]
        [InlineData("s.flskn", "<CatapultSkin Title=\"Help window\"><HtmlHelpOptions Jump1Text=\"Home\" /><Property Name=\"LabelSearch\">Search</Property></CatapultSkin>", "Help window|Home|Search")]
        [InlineData("s.mcsyns", "<Synonyms><DirectionalSynonym From=\"car\" To=\"automobile\" /><SynonymGroup><Word>big</Word></SynonymGroup></Synonyms>", "car|automobile|big")]
        [InlineData("f.flsfs", "<SearchFilterSet><SearchFilter Name=\"Guides\" /></SearchFilterSet>", "Guides")]
        [InlineData("p.flali", "<CatapultAutoIndex><AutoIndexPhrase><Phrase>printer</Phrase><IndexTerm>Printers</IndexTerm></AutoIndexPhrase></CatapultAutoIndex>", "printer|Printers")]
        [InlineData("l.flixl", "<IndexLinkSet><IndexLink LinkType=\"see\" Term=\"Autos\" /></IndexLinkSet>", "Autos")]
        [InlineData("n.mcnews", "<News><Headline><Caption>New release</Caption><Body>Version two is out.</Body></Headline></News>", "New release|Version two is out.")]
        [InlineData("r.resx", "<root><data name=\"Hi\"><value>Hello there.</value></data><data name=\"I\" type=\"System.Drawing.Bitmap\"><value>AAAA</value></data></root>", "Hello there.")]
        [InlineData("m.liconceptmap", "<StringMap><Entry><Key>Cats</Key><NewValue>Cats</NewValue></Entry></StringMap>", "Cats")]
        public void FlareProjectAndListFilesRoundTrip(string name, string xml, string sources)
        {
            using (var files = new TestFiles())
            {
                // The XML declaration is added here, so the rows carry only the body.
                var original = files.Write(name, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + xml + "\n");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                Assert.Equal(sources.Split('|'), TestFiles.Sources(xliff));

                TestFiles.Translate(xliff, TestFiles.Upper);
                var restored = new XmlDocument();
                restored.LoadXml(files.Restore(original, "fr", "out." + name));
                foreach (string source in sources.Split('|'))
                    Assert.Contains(new XmlDocument().CreateTextNode(source.ToUpperInvariant()).OuterXml, restored.OuterXml);
            }
        }

        [Fact]
        public void StringsFileReadsItsExistingTranslations()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("app.mcstrings", "<Strings>\n<String Name=\"Open\"><Loc Language=\"en\">Open {0} files</Loc><Loc Language=\"fr\">Ouvrir {0} fichiers</Loc></String>\n"
                    + "<String Name=\"Close\"><Loc Language=\"en\">Close</Loc></String>\n<String Name=\"Bye\"><Loc Language=\"de\">Tschüss</Loc></String>\n<String Name=\"Hi\"><Loc Language=\"en\">Hello &lt;$user&gt;</Loc></String>\n</Strings>");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                // Sources come only from the en Loc, so Bye, which has none, is skipped.
                // Placeholders {0} and <$user> are removed from the source, and the spaces around
                // them remain.
                Assert.Equal(new[] { "Open  files", "Close", "Hello " }, TestFiles.Sources(xliff));
                // An existing fr Loc is taken as the target and marked Translated.
                Assert.Equal("Ouvrir {0} fichiers", xliff.TranslationUnits[0].Target[0].TokenizedString.TaggedString);
                Assert.Equal(SegmentStatus.Translated, xliff.TranslationUnits[0].Target[0].Status);

                TestFiles.Translate(xliff, s => s == "Close" ? "Fermer" : s);
                var restored = new XmlDocument();
                restored.LoadXml(files.Restore(original, "fr", "out.mcstrings"));
                Assert.Equal("Fermer", restored.SelectSingleNode("//String[@Name='Close']/Loc[@Language='fr']").InnerText);
                // Close receives a new fr Loc holding the translation, and Hello regains its
                // placeholder, read back by InnerText as <$user>.
                Assert.Equal("Hello <$user>", restored.SelectSingleNode("//String[@Name='Hi']/Loc[@Language='fr']").InnerText);
            }
        }

        [Fact]
        public void InDesignStoryTakesAFontForAComplexScript()
        {
            using (var files = new TestFiles())
            {
                // Two Content elements separated by Br give two segments.
                var original = files.Write("story.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<idPkg:Story xmlns:idPkg=\"http://ns.adobe.com/AdobeInDesign/idml/1.0/packaging\">\n"
                    + "<Story><ParagraphStyleRange><CharacterStyleRange><Content>First line.</Content><Br /><Content>Second line.</Content></CharacterStyleRange></ParagraphStyleRange></Story>\n</idPkg:Story>\n");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "ja", null);
                Assert.Equal(new[] { "First line.", "Second line." }, TestFiles.Sources(xliff));

                TestFiles.Translate(xliff, TestFiles.Upper);
                var restored = new XmlDocument();
                restored.LoadXml(files.Restore(original, "ja", "out.xml"));
                // For the ja target, an AppliedFont property is added under the
                // CharacterStyleRange.
                Assert.Equal("MS Mincho", restored.SelectSingleNode("//CharacterStyleRange/Properties/AppliedFont").InnerText);
                Assert.Equal("SECOND LINE.", restored.SelectNodes("//Content")[1].InnerText);
            }
        }

        [Fact]
        public void ImagePropertiesRestoreTheirCaptureBitmap()
        {
            using (var files = new TestFiles())
            {
                // A 3 by 2 PNG is written as shot.png and also embedded as base64 in the
                // OriginalImage of its .props file, beside a Bubble shape that holds text.
                using (var bitmap = new System.Drawing.Bitmap(3, 2))
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    File.WriteAllBytes(Path.Combine(files.Folder, "shot.png"), stream.ToArray());
                    files.Write("shot.png.props", "<fileProperties><Shape Type=\"Bubble\">Click the button.</Shape><ImageOverlay><OriginalImage>"
                        + System.Convert.ToBase64String(stream.ToArray()) + "</OriginalImage></ImageOverlay></fileProperties>");
                }
                // Extraction is requested for shot.png itself, and the text comes from the shape
                // in shot.png.props.
                XliffFile xliff = XliffFile.GetXliff(files.Url("shot.png"), "en", "fr", null);
                Assert.Equal(new[] { "Click the button." }, TestFiles.Sources(xliff));

                Directory.CreateDirectory(Path.Combine(files.Folder, "fr"));
                TestFiles.Translate(xliff, TestFiles.Upper);
                Assert.Contains("CLICK THE BUTTON.", files.Restore(files.Url("shot.png"), "fr", "fr/shot.png.props"));
                // Restoring the props into fr also writes fr/shot.png, which opens as an image 3
                // pixels wide, the width of the embedded bitmap.
                using (var restored = System.Drawing.Image.FromFile(Path.Combine(files.Folder, "fr/shot.png")))
                    Assert.Equal(3, restored.Width);

                var topic = files.Write("topic.props", "<fileProperties><Shape Type=\"Bubble\">A note.</Shape></fileProperties>");
                XliffFile.GetXliff(topic, "en", "fr", null);
                files.Restore(topic, "fr", "fr/topic.props");
                // Without an OriginalImage, restore writes no file named after the props file
                // minus its extension.
                Assert.False(File.Exists(Path.Combine(files.Folder, "fr/topic")));
            }
        }

        [Fact]
        public void MimicProjectKeepsRtfAsTags()
        {
            using (var files = new TestFiles())
            {
                // The Variable holds an RTF group whose font table and control words are kept out
                // of the text, so only Hello movie. becomes a source.
                var original = files.Write("movie.miprj", "<MimicProject><Section Title=\"Intro\" /><Variable Name=\"V\">{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\f0 Hello movie.}</Variable></MimicProject>");
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                // Sources are trimmed before comparison, and the RTF text comes before the section
                // title.
                Assert.Equal(new[] { "Hello movie.", "Intro" }, TestFiles.Sources(xliff).Select(s => s.Trim()).ToArray());
                TestFiles.Translate(xliff, TestFiles.Upper);
                Assert.Contains("<Variable Name=\"V\">{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}\\f0 HELLO MOVIE.}</Variable>", files.Restore(original, "fr", "out.miprj"));
            }
        }
    }
}
