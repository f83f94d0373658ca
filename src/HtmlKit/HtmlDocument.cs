/*
 * Parses HTML with HtmlAgilityPack and rebuilds its first top-level element as a System.Xml DOM.
 * ToXmlDocument walks the parsed tree through ToXml, which copies elements, attributes, text and
 * comments, decoding entities and dropping what XML cannot hold, while NamespaceOf gives prefixed
 * names a namespace URI. A Load overload must run first; the file overload only reads the text and
 * passes it to the string one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;
using Agility = HtmlAgilityPack;

namespace TELTATRO.HtmlKit
{
    public class HtmlException : Exception
    {
        public HtmlException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An HTML document, parsed by HtmlAgilityPack, that gives itself as an XmlDocument.
    /// </summary>
    public class HtmlDocument
    {
        private readonly Agility.HtmlDocument mDocument = new Agility.HtmlDocument { OptionOutputAsXml = true, OptionFixNestedTags = true };

        public IUrl SourceUrl { get; private set; }

        public void Load(IUrl url, Encoding encoding)
        {
            if (!url.DoesFileExist())
                throw new HtmlException("No HTML file at " + url);
            Load(url, File.ReadAllText(url.ToFileSystemPath(), encoding));
        }

        /// <summary>Parses html as the content of the file at url.</summary>
        public void Load(IUrl url, string html)
        {
            SourceUrl = url;
            mDocument.LoadHtml(html);
        }

        public XmlDocument ToXmlDocument()
        {
            // Whitespace is kept so text nodes come through as parsed; a null XmlResolver stops
            // external resources from being fetched.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            // Only the first element directly under the document becomes the root; other top-level
            // nodes before or after it are not copied.
            Agility.HtmlNode top = mDocument.DocumentNode.ChildNodes.FirstOrDefault(n => n.NodeType == Agility.HtmlNodeType.Element);
            XmlElement root = top == null ? null : ToXml(doc, top) as XmlElement;
            if (root == null)
                throw new HtmlException("The HTML has no element");
            doc.AppendChild(root);
            return doc;
        }

        /// <summary>The namespace of a prefixed name: TorbeTra's own, xml's, or one named after the prefix.</summary>
        private static string NamespaceOf(string name)
        {
            int colon = name.IndexOf(':');
            // No colon, or one at index 0, means no prefix and no namespace.
            if (colon <= 0)
                return null;
            string prefix = name.Substring(0, colon);
            // Any other prefix gets a URN built from it, so fb:like is placed in urn:x-prefix:fb.
            return prefix == "xml" ? "http://www.w3.org/XML/1998/namespace" : prefix.Equals("TorbeTra", StringComparison.OrdinalIgnoreCase) ? TELTATRO.XmlKit.XmlDocumentWrapper.TorbeTraURI : "urn:x-prefix:" + prefix;
        }

        private static XmlNode ToXml(XmlDocument doc, Agility.HtmlNode node)
        {
            switch (node.NodeType)
            {
                case Agility.HtmlNodeType.Element:
                    XmlElement element = doc.CreateElement(node.OriginalName, NamespaceOf(node.OriginalName));
                    foreach (Agility.HtmlAttribute attribute in node.Attributes)
                    {
                        string name = attribute.OriginalName;
                        // Namespace declarations are skipped because namespaces come from
                        // NamespaceOf, names XML rejects are dropped, and on a repeated name the
                        // first value stays.
                        if (name.StartsWith("xmlns") || !XmlReader.IsName(name) || element.HasAttribute(name))
                            continue;
                        XmlAttribute xmlAttribute = doc.CreateAttribute(name, NamespaceOf(name));
                        // Values are decoded here because the XML DOM escapes them again on
                        // output.
                        xmlAttribute.Value = Agility.HtmlEntity.DeEntitize(attribute.Value);
                        element.Attributes.Append(xmlAttribute);
                    }
                    foreach (Agility.HtmlNode child in node.ChildNodes)
                    {
                        XmlNode xmlChild = ToXml(doc, child);
                        if (xmlChild != null)
                            element.AppendChild(xmlChild);
                    }
                    return element;
                case Agility.HtmlNodeType.Text:
                    return doc.CreateTextNode(Agility.HtmlEntity.DeEntitize(((Agility.HtmlTextNode)node).Text));
                case Agility.HtmlNodeType.Comment:
                    string comment = ((Agility.HtmlCommentNode)node).Comment;
                    // The parser's comment text includes '<!--' and '-->', hence 4 and 7; '<!-->'
                    // clamps to an empty comment. A space follows any '-' before another '-' or at
                    // the end, so 'a--b-' becomes 'a- -b- ', since XML comments cannot hold '--'
                    // or end in '-'. Other comment nodes are dropped.
                    return comment.StartsWith("<!--") ? doc.CreateComment(Regex.Replace(comment.Substring(4, Math.Max(0, comment.Length - 7)), "-(?=-|$)", "- ")) : null;
                default:
                    return null;
            }
        }
    }
}
