// Part of the Office stand-ins (Word and PowerPoint): a paragraph's runs as a tagged string, and back.
// Formatting runs become <span ...> tags whose attributes are the run's properties; tabs are <tab />,
// line breaks <softbreak />, page and column breaks <break type="..." />.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

namespace TELTATRO.MsWordInteropKit
{
    /// <summary>How a format writes its runs: WordprocessingML keeps run properties as elements, DrawingML as attributes.</summary>
    internal sealed class RunDialect
    {
        public static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";

        // the order WordprocessingML wants the properties of a run in
        private static readonly string[] smWordOrder = { "rStyle", "rFonts", "b", "bCs", "i", "iCs", "caps", "smallCaps", "strike", "dstrike", "outline", "shadow", "emboss", "imprint", "noProof", "snapToGrid", "vanish", "webHidden", "color", "spacing", "w", "kern", "position", "sz", "szCs", "highlight", "u", "effect", "bdr", "shd", "fitText", "vertAlign", "rtl", "cs", "em", "lang", "eastAsianLayout", "specVanish" };
        private static readonly string[] smMajor = { "b", "i", "u", "strike", "vertAlign", "baseline" };
        private static readonly string[] smNotFormatting = { "lang", "altLang", "dirty", "err", "noProof", "smtClean", "bmk" };

        public static readonly RunDialect Word = new RunDialect { Ns = W, PropertiesAsAttributes = false };
        public static readonly RunDialect Drawing = new RunDialect { Ns = A, PropertiesAsAttributes = true };

        public XNamespace Ns { get; private set; }
        public bool PropertiesAsAttributes { get; private set; }

        /// <summary>A run's formatting as span attributes: all of it, or only the major (bold, italic, underline...) without minor.</summary>
        public List<KeyValuePair<string, string>> Formatting(XElement run, bool minor)
        {
            XElement props = run.Element(Ns + "rPr");
            var result = new List<KeyValuePair<string, string>>();
            if (props == null)
                return result;
            if (PropertiesAsAttributes)
                result.AddRange(props.Attributes().Where(a => !smNotFormatting.Contains(a.Name.LocalName) && (minor || smMajor.Contains(a.Name.LocalName))).Select(a => new KeyValuePair<string, string>(a.Name.LocalName, a.Value)));
            else
                result.AddRange(props.Elements().Where(e => e.Name.LocalName != "lang" && (minor || smMajor.Contains(e.Name.LocalName))).Select(e => new KeyValuePair<string, string>(e.Name.LocalName, MainValue(e))));
            return result;
        }

        private static string MainValue(XElement e)
        {
            XAttribute main = e.Attribute(W + "val") ?? e.Attribute(W + "ascii") ?? e.Attributes().FirstOrDefault();
            return main == null ? "1" : main.Value;
        }

        /// <summary>The run properties of base with the formatting of a span on top.</summary>
        public XElement Properties(XElement baseProps, IEnumerable<KeyValuePair<string, string>> formatting)
        {
            XElement props = baseProps == null ? new XElement(Ns + "rPr") : new XElement(baseProps);
            foreach (var f in formatting)
            {
                if (PropertiesAsAttributes)
                {
                    props.SetAttributeValue(f.Key, f.Value);
                    continue;
                }
                props.Elements(W + f.Key).Remove();
                XElement e = new XElement(W + f.Key);
                if (f.Key == "rFonts")
                    e.Add(new XAttribute(W + "ascii", f.Value), new XAttribute(W + "hAnsi", f.Value));
                else if (f.Value != "1")
                    e.Add(new XAttribute(W + "val", f.Value));
                props.Add(e);
            }
            if (!PropertiesAsAttributes)
                props.ReplaceNodes(props.Elements().OrderBy(e => Array.IndexOf(smWordOrder, e.Name.LocalName) < 0 ? smWordOrder.Length : Array.IndexOf(smWordOrder, e.Name.LocalName)).ToList());
            return props;
        }

