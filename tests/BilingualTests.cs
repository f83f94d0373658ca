/*
 * Checks that TXML, TTX and SDLXLIFF files go into an XliffFile and come back out. Each test
 * writes a small file through a disposable TestFiles and reads it with XliffFile.GetXliff for a
 * source and target language. It then checks the tag-free source texts and the statuses taken from
 * the file's own markers, translates by plain string replacement, and restores a new file whose
 * targets are read back as XML. Inline tags (ut, g) must come back around the translated words,
 * and the last test pins down the status rules of TXML and TTX on their own.
 */
using System.Linq;
using System.Xml;
using TELTATRO.XliffKit;
using Xunit;

namespace XliffKit.Tests
{
    public class BilingualTests
    {
        /// <summary>
        /// Each of the four segments covers a different target case: translated and modified,
        /// tagged with no target, an empty target, and no target after a revisions element.
        /// </summary>
        [Fact]
        public void TxmlRoundTrip()
        {
            using (var files = new TestFiles())
            {
                var original = files.Write("doc.txml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<txml locale=\"en\" targetlocale=\"fr\" version=\"1.0\">\n<translatable blockId=\"1\">\n"
                    + "<segment segmentId=\"1\" modified=\"true\">\n<source>Hello world.</source>\n<target>Bonjour le monde.</target>\n</segment>\n"
                    + "<segment segmentId=\"2\">\n<source>Click <ut type=\"start\">&lt;b&gt;</ut>here<ut type=\"end\">&lt;/b&gt;</ut> now.</source>\n</segment>\n"
                    + "<segment segmentId=\"3\">\n<source>Empty target.</source>\n<target></target>\n</segment>\n<segment segmentId=\"4\"><revisions /><source>No layout.</source></segment>\n</translatable>\n</txml>\n");
                // The XliffFile's languages are passed explicitly; the file's own locale and
                // targetlocale attributes are checked separately through GetDefaultTargetLanguage
                // below.
                XliffFile xliff = XliffFile.GetXliff(original, "en", "fr", null);
                Assert.Equal(new[] { "Hello world.", "Click here now.", "Empty target.", "No layout." }, TestFiles.Sources(xliff));
                var units = xliff.TranslationUnits;
                Assert.Equal("Bonjour le monde.", units[0].Target[0].TokenizedString.DisplayString);
                // A segment with modified="true" and an existing target is expected to read as
                // Accepted.
                Assert.Equal(SegmentStatus.Accepted, units[0].Target[0].Status);
                // An empty target element counts as untranslated, just as a missing one does.
                Assert.Equal(SegmentStatus.Untranslated, units[2].Target[0].Status);

                // The replacements are applied to each source text, so "Click here now." becomes
                // "Cliquez ici maintenant." while the ut tags stay where they were.
                TestFiles.Translate(xliff, s => s.Replace("Hello world.", "Bonjour le monde.").Replace("Click", "Cliquez").Replace("here", "ici").Replace("now", "maintenant").Replace("Empty target", "Cible vide").Replace("No layout", "Sans mise en page"));
                var restored = new XmlDocument();
                restored.LoadXml(files.Restore(original, "fr", "out.txml"));
                var targets = restored.SelectNodes("//segment/target");
                // Four targets means a target element is written even for the segments that had
                // none (the second and fourth).
                Assert.Equal(4, targets.Count);
                Assert.Equal("Bonjour le monde.", targets[0].InnerXml);
                Assert.Equal("Cliquez <ut type=\"start\">&lt;b&gt;</ut>ici<ut type=\"end\">&lt;/b&gt;</ut> maintenant.", targets[1].InnerXml);
                Assert.Equal("Cible vide.", targets[2].InnerXml);
                Assert.Equal("Sans mise en page.", targets[3].InnerXml);
                // The modified flag on the first segment must survive the restore unchanged.
                Assert.Equal("true", restored.SelectNodes("//segment")[0].Attributes["modified"].Value);
                Assert.Equal("fr", TXMLConverter.GetDefaultTargetLanguage(original));
                // Without a targetlocale attribute, no default target language is found and the
                // result is null.
                Assert.Null(TXMLConverter.GetDefaultTargetLanguage(files.Write("mono.txml", "<txml locale=\"en\"><segment><source>Hi.</source></segment></txml>")));
            }
        }
    
