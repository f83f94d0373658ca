/*
 * Helpers for reading and editing XmlDocument nodes. XmlNodeWrapper builds a namespace manager for
 * a node's document, finds or creates child elements, and gets or sets attributes, including one
 * fixed namespaced attribute set. It also inserts XML fragments and child nodes. XmlNodeCreator
 * builds standalone elements and converts text to and from its XML-escaped form. XPathHelpers
 * builds a positional XPath for a node, and can use the manager from NamespaceManager to resolve
 * prefixes. CustomXmlNodeList joins several node lists into one fixed snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace TELTATRO.XmlKit
{
    public enum XmlDiffStatus
    {
        None,
        Unchanged,
        Modified,
        Added,
        Deleted
    }

    /// <summary>
    /// Helpers for an XML node, and the namespace manager of its document: the document's own prefixes,
    /// "wrapper" for the root's default namespace, and the known prefixes (xhtml, TorbeTra, xml).
    /// </summary>
    public class XmlNodeWrapper
    {
        private readonly XmlNode mNode;

        public XmlNodeWrapper(XmlNode node)
        {
            mNode = node;
        }

        /// <summary>
        /// A new manager is built on every get, so later prefix declarations in the document show
        /// up the next time it is read.
        /// </summary>
        public XmlNamespaceManager NamespaceManager
        {
            get
            {
                XmlDocument doc = mNode as XmlDocument ?? mNode.OwnerDocument;
                XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
                // The fixed prefixes go in first, so the HasNamespace check below keeps a
                // document's own declaration of the same prefix from replacing them; among the
                // document's declarations, the first in document order wins.
                manager.AddNamespace("xhtml", XmlDocumentWrapper.XhtmlURI);
                manager.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);
                foreach (XmlAttribute attr in doc.GetElementsByTagName("*").Cast<XmlElement>().SelectMany(e => e.Attributes.Cast<XmlAttribute>()))
                {
                    // Default-namespace declarations (xmlns="...") have an empty prefix and so are
                    // not taken here; declarations of the xml prefix are skipped because the
                    // manager already holds it.
                    if (attr.Prefix == "xmlns" && attr.LocalName != "xml" && !manager.HasNamespace(attr.LocalName))
                        manager.AddNamespace(attr.LocalName, attr.Value);
                }
                XmlElement root = doc.DocumentElement;
                // XPath has no way to name a default namespace, so an unprefixed root in a
                // namespace gets "wrapper" as a prefix for queries on its elements.
                if (root != null && root.Prefix.Length == 0 && root.NamespaceURI.Length > 0)
                    manager.AddNamespace("wrapper", root.NamespaceURI);
                return manager;
            }
        }

        public static XmlNode LookupChild(XmlNode node, string name)
        {
            // Only element children count, and the first match wins; matching on LocalName too
            // lets "p" find "xhtml:p". A null node gives null.
            return node == null ? null : node.ChildNodes.Cast<XmlNode>().FirstOrDefault(c => c.NodeType == XmlNodeType.Element && (c.Name == name || c.LocalName == name));
        }

        public static XmlNode AquireChild(XmlNode node, string name)
        {
            // A created child is appended last and takes its parent's namespace URI.
            return LookupChild(node, name) ?? node.AppendChild(CreateElementLike(node, name));
        }

        internal static XmlElement CreateElementLike(XmlNode parent, string name)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            // The name may carry a prefix; when the parent is the document itself, its
            // NamespaceURI is empty.
            return doc.CreateElement(name, parent.NamespaceURI);
        }

        public static XmlAttribute GetAttribute(XmlNode node, string name)
        {
            // Attributes is null for nodes other than elements, and that case gives null.
            return node == null || node.Attributes == null ? null : node.Attributes[name];
        }

        public static string GetAttributeString(XmlNode node, string name, string defaultValue)
        {
            XmlAttribute attr = GetAttribute(node, name);
            return attr == null ? defaultValue : attr.Value;
        }

        public static bool GetAttributeBool(XmlNode node, string name, bool defaultValue)
        {
            return ToBool(GetAttributeString(node, name, null), defaultValue);
        }

        internal static bool ToBool(string value, bool defaultValue)
        {
            // Matching ignores case and surrounding spaces: " Yes " gives true, while "2", an
            // empty string and null all give defaultValue.
            switch ((value ?? String.Empty).Trim().ToLowerInvariant())
            {
                case "yes":
                case "true":
                case "1":
                    return true;
                case "no":
                case "false":
                case "0":
                    return false;
                default:
                    return defaultValue;
            }
        }

        public static void SetAttribute(XmlNode node, string name, string value)
        {
            SetAttributeString(node, name, value);
        }

        /// <summary>Sets the attribute, or removes it when value is null or empty.</summary>
        public static void SetAttributeString(XmlNode node, string name, string value)
        {
            // The cast throws InvalidCastException when node is not an element.
            XmlElement element = (XmlElement)node;
            if (String.IsNullOrEmpty(value))
                element.RemoveAttribute(name);
            else
                element.SetAttribute(name, value);
        }

        public static string GetTorbeTraAttributeString(XmlNode node, string name, string defaultValue)
        {
            // The attribute is matched by local name and namespace URI, so any prefix it carries
            // in the document matches.
            XmlAttribute attr = node.Attributes == null ? null : node.Attributes[name, XmlDocumentWrapper.TorbeTraURI];
            return attr == null ? defaultValue : attr.Value;
        }

        public static void SetTorbeTraAttributeString(XmlNode node, string name, string value)
        {
            XmlElement element = (XmlElement)node;
            // Unlike SetAttributeString, only null removes the attribute; an empty string is
            // stored as an empty value.
            if (value == null)
            {
                element.RemoveAttribute(name, XmlDocumentWrapper.TorbeTraURI);
                return;
            }
            XmlAttribute attr = element.Attributes[name, XmlDocumentWrapper.TorbeTraURI];
            if (attr == null)
            {
                // A new attribute always gets the TorbeTra prefix.
                attr = element.OwnerDocument.CreateAttribute("TorbeTra", name, XmlDocumentWrapper.TorbeTraURI);
                element.Attributes.Append(attr);
            }
            attr.Value = value;
        }

        /// <summary>Inserts the XML fragment after the node, on a line of its own where the node stands on one.</summary>
        public static void InsertAfter(XmlNode node, string xml)
        {
            XmlDocumentFragment fragment = node.OwnerDocument.CreateDocumentFragment();
            fragment.InnerXml = xml;
            // The whitespace before the node, such as "\n    ", is copied to the start of the
            // fragment, so the insert begins on a new line with the same indentation. Elements
            // have a null Value, so they never qualify as layout.
            XmlNode layout = node.PreviousSibling;
            if (layout != null && layout.Value != null && String.IsNullOrWhiteSpace(layout.Value) && layout.Value.Contains("\n"))
                fragment.PrependChild(node.OwnerDocument.CreateWhitespace(layout.Value));
            node.ParentNode.InsertAfter(fragment, node);
        }

        public static void InsertChildAt(XmlNode node, int index, XmlNode child)
        {
            XmlDocument doc = node as XmlDocument ?? node.OwnerDocument;
            // A node from another document is deep-copied by ImportNode; the node that was passed
            // in stays where it was.
            if (child.OwnerDocument != doc)
                child = doc.ImportNode(child, true);
            // An index at or past the end appends the child, because InsertBefore with null
            // appends; for example, index 5 with 3 children appends.
            XmlNode before = index < node.ChildNodes.Count ? node.ChildNodes[index] : null;
            node.InsertBefore(child, before);
        }
    }

    /// <summary>
    /// Builds an element from its name and inner XML; text that is not well-formed XML goes in as text.
    /// </summary>
    public class XmlNodeCreator
    {
        private XmlNodeCreator(XmlElement node)
        {
            Node = node;
        }

        public XmlNode Node { get; private set; }

        public static XmlNodeCreator SafeCreate(string name)
        {
            // Each creator gets its own new document. EncodeLocalName turns any string into a
            // valid name, for example "my name" into "my_x0020_name".
            return new XmlNodeCreator(new XmlDocument().CreateElement(XmlConvert.EncodeLocalName(name)));
        }

        public void AppendInnerXml(string xml)
        {
            XmlDocumentFragment fragment = Node.OwnerDocument.CreateDocumentFragment();
            try
            {
                fragment.InnerXml = xml;
            }
            catch (XmlException)
            {
                // On a parse error the fragment is emptied and the whole string becomes one text
                // node, so its markup is escaped when written out.
                fragment.RemoveAll();
                fragment.AppendChild(Node.OwnerDocument.CreateTextNode(xml));
            }
            Node.AppendChild(fragment);
        }

        /// <summary>
        /// Matches an ampersand that does not start an entity or character reference: in "a &amp; b
        /// &amp;amp; &amp;#38;", only the first one matches.
        /// </summary>
        private static readonly Regex smBareAmpersand = new Regex(@"&(?!(#\d+|#x[0-9a-fA-F]+|\w+);)");

        /// <summary>Escapes raw text (text that holds no entities yet) for XML element content.</summary>
        public static string ToXmlText(string text)
        {
            // Every ampersand is escaped, so "&amp;" becomes "&amp;amp;". It is replaced first so
            // that the entities added next are not escaped twice.
            return text == null ? null : text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>Escapes text in XML text form for element content: entities and character references already in it stay as they are.</summary>
        internal static string EscapeXmlTextForm(string text)
        {
            // The text must not be null, because Regex.Replace throws ArgumentNullException on
            // null.
            return smBareAmpersand.Replace(text, "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>Escapes text in XML text form for an XML attribute value.</summary>
        public static string ToXmlAttributeText(string text)
        {
            // Apostrophes are left as they are, so the result belongs inside double quotes.
            return text == null ? null : EscapeXmlTextForm(text).Replace("\"", "&quot;");
        }

        /// <summary>Decodes the XML entities and character references of text.</summary>
        public static string FromXmlText(string text)
        {
            // With no ampersand there is nothing to decode.
            if (String.IsNullOrEmpty(text) || text.IndexOf('&') < 0)
                return text;
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement element = doc.CreateElement("t");
                // Escaping '<' first lets the parser see only character content, never elements.
                element.InnerXml = text.Replace("<", "&lt;");
                return element.InnerText;
            }
            catch (XmlException)
            {
                // Entities the parser does not know, such as &nbsp;, throw and end up here. &amp;
                // is decoded last so that "&amp;lt;" gives "&lt;" rather than "<".
                return text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
            }
        }
    }

    public static class XPathHelpers
    {
        /// <summary>An XPath that finds this node alone, with its position among its siblings of the same name.</summary>
        public static string XPath(this XmlNode node, XmlNamespaceManager manager)
        {
            StringBuilder path = new StringBuilder();
            // The walk climbs until it reaches the document, or until a detached node has no
            // parent.
            for (XmlNode current = node; current != null && current.NodeType != XmlNodeType.Document; )
            {
                string step;
                XmlNode parent;
                // Attributes are not children, so the step up from an attribute goes through
                // OwnerElement.
                if (current.NodeType == XmlNodeType.Attribute)
                {
                    step = "@" + QualifiedName(current, manager);
                    parent = ((XmlAttribute)current).OwnerElement;
                }
                else
                {
                    // Every node that is not an element is written as text().
                    string name = current.NodeType == XmlNodeType.Element ? QualifiedName(current, manager) : "text()";
                    int position = 1;
                    for (XmlNode sibling = current.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
                    {
                        // Position counts earlier siblings with the same node type and the same
                        // Name, prefix included. The third <p> among siblings gives "p[3]", and a
                        // full path looks like "/html[1]/body[1]/p[3]/@class".
                        if (sibling.NodeType == current.NodeType && sibling.Name == current.Name)
                            position++;
                    }
                    // Invariant culture keeps the position in plain digits.
                    step = String.Format(CultureInfo.InvariantCulture, "{0}[{1}]", name, position);
                    parent = current.ParentNode;
                }
                // Each step is prepended, so the path reads from the root down.
                path.Insert(0, "/" + step);
                current = parent;
            }
            return path.ToString();
        }

        private static string QualifiedName(XmlNode node, XmlNamespaceManager manager)
        {
            if (node.NamespaceURI.Length == 0 || manager == null)
                return node.Name;
            // With the manager from NamespaceManager, elements in the root's default namespace can
            // come out as "wrapper:name". If no prefix is found, the plain Name is used.
            string prefix = manager.LookupPrefix(node.NamespaceURI);
            return String.IsNullOrEmpty(prefix) ? node.Name : prefix + ":" + node.LocalName;
        }
    }

    /// <summary>
    /// The nodes of several node lists as one list.
    /// </summary>
    public class CustomXmlNodeList : XmlNodeList
    {
        private readonly List<XmlNode> mNodes;

        public CustomXmlNodeList(IEnumerable<XmlNodeList> lists)
            : this(lists.SelectMany(list => list.Cast<XmlNode>()))
        {
        }

        internal CustomXmlNodeList(IEnumerable<XmlNode> nodes)
        {
            // ToList takes a snapshot, so later changes to the source lists do not show here.
            mNodes = nodes.ToList();
        }

        public override int Count { get { return mNodes.Count; } }

        /// <summary>
        /// An index out of range gives null rather than throwing, as XmlNodeList.Item does.
        /// </summary>
        public override XmlNode Item(int index) { return index >= 0 && index < mNodes.Count ? mNodes[index] : null; }

        public override IEnumerator GetEnumerator() { return mNodes.GetEnumerator(); }
    }
}