        /// <summary>The properties a marker run keeps: the first run's, less what the spans carry.</summary>
        public XElement BaseProperties(XElement run, bool minor)
        {
            XElement props = run.Element(Ns + "rPr");
            if (props == null)
                return null;
            props = new XElement(props);
            var carried = new HashSet<string>(Formatting(run, minor).Select(f => f.Key));
            if (PropertiesAsAttributes)
                props.Attributes().Where(a => carried.Contains(a.Name.LocalName)).Remove();
            else
                props.Elements().Where(e => carried.Contains(e.Name.LocalName)).Remove();
            return props;
        }
    }

    /// <summary>An Office document open in memory, whose XML parts are edited as XDocuments and written back on saving.</summary>
    internal sealed class OfficePackage<T> where T : OpenXmlPackage
    {
        private readonly MemoryStream mStream = new MemoryStream();
        private readonly Dictionary<OpenXmlPart, XDocument> mParts = new Dictionary<OpenXmlPart, XDocument>();

        public OfficePackage(IUrl url, Func<Stream, T> open)
        {
            using (FileStream file = File.OpenRead(url.ToFileSystemPath()))
                file.CopyTo(mStream);
            Package = open(mStream);
        }

        public T Package { get; private set; }

        public XDocument Part(OpenXmlPart part)
        {
            XDocument xml;
            if (!mParts.TryGetValue(part, out xml))
            {
                using (Stream stream = part.GetStream())
                    mParts[part] = xml = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            }
            return xml;
        }

        public IEnumerable<XDocument> Parts { get { return mParts.Values; } }