        [Fact]
        public void TtxRoundTrip()
        {
            using (var files = new TestFiles())
            {
                // The languages come from FrontMatter/UserSettings in upper case, while GetXliff
                // below is given lower case, so the match must not depend on case.
                var original = files.Write("doc.ttx", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<TRADOStag Version=\"2.0\"><FrontMatter><UserSettings SourceLanguage=\"EN-US\" TargetLanguage=\"DE-DE\" /></FrontMatter><Body><Raw>\n"
                    + "<Tu Origin=\"manual\" MatchPercent=\"100\"><Tuv Lang=\"EN-US\">Good morning.</Tuv><Tuv Lang=\"DE-DE\">Guten Morgen.</Tuv></Tu>\n"
                    + "<Tu MatchPercent=\"0\"><Tuv Lang=\"EN-US\">Press <ut Type=\"start\">&lt;b&gt;</ut>Enter<ut Type=\"end\">&lt;/b&gt;</ut> now.</Tuv><Tuv Lang=\"DE-DE\"></Tuv></Tu>\n"
                    + "<Tu MatchPercent=\"0\"><Tuv Lang=\"EN-US\">Thank you.</Tuv><Tuv Lang=\"DE-DE\"></Tuv></Tu>\n<Tu MatchPercent=\"0\"><Tuv Lang=\"EN-US\">No target.</Tuv></Tu>\n</Raw></Body></TRADOStag>\n");
                XliffFile xliff = XliffFile.GetXliff(original, "en-us", "de-de", null);
                Assert.Equal(new[] { "Good morning.", "Press Enter now.", "Thank you.", "No target." }, TestFiles.Sources(xliff));
                Assert.Equal("Guten Morgen.", xliff.TranslationUnits[0].Target[0].TokenizedString.DisplayString);
                // Origin="manual" with MatchPercent="100" and an existing target is expected to
                // read as Translated.
                Assert.Equal(SegmentStatus.Translated, xliff.TranslationUnits[0].Target[0].Status);
                // MatchPercent="0" with an empty target Tuv reads as untranslated.
                Assert.Equal(SegmentStatus.UnTranslated, xliff.TranslationUnits[1].Target[0].Status);

                TestFiles.Translate(xliff, s => s.Replace("Good morning.", "Guten Morgen.").Replace("Press", "Drücken Sie").Replace("now", "jetzt").Replace("Thank you.", "Danke."));
                var restored = new XmlDocument();
                restored.LoadXml(files.Restore(original, "de-de", "out.ttx"));
                // The Tu without a DE-DE Tuv sits last, so the first three matches are the three
                // Tus that had a target Tuv.
                var targets = restored.SelectNodes("//Tuv[@Lang='DE-DE']");
                Assert.Equal("Guten Morgen.", targets[0].InnerXml);
                Assert.Equal("Drücken Sie <ut Type=\"start\">&lt;b&gt;</ut>Enter<ut Type=\"end\">&lt;/b&gt;</ut> jetzt.", targets[1].InnerXml);
                Assert.Equal("Danke.", targets[2].InnerXml);
                // The source Tuv must be left exactly as it was.
                Assert.Equal("Good morning.", restored.SelectSingleNode("//Tuv[@Lang='EN-US']").InnerXml);
            }
        }

