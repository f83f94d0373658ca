// Stand-in for the Microsoft Word wrapper (MsWordWrapper) and the Aspose.Words wrapper (AsposeWrapper): neither Word
// nor the paid Aspose.Words package can be had here. Called members only. MsWordWrapper needs Word for everything and
// says so; AsposeWrapper does the work on .docx documents and Word 2007 XML through DocumentFormat.OpenXml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.MsWordInteropKit
{
    public class MsWordWrapper
    {
        public enum FileFormat { Doc, Docx, Rtf, Xml }

        protected static NotSupportedException WordNeeded(string what)
        {
            return new NotSupportedException(what + " needs Microsoft Word, which is not installed.");
        }

        public virtual void OpenCurrentDocument(IUrl url, bool readOnly) { throw WordNeeded("Opening " + url.Name); }
        public virtual void SaveCurrentDocumentAs(IUrl url, FileFormat format) { throw WordNeeded("Saving " + url.Name); }

        /// <summary>Word is not on these machines.</summary>
        public bool IsMinimumWordMLVersionInstalled(object version) { return false; }

        public virtual void JoinRunsWithSameFormatting() { throw WordNeeded("Joining runs"); }
        public virtual IEnumerable<KeyValuePair<string, ITokenizedString>> GetFormattedRuns(string idFormat, List<string> d2hLinksText) { throw WordNeeded("Reading runs"); }
        public virtual void ReplaceRunTexts(List<string> texts, Regex idFinder, Dictionary<int, List<ITagToken>> tokens) { throw WordNeeded("Replacing runs"); }
        public virtual void UpdateFields(string language) { throw WordNeeded("Updating fields"); }
        public virtual void SetDocumentLanguage(string language, bool docToHelp) { throw WordNeeded("Setting the language"); }
        public virtual void SetFilter(IDictionary<string, string> settings) { throw WordNeeded("Filtering"); }
    }

    /// <summary>
    /// The Aspose.Words wrapper's work on a .docx: each paragraph of the body (and of the comments and footnotes, and each
    /// index entry, as the filter allows) becomes a tagged string and an ID marker in the document, and the markers take
    /// the translations back. Filter settings it honours: comments, footnote, index, hiddenText, includeMinorFormatting;
    /// softBreak and tab are the converter's.
    /// </summary>
    public class AsposeWrapper : MsWordWrapper
    {
        private static readonly XNamespace W = RunDialect.W;
        private static readonly XNamespace Pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";
        private static readonly Regex smIndexEntry = new Regex(@"(XE\s+"")([^""]+)("")");
        private IDictionary<string, string> mSettings;
        private OfficePackage<WordprocessingDocument> mDocument;
        private NotSupportedException mOpenFailure;

        public AsposeWrapper() : this(null) { }

        public AsposeWrapper(IDictionary<string, string> settings)
        {
            mSettings = settings;
        }

        /// <summary>The open document; where none could be opened, why.</summary>
        private OfficePackage<WordprocessingDocument> Document
        {
            get
            {
                if (mDocument == null)
                    throw mOpenFailure ?? (Exception)new InvalidOperationException("No document is open.");
                return mDocument;
            }
        }

        private MainDocumentPart Main { get { return Document.Package.MainDocumentPart; } }

        private bool Setting(string name)
        {
            string value;
            return mSettings == null || !mSettings.TryGetValue(name, out value) || !"False".Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        public override void SetFilter(IDictionary<string, string> settings) { mSettings = settings; }

        /// <summary>Opens a .docx, or a Word 2007 XML document (a flat package); Word 2003 XML and the rest need Word.</summary>
        public override void OpenCurrentDocument(IUrl url, bool readOnly)
        {
            mDocument = null;
            if (url.RemoveExtension().HasExtensionIn("xml") || url.HasExtensionIn("xml"))
            {
                XDocument flat = XDocument.Load(url.ToFileSystemPath());
                if (flat.Root.Name != Pkg + "package")
                    throw mOpenFailure = WordNeeded("Opening " + url.Name + " (Word 2003 XML)");
                mDocument = new OfficePackage<WordprocessingDocument>(flat, (xml, stream) => WordprocessingDocument.FromFlatOpcDocument(xml, stream, true), stream => WordprocessingDocument.Open(stream, !readOnly));
                return;
            }
            if (!url.RemoveExtension().HasExtensionIn("docx") && !url.HasExtensionIn("docx"))
                throw mOpenFailure = WordNeeded("Opening " + url.Name + " (not a .docx)");
            mDocument = new OfficePackage<WordprocessingDocument>(url, stream => WordprocessingDocument.Open(stream, !readOnly));
        }

        public override void SaveCurrentDocumentAs(IUrl url, FileFormat format)
        {
            if (format != FileFormat.Docx && format != FileFormat.Xml)
                throw WordNeeded("Saving as ." + format.ToString().ToLowerInvariant());
            Document.SaveTo(url);
            mDocument = null;
        }

        private XDocument Part(OpenXmlPart part) { return Document.Part(part); }

        /// <summary>The parts that hold text: the body, and the comments and footnotes where the filter takes them.</summary>
        private IEnumerable<XDocument> TextParts()
        {
            MainDocumentPart main = Main;
            yield return Part(main);
            if (Setting("comments") && main.WordprocessingCommentsPart != null)
                yield return Part(main.WordprocessingCommentsPart);
            if (Setting("footnote") && main.FootnotesPart != null)
                yield return Part(main.FootnotesPart);
        }

        public override void JoinRunsWithSameFormatting()
        {
            foreach (XElement paragraph in TextParts().SelectMany(x => x.Descendants(W + "p")))
            {
                XElement previous = null;
                foreach (XElement run in paragraph.Elements().ToList())
                {
                    bool plain = run.Name == W + "r" && run.Elements().All(e => e.Name == W + "rPr" || e.Name == W + "t");
                    if (plain && previous != null && (string)previous.Element(W + "rPr")?.ToString() == (string)run.Element(W + "rPr")?.ToString())
                    {
                        previous.Add(run.Elements(W + "t"));
                        run.Remove();
                        continue;
                    }
                    previous = plain ? run : null;
                }
            }
        }

        public override IEnumerable<KeyValuePair<string, ITokenizedString>> GetFormattedRuns(string idFormat, List<string> d2hLinksText)
        {
            var result = new List<KeyValuePair<string, ITokenizedString>>();
            bool minor = Setting("includeMinorFormatting");
            Func<XElement, bool> skip = run => !Setting("hiddenText") && run.Descendants(W + "vanish").Any();
            foreach (XDocument part in TextParts().ToList())
            {
                foreach (XElement paragraph in part.Descendants(W + "p").ToList())
                {
                    XElement style = paragraph.Element(W + "pPr")?.Element(W + "pStyle");
                    ITokenizedString text = OfficeRuns.Extract(paragraph, RunDialect.Word, minor, skip, String.Format(idFormat, result.Count + 1));
                    if (text != null)
                        result.Add(new KeyValuePair<string, ITokenizedString>("x-word-" + (style == null ? "paragraph" : style.Attribute(W + "val").Value.ToLowerInvariant()), text));
                }
                if (!Setting("index"))
                    continue;
                foreach (XElement code in part.Descendants(W + "instrText").Where(e => smIndexEntry.IsMatch(e.Value)))
                {
                    Match m = smIndexEntry.Match(code.Value);
                    result.Add(new KeyValuePair<string, ITokenizedString>("x-word-index", TELTATRO.TextUtilitiesKit.TokenizedString.Create(XmlNodeCreator.ToXmlText(m.Groups[2].Value))));
                    code.Value = smIndexEntry.Replace(code.Value, "$1" + String.Format(idFormat, result.Count) + "$3", 1);
                }
            }
            return result;
        }

        /// <summary>Puts texts[n - 1] in place of each marker n (the tags of each unit ride in its text).</summary>
        public override void ReplaceRunTexts(List<string> texts, Regex idFinder, Dictionary<int, List<ITagToken>> tokens)
        {
            foreach (XDocument part in TextParts().ToList())
            {
                foreach (XElement t in part.Descendants(W + "t").Where(e => idFinder.IsMatch(e.Value)).ToList())
                    OfficeRuns.Restore(t, texts[OfficeRuns.MarkerId(idFinder.Match(t.Value)) - 1], RunDialect.Word);
                foreach (XElement code in part.Descendants(W + "instrText").Where(e => idFinder.IsMatch(e.Value)))
                    code.Value = idFinder.Replace(code.Value, m => XmlNodeCreator.FromXmlText(Regex.Replace(texts[OfficeRuns.MarkerId(m) - 1], "<[^>]*>", String.Empty)));
            }
        }

        /// <summary>Asks Word to update the document's fields when it next opens it.</summary>
        public override void UpdateFields(string language)
        {
            DocumentSettingsPart settings = Main.DocumentSettingsPart;
            if (settings == null)
                return;
            XElement root = Part(settings).Root;
            root.Elements(W + "updateFields").Remove();
            root.AddFirst(new XElement(W + "updateFields", new XAttribute(W + "val", "true")));
        }

        /// <summary>Sets the language of the document's default run properties and of every run (as its right-to-left language where it is one).</summary>
        public override void SetDocumentLanguage(string language, bool docToHelp)
        {
            bool rightToLeft = System.Globalization.CultureInfo.GetCultureInfo(language).TextInfo.IsRightToLeft;
            var properties = TextParts().SelectMany(x => x.Descendants(W + "rPr")).ToList();
            StyleDefinitionsPart styles = Main.StyleDefinitionsPart;
            if (styles != null)
                properties.AddRange(Part(styles).Descendants(W + "rPrDefault").Select(d => d.Element(W + "rPr")).Where(p => p != null));
            foreach (XElement props in properties)
            {
                props.Elements(W + "lang").Remove();
                props.Add(new XElement(W + "lang", new XAttribute(W + (rightToLeft ? "bidi" : "val"), language)));
            }
        }

        /// <summary>Points the field codes, hyperlinks and picture descriptions of the document from each old name to its new one.</summary>
        public void UpdateDocToHelpImageLinks(Dictionary<string, string> links)
        {
            XDocument body = Part(Main);
            var texts = body.Descendants(W + "instrText").Cast<XObject>()
                .Concat(body.Descendants().Attributes().Where(a => a.Name == W + "instr" || a.Name == W + "anchor" || a.Name == W + "tooltip" || a.Name.LocalName == "descr"));
            foreach (XObject text in texts.ToList())
            {
                foreach (var link in links)
                {
                    if (text is XElement)
                        ((XElement)text).Value = ((XElement)text).Value.Replace(link.Key, link.Value);
                    else
                        ((XAttribute)text).Value = ((XAttribute)text).Value.Replace(link.Key, link.Value);
                }
            }
        }
    }
}