        public void SaveTo(IUrl url)
        {
            foreach (var part in mParts)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    part.Value.Save(stream, SaveOptions.DisableFormatting);
                    stream.Position = 0;
                    part.Key.FeedData(stream);
                }
            }
            Package.Dispose();
            FileSystem.Shared.WriteToDisk(mStream, url);
        }
    }

    internal static class OfficeRuns
    {
        private static readonly Regex smTaggedPiece = new Regex(@"<span(?<attrs>(\s+\w+=""[^""]*"")*)\s*>|</span>|<tab />|<softbreak />|<break type=""(?<break>\w+)"" />|<[^>]*>|[^<]+");
        private static readonly Regex smAttribute = new Regex(@"(\w+)=""([^""]*)""");

        /// <summary>
        /// The text of a paragraph's runs as a tagged string, its runs replaced by one run holding the marker; null,
        /// and the paragraph left as it is, where the runs hold no word. Runs for which skip is true stay as they are.
        /// </summary>
        public static ITokenizedString Extract(XElement paragraph, RunDialect dialect, bool minor, Func<XElement, bool> skip, string marker)
        {
            StringBuilder tagged = new StringBuilder();
            List<XElement> taken = new List<XElement>();
            string open = null;
            foreach (XElement child in paragraph.Elements().ToList())
            {
                if (child.Name == dialect.Ns + "br")
                {
                    tagged.Append("<softbreak />");
                    taken.Add(child);
                    continue;
                }
                if (child.Name != dialect.Ns + "r" || skip(child) || child.Elements().Any(e => !IsTextPiece(e, dialect)))
                    continue;
                string span = String.Concat(dialect.Formatting(child, minor).Select(f => String.Format(" {0}=\"{1}\"", f.Key, f.Value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;"))));
                if (span != open)
                {
                    if (!String.IsNullOrEmpty(open))
                        tagged.Append("</span>");
                    if (span.Length > 0)
                        tagged.Append("<span").Append(span).Append('>');
                    open = span;
                }
                foreach (XElement piece in child.Elements())
                {
                    if (piece.Name.LocalName == "t")
                        tagged.Append(XmlNodeCreator.ToXmlText(piece.Value));
                    else if (piece.Name.LocalName == "tab")
                        tagged.Append("<tab />");
                    else if (piece.Name.LocalName == "cr" || (piece.Name.LocalName == "br" && piece.Attribute(dialect.Ns + "type") == null))
                        tagged.Append("<softbreak />");
                    else if (piece.Name.LocalName == "br")
                        tagged.Append(String.Format("<break type=\"{0}\" />", piece.Attribute(dialect.Ns + "type").Value));
                }
                taken.Add(child);
            }
            if (!String.IsNullOrEmpty(open))
                tagged.Append("</span>");
            if (!Regex.IsMatch(Regex.Replace(tagged.ToString(), "<[^>]*>", String.Empty), @"\w"))
                return null;

            XElement first = taken.First(e => e.Name == dialect.Ns + "r");
            XElement markerRun = new XElement(dialect.Ns + "r", dialect.BaseProperties(first, minor), new XElement(dialect.Ns + "t", marker));
            first.AddBeforeSelf(markerRun);
            foreach (XElement e in taken)
                e.Remove();
            return TokenizedString.CreateFromTagged(tagged.ToString());
        }

        private static bool IsTextPiece(XElement e, RunDialect dialect)
        {
            string name = e.Name.LocalName;
            return e.Name.Namespace == dialect.Ns && (name == "rPr" || name == "t" || name == "tab" || name == "br" || name == "cr");
        }

        /// <summary>Replaces the marker run of a text element with runs made from the tagged string.</summary>
        public static void Restore(XElement textElement, string tagged, RunDialect dialect)
        {
            XElement run = textElement.Parent;
            XElement baseProps = run.Element(dialect.Ns + "rPr");
            var formatting = new List<KeyValuePair<string, string>>();
            var made = new List<XElement>();
            foreach (Match m in smTaggedPiece.Matches(tagged ?? String.Empty))
            {
                string piece = m.Value;
                if (piece.StartsWith("<span"))
                    formatting = smAttribute.Matches(m.Groups["attrs"].Value).Cast<Match>().Select(a => new KeyValuePair<string, string>(a.Groups[1].Value, XmlNodeCreator.FromXmlText(a.Groups[2].Value))).ToList();
                else if (piece == "</span>")
                    formatting = new List<KeyValuePair<string, string>>();
                else if (piece == "<softbreak />")
                    made.Add(dialect.PropertiesAsAttributes ? new XElement(dialect.Ns + "br", dialect.Properties(baseProps, formatting)) : NewRun(dialect, baseProps, formatting, new XElement(dialect.Ns + "br")));
                else if (piece == "<tab />")
                    made.Add(dialect.PropertiesAsAttributes ? NewRun(dialect, baseProps, formatting, Text(dialect, "\t")) : NewRun(dialect, baseProps, formatting, new XElement(dialect.Ns + "tab")));
                else if (m.Groups["break"].Success)
                    made.Add(NewRun(dialect, baseProps, formatting, new XElement(dialect.Ns + "br", new XAttribute(dialect.Ns + "type", m.Groups["break"].Value))));
                else if (!piece.StartsWith("<"))
                    made.Add(NewRun(dialect, baseProps, formatting, Text(dialect, XmlNodeCreator.FromXmlText(piece))));
            }
            run.ReplaceWith(made);
        }

        private static XElement NewRun(RunDialect dialect, XElement baseProps, List<KeyValuePair<string, string>> formatting, XElement content)
        {
            XElement props = dialect.Properties(baseProps, formatting);
            return new XElement(dialect.Ns + "r", props.HasElements || props.HasAttributes ? props : null, content);
        }

        private static XElement Text(RunDialect dialect, string text)
        {
            XElement t = new XElement(dialect.Ns + "t", text);
            if (!dialect.PropertiesAsAttributes)
                t.Add(new XAttribute(XNamespace.Xml + "space", "preserve"));
            return t;
        }

        /// <summary>The number of the unit a marker names: the first group of digits the pattern caught.</summary>
        public static int MarkerId(Match m)
        {
            return Int32.Parse(m.Groups.Cast<Group>().Skip(1).First(g => g.Success && g.Length > 0 && g.Value.All(Char.IsDigit)).Value);
        }
    }
}