        [Fact]
        public void SdlXliffRoundTrip()
        {
            using (var files = new TestFiles())
            {
                // Template for a one-segment unit: {0} is the unit, mrk and seg id, {1} the
                // source, {2} the target text and {3} extra attributes for sdl:seg, such as a
                // conf.
                string unit = "<trans-unit id=\"{0}\">\n<source>{1}</source>\n<seg-source><mrk mtype=\"seg\" mid=\"{0}\">{1}</mrk></seg-source>\n<target><mrk mtype=\"seg\" mid=\"{0}\">{2}</mrk></target>\n<sdl:seg-defs>\n<sdl:seg id=\"{0}\"{3} />\n</sdl:seg-defs>\n</trans-unit>\n";
                var original = files.Write("doc.sdlxliff", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<xliff xmlns:sdl=\"http://sdl.com/FileTypes/SdlXliff/1.0\" xmlns=\"urn:oasis:names:tc:xliff:document:1.2\" version=\"1.2\">\n"
                    + "<file original=\"a.docx\" source-language=\"en-US\" target-language=\"fr-FR\" datatype=\"x-sdlfilterframework2\">\n<body>\n"
                    + "<trans-unit id=\"1\">\n<source>Open the file. Keep it.</source>\n<seg-source><mrk mtype=\"seg\" mid=\"1\">Open the file.</mrk> <mrk mtype=\"seg\" mid=\"4\">Keep it.</mrk></seg-source>\n"
                    + "<target><mrk mtype=\"seg\" mid=\"1\">Ouvrez le fichier.</mrk> <mrk mtype=\"seg\" mid=\"4\">Gardez-le.</mrk></target>\n<sdl:seg-defs>\n<sdl:seg id=\"1\" conf=\"Translated\" />\n<sdl:seg id=\"4\" conf=\"Translated\" />\n</sdl:seg-defs>\n</trans-unit>\n"
                    + string.Format(unit, 2, "Save <g id=\"5\">all</g> files.", "", "")
                    + string.Format(unit, 3, "Close it.", "", " conf=\"Draft\"")
                    + "</body>\n</file>\n</xliff>\n");
                XliffFile xliff = XliffFile.GetXliff(original, "en-us", "fr-fr", null);
                // The first trans-unit holds two seg mrks (mid 1 and 4), and each becomes its own
                // unit, so three trans-units give four sources.
                Assert.Equal(new[] { "Open the file.", "Keep it.", "Save all files.", "Close it." }, TestFiles.Sources(xliff));
                Assert.Equal(SegmentStatus.Accepted, xliff.TranslationUnits[0].Target[0].Status);
                // Unit index 3 is the "Close it." segment with conf="Draft", which reads as
                // Unprocessed.
                Assert.Equal(SegmentStatus.Unprocessed, xliff.TranslationUnits[3].Target[0].Status);

                TestFiles.Translate(xliff, s => s.Replace("Open the file.", "Ouvrez le fichier.").Replace("Save", "Enregistrez").Replace("all", "tous les").Replace("files", "fichiers").Replace("Close it.", "Fermez-le.").Replace("Keep it.", "Gardez-le."));
                // Setting Accepted by hand is what should turn the Draft conf into Translated on
                // restore; the Save here writes that status before restoring.
                xliff.TranslationUnits[3].Target[0].Status = SegmentStatus.Accepted;
                xliff.Save();
                var restored = new XmlDocument();
                restored.LoadXml(files.Restore(original, "fr-fr", "out.sdlxliff"));
                var ns = new XmlNamespaceManager(restored.NameTable);
                ns.AddNamespace("x", "urn:oasis:names:tc:xliff:document:1.2");
                ns.AddNamespace("sdl", "http://sdl.com/FileTypes/SdlXliff/1.0");
                var targets = restored.SelectNodes("//x:target/x:mrk", ns);
                // The g element carries the XLIFF namespace declaration in InnerXml, so it is
                // stripped before the text is compared.
                Assert.Equal("Enregistrez <g id=\"5\">tous les</g> fichiers.", targets[2].InnerXml.Replace(" xmlns=\"urn:oasis:names:tc:xliff:document:1.2\"", ""));
                Assert.Equal("Fermez-le.", targets[3].InnerText);
                var confs = restored.SelectNodes("//sdl:seg", ns);
                // The seg elements appear in document order 1, 4, 2, 3. Seg 2 was translated but
                // never set to Accepted, so it is expected to have no conf at all.
                Assert.Equal(new[] { "Translated", "Translated", null, "Translated" }, confs.Cast<XmlNode>().Select(c => c.Attributes["conf"]?.Value).ToArray());
            }
        }
    
        [Fact]
        public void StatusRulesOfTxmlAndTtx()
        {
            using (var files = new TestFiles())
            {
                var txml = files.Write("s.txml", "<txml locale=\"en\" targetlocale=\"fr\">\n<segment modified=\"true\" unconfirmed=\"true\">\n<source>Draft one.</source>\n<target>Brouillon.</target>\n</segment>\n</txml>\n");
                // unconfirmed="true" outweighs modified="true": even with a target present, the
                // segment reads as Unprocessed.
                Assert.Equal(SegmentStatus.Unprocessed, XliffFile.GetXliff(txml, "en", "fr", null).TranslationUnits[0].Target[0].Status);

                // Both Tus have Origin="undefined", so their status can only depend on whether the
                // target differs from the source.
                var ttx = files.Write("s.ttx", "<TRADOStag><FrontMatter><UserSettings SourceLanguage=\"EN\" TargetLanguage=\"FR\" /></FrontMatter><Body><Raw>"
                    + "<Tu Origin=\"undefined\"><Tuv Lang=\"EN\">Changed.</Tuv><Tuv Lang=\"FR\">Modifié.</Tuv></Tu>"
                    + "<Tu Origin=\"undefined\"><Tuv Lang=\"EN\">Same.</Tuv><Tuv Lang=\"FR\">Same.</Tuv></Tu></Raw></Body></TRADOStag>");
                var units = XliffFile.GetXliff(ttx, "en", "fr", null).TranslationUnits;
                Assert.Equal(SegmentStatus.Translated, units[0].Target[0].Status);
                // A target identical to its source ("Same.") is treated as not yet translated.
                Assert.Equal(SegmentStatus.UnTranslated, units[1].Target[0].Status);
            }
        }
    }
}
