// Part of the Office stand-ins (Word and PowerPoint): a paragraph's runs as a tagged string, and back.
// Formatting runs become <span ...> tags whose attributes are the run's properties; tabs are <tab />,
// line breaks <softbreak />, page and column breaks <break type="..." />; what else stands among the runs is kept
// in the marker run and stands in the text as <keep n="..." /> (a container of runs, <keep n="..."> around their text).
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

    /// <summary>
    /// An Office document open in memory, whose XML parts are edited as XDocuments and written back on saving: a package,
    /// or a flat XML document (Flat OPC) that is saved as one again.
    /// </summary>
    internal sealed class OfficePackage<T> where T : OpenXmlPackage
    {
        private readonly MemoryStream mStream = new MemoryStream();
        private readonly Dictionary<OpenXmlPart, XDocument> mParts = new Dictionary<OpenXmlPart, XDocument>();
        private readonly bool mFlat;

        public OfficePackage(IUrl url, Func<Stream, T> open)
        {
            using (FileStream file = File.OpenRead(url.ToFileSystemPath()))
                file.CopyTo(mStream);
            Package = open(mStream);
        }

        /// <summary>
        /// Opens a flat XML document: write puts the package it holds into the stream, open opens that (under Mono the
        /// package that write gives does not show its parts).
        /// </summary>
        public OfficePackage(XDocument flat, Func<XDocument, Stream, T> write, Func<Stream, T> open)
        {
            mFlat = true;
            write(flat, mStream).Dispose();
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
            if (mFlat)
            {
                XDocument flat = Package.ToFlatOpcDocument();
                Package.Dispose();
                FileSystem.Shared.CreateDirectory(url.ToFolder());
                flat.Save(url.ToFileSystemPath(), SaveOptions.DisableFormatting);
                return;
            }
            Package.Dispose();
            FileSystem.Shared.WriteToDisk(mStream, url);
        }
    }

    internal static class OfficeRuns
    {
        private static readonly Regex smTaggedPiece = new Regex(@"<span(?<attrs>(\s+\w+=""[^""]*"")*)\s*>|</span>|<tab />|<softbreak />|<break type=""(?<break>\w+)"" />|<keep n=""(?<keep>\d+)""(?<empty> /)?>|</keep>|<[^>]*>|[^<]+");
        private static readonly Regex smAttribute = new Regex(@"(\w+)=""([^""]*)""");
        // the elements around runs whose text is the paragraph's: hyperlinks, insertions, smart tags, simple fields, content controls
        private static readonly string[] smContainers = { "hyperlink", "ins", "smartTag", "fldSimple", "sdt" };

        /// <summary>
        /// The text of a paragraph, from the first run that holds text to the last, as a tagged string, those runs
        /// replaced by one run holding the marker; null, and the paragraph left as it is, where no run holds a word.
        /// What stands between the runs (a run without text, a run for which skip is true) is kept in the marker run
        /// and stands in the text as a keep tag; a container of runs, as a pair of keep tags around their text. What
        /// leads and trails the text, its spaces too, stays where it is.
        /// </summary>
        public static ITokenizedString Extract(XElement paragraph, RunDialect dialect, bool minor, Func<XElement, bool> skip, string marker)
        {
            Func<XElement, string, bool> holds = (e, pattern) => e.DescendantsAndSelf(dialect.Ns + "r").Any(r => IsTextRun(r, dialect, skip) && Regex.IsMatch(String.Concat(r.Elements(dialect.Ns + "t").Select(t => t.Value)), pattern));
            Func<XElement, bool> holdsText = e => holds(e, @"\S");
            List<XElement> children = paragraph.Elements().ToList();
            int first = children.FindIndex(c => holdsText(c)), last = children.FindLastIndex(c => holdsText(c));
            if (!children.Any(c => holds(c, @"\w")))
                return null;
            List<XElement> taken = children.GetRange(first, last - first + 1);
            MoveEdgeSpace(taken.First(), dialect, true);
            MoveEdgeSpace(taken.Last(), dialect, false);

            StringBuilder tagged = new StringBuilder();
            List<XElement> kept = new List<XElement>();
            XElement firstRun = null;
            string open = null;
            Action closeSpan = () =>
            {
                if (!String.IsNullOrEmpty(open))
                    tagged.Append("</span>");
                open = null;
            };
            Action<XElement> add = null;
            add = child =>
            {
                if (child.Name == dialect.Ns + "br")
                {
                    tagged.Append("<softbreak />");
                    return;
                }
                if (!IsTextRun(child, dialect, skip))
                {
                    closeSpan();
                    kept.Add(child);
                    if (!smContainers.Contains(child.Name.LocalName) || !holdsText(child))
                    {
                        tagged.AppendFormat("<keep n=\"{0}\" />", kept.Count);
                        return;
                    }
                    // the container is kept without its runs, which are text
                    tagged.AppendFormat("<keep n=\"{0}\">", kept.Count);
                    List<XElement> content = (child.Element(dialect.Ns + "sdtContent") ?? child).Elements().Where(e => !e.Name.LocalName.EndsWith("Pr")).ToList();
                    foreach (XElement inner in content)
                        add(inner);
                    closeSpan();
                    tagged.Append("</keep>");
                    content.Remove();
                    return;
                }
                firstRun = firstRun ?? child;
                string span = String.Concat(dialect.Formatting(child, minor).Select(f => String.Format(" {0}=\"{1}\"", f.Key, f.Value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;"))));
                if (span != open)
                {
                    closeSpan();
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
            };
            foreach (XElement child in taken)
                add(child);
            closeSpan();

            taken.First().AddBeforeSelf(new XElement(dialect.Ns + "r", dialect.BaseProperties(firstRun, minor), new XElement(dialect.Ns + "t", marker), kept));
            foreach (XElement e in taken)
                e.Remove();
            return TokenizedString.CreateFromTagged(tagged.ToString());
        }

        private static bool IsTextRun(XElement run, RunDialect dialect, Func<XElement, bool> skip)
        {
            return run.Name == dialect.Ns + "r" && !skip(run) && run.Elements().All(e => IsTextPiece(e, dialect));
        }

        private static bool IsTextPiece(XElement e, RunDialect dialect)
        {
            string name = e.Name.LocalName;
            return e.Name.Namespace == dialect.Ns && (name == "rPr" || name == "t" || name == "tab" || name == "br" || name == "cr");
        }

        /// <summary>Moves the spaces that lead (or trail) a text run's text into a run of their own beside it.</summary>
        private static void MoveEdgeSpace(XElement run, RunDialect dialect, bool leading)
        {
            XElement piece = leading ? run.Elements().FirstOrDefault(e => e.Name != dialect.Ns + "rPr") : run.Elements().LastOrDefault();
            if (run.Name != dialect.Ns + "r" || piece == null || piece.Name != dialect.Ns + "t")
                return;
            string text = piece.Value, trimmed = leading ? text.TrimStart() : text.TrimEnd();
            if (trimmed.Length == text.Length)
                return;
            piece.Value = trimmed;
            XElement space = new XElement(dialect.Ns + "r", run.Element(dialect.Ns + "rPr"), Text(dialect, leading ? text.Substring(0, text.Length - trimmed.Length) : text.Substring(trimmed.Length)));
            if (leading)
                run.AddBeforeSelf(space);
            else
                run.AddAfterSelf(space);
        }

        /// <summary>
        /// Replaces the marker run of a text element with runs made from the tagged string, and puts back what the
        /// marker run keeps where its keep tags stand.
        /// </summary>
        public static void Restore(XElement textElement, string tagged, RunDialect dialect)
        {
            XElement run = textElement.Parent;
            XElement baseProps = run.Element(dialect.Ns + "rPr");
            List<XElement> kept = run.Elements().Where(e => e != textElement && e != baseProps).ToList();
            var formatting = new List<KeyValuePair<string, string>>();
            var made = new List<XElement>();
            var containers = new Stack<XElement>();
            Action<XElement> add = e =>
            {
                if (containers.Count == 0)
                    made.Add(e);
                else
                    (containers.Peek().Element(dialect.Ns + "sdtContent") ?? containers.Peek()).Add(e);
            };
            foreach (Match m in smTaggedPiece.Matches(tagged ?? String.Empty))
            {
                string piece = m.Value;
                if (piece.StartsWith("<span"))
                    formatting = smAttribute.Matches(m.Groups["attrs"].Value).Cast<Match>().Select(a => new KeyValuePair<string, string>(a.Groups[1].Value, XmlNodeCreator.FromXmlText(a.Groups[2].Value))).ToList();
                else if (piece == "</span>")
                    formatting = new List<KeyValuePair<string, string>>();
                else if (m.Groups["keep"].Success)
                {
                    XElement element = new XElement(kept[Int32.Parse(m.Groups["keep"].Value) - 1]);
                    add(element);
                    if (!m.Groups["empty"].Success)
                        containers.Push(element);
                }
                else if (piece == "</keep>")
                    containers.Pop();
                else if (piece == "<softbreak />")
                    add(dialect.PropertiesAsAttributes ? new XElement(dialect.Ns + "br", dialect.Properties(baseProps, formatting)) : NewRun(dialect, baseProps, formatting, new XElement(dialect.Ns + "br")));
                else if (piece == "<tab />")
                    add(dialect.PropertiesAsAttributes ? NewRun(dialect, baseProps, formatting, Text(dialect, "\t")) : NewRun(dialect, baseProps, formatting, new XElement(dialect.Ns + "tab")));
                else if (m.Groups["break"].Success)
                    add(NewRun(dialect, baseProps, formatting, new XElement(dialect.Ns + "br", new XAttribute(dialect.Ns + "type", m.Groups["break"].Value))));
                else if (!piece.StartsWith("<"))
                    add(NewRun(dialect, baseProps, formatting, Text(dialect, XmlNodeCreator.FromXmlText(piece))));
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
