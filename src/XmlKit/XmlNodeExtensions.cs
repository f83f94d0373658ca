/*
 * Extension methods that let XmlNode, XmlDocument, XDocument and string callers use
 * XmlNodeWrapper, XmlDocumentWrapper, XmlNodeCreator and Value directly. On top of those calls
 * they add typed attribute reads (int, enum, URL), attributes in the TorbeTra namespace, and a
 * diff status stored as one such attribute. They also provide child and descendant lookups that
 * match either the qualified or the local name, plus load and save helpers for both DOM models.
 * The child lookups are built on LookupChildren, so all of them share its name rule.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
    public static class XmlNodeExtensions
    {
        /// <summary>
        /// The TorbeTra attribute that holds an XmlDiffStatus. None is stored as the absence of the
        /// attribute.
        /// </summary>
        private const string kDiffStatusAttribute = "diffStatus";

        public static string GetAttributeString(this XmlNode node, string name)
        {
            return XmlNodeWrapper.GetAttributeString(node, name, null);
        }

        public static string GetAttributeString(this XmlNode node, string name, string defaultValue)
        {
            return XmlNodeWrapper.GetAttributeString(node, name, defaultValue);
        }

        public static void SetAttributeString(this XmlNode node, string name, string value)
        {
            XmlNodeWrapper.SetAttributeString(node, name, value);
        }

        public static bool GetAttributeBool(this XmlNode node, string name, bool defaultValue)
        {
            return XmlNodeWrapper.GetAttributeBool(node, name, defaultValue);
        }

        public static int GetAttributeInt(this XmlNode node, string name, int defaultValue)
        {
            // A missing attribute reaches Value.GetIntValue as null, together with the default.
            return Value.GetIntValue(XmlNodeWrapper.GetAttributeString(node, name, null), defaultValue);
        }

        public static T GetAttributeEnum<T>(this XmlNode node, string name, T defaultValue) where T : struct
        {
            T result;
            // Parsing ignores case, so "bold" matches Bold. Enum.TryParse also accepts a numeric
            // string such as "7", even when no member has that value.
            return Enum.TryParse(XmlNodeWrapper.GetAttributeString(node, name, null), true, out result) ? result : defaultValue;
        }

        /// <summary>The URL in the attribute, relative to folder; defaultUrl when there is none.</summary>
        public static IUrl GetAttributeUrl(this XmlNode node, string name, IUrl folder, IUrl defaultUrl)
        {
            string value = XmlNodeWrapper.GetAttributeString(node, name, null);
            // Both a missing attribute and an empty one yield defaultUrl.
            return String.IsNullOrEmpty(value) ? defaultUrl : new Url(folder, value);
        }

        public static XmlAttribute GetAttribute(this XmlNode node, string name)
        {
            return XmlNodeWrapper.GetAttribute(node, name);
        }

        public static void SetAttribute(this XmlNode node, string name, int value)
        {
            // The invariant culture keeps the text free of culture-specific number formatting.
            XmlNodeWrapper.SetAttributeString(node, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static string GetTorbeTraAttributeString(this XmlNode node, string name)
        {
            return XmlNodeWrapper.GetTorbeTraAttributeString(node, name, null);
        }

        public static string GetTorbeTraAttributeString(this XmlNode node, string name, string defaultValue)
        {
            return XmlNodeWrapper.GetTorbeTraAttributeString(node, name, defaultValue);
        }

        public static void SetTorbeTraAttributeString(this XmlNode node, string name, string value)
        {
            XmlNodeWrapper.SetTorbeTraAttributeString(node, name, value);
        }

        public static bool GetTorbeTraAttributeBool(this XmlNode node, string name, bool defaultValue)
        {
            return XmlNodeWrapper.ToBool(XmlNodeWrapper.GetTorbeTraAttributeString(node, name, null), defaultValue);
        }

        public static void SetTorbeTraAttribute(this XmlNode node, string name, object value)
        {
            // A null value is passed through as null. Other values are formatted invariantly, so
            // 1.5 is written as "1.5" in every culture.
            XmlNodeWrapper.SetTorbeTraAttributeString(node, name, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public static XmlDiffStatus GetDiffStatus(this XmlNode node)
        {
            XmlDiffStatus result;
            // Unlike GetAttributeEnum, this parse is case-sensitive. A missing or unparseable
            // value gives None.
            return Enum.TryParse(XmlNodeWrapper.GetTorbeTraAttributeString(node, kDiffStatusAttribute, null), out result) ? result : XmlDiffStatus.None;
        }

        public static void SetDiffStatus(this XmlNode node, XmlDiffStatus status)
        {
            // None clears the attribute, matching the way GetDiffStatus reads a missing attribute
            // as None.
            XmlNodeWrapper.SetTorbeTraAttributeString(node, kDiffStatusAttribute, status == XmlDiffStatus.None ? null : status.ToString());
        }

        public static XmlNode LookupChild(this XmlNode node, string name)
        {
            return XmlNodeWrapper.LookupChild(node, name);
        }

        public static XmlNodeList LookupChildren(this XmlNode node, string name)
        {
            // Only direct element children are checked. Name matches either form, so for name
            // "item" both "item" and "x:item" qualify.
            return new CustomXmlNodeList(node.ChildNodes.Cast<XmlNode>().Where(c => c.NodeType == XmlNodeType.Element && (c.Name == name || c.LocalName == name)));
        }

        public static XmlNode LookupChildWithAttribute(this XmlNode node, string name, string attribute, string value)
        {
            return node.LookupChildren(name).Cast<XmlNode>().FirstOrDefault(c => XmlNodeWrapper.GetAttributeString(c, attribute, null) == value);
        }

        public static XmlNode AquireChildWithAttribute(this XmlNode node, string name, string attribute, string value)
        {
            // Looks for an existing match first. A second call with the same arguments then
            // returns the first call's child, provided the new element's name or local name equals
            // name.
            XmlNode child = node.LookupChildWithAttribute(name, attribute, value);
            if (child == null)
            {
                child = node.AppendChild(XmlNodeWrapper.CreateElementLike(node, name));
                XmlNodeWrapper.SetAttributeString(child, attribute, value);
            }
            return child;
        }

        public static XmlNode AcquireChild(this XmlNode node, string name)
        {
            return XmlNodeWrapper.AquireChild(node, name);
        }

        public static XmlNode LookupDescendantWithAttribute(this XmlNode node, string name, string attribute)
        {
            return node.LookupDescendantsWithAttribute(name, attribute).Item(0);
        }

        /// <summary>The descendant elements named name (any name when null) that have the attribute.</summary>
        public static XmlNodeList LookupDescendantsWithAttribute(this XmlNode node, string name, string attribute)
        {
            // Gets every descendant element in document order. A node that is neither a document
            // nor an element fails the cast and throws.
            XmlNodeList all = node is XmlDocument ? ((XmlDocument)node).GetElementsByTagName("*") : ((XmlElement)node).GetElementsByTagName("*");
            // A null name matches elements of any name. The attribute test uses HasAttribute, so
            // an empty attribute still counts.
            return new CustomXmlNodeList(all.Cast<XmlElement>().Where(e => (name == null || e.Name == name || e.LocalName == name) && e.HasAttribute(attribute)));
        }

        public static void AppendChildWithClone(this XmlNode node, XmlNode child)
        {
            // An XmlDocument's OwnerDocument is null, so a document node supplies itself.
            // ImportNode copies the child deeply into this document, since AppendChild rejects
            // nodes owned by another document.
            XmlDocument doc = node as XmlDocument ?? node.OwnerDocument;
            node.AppendChild(doc.ImportNode(child, true));
        }

        public static void InsertChildAt(this XmlNode node, int index, XmlNode child)
        {
            XmlNodeWrapper.InsertChildAt(node, index, child);
        }

        public static void Load(this XmlDocument doc, IUrl url)
        {
            XmlDocumentWrapper.Load(doc, url);
        }

        public static MemoryStream SaveToMemory(this XmlDocument doc, Encoding encoding)
        {
            MemoryStream stream = new MemoryStream();
            // CloseOutput = false keeps the stream open after the writer is disposed.
            // OmitDuplicates drops namespace declarations that repeat ones already in scope.
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = encoding, CloseOutput = false, NamespaceHandling = NamespaceHandling.OmitDuplicates }))
            {
                doc.Save(writer);
            }
            // Rewound so the caller, who owns the stream, reads from the start.
            stream.Position = 0;
            return stream;
        }

        public static XDocument Load(this XDocument doc, IUrl url)
        {
            // The instance it is called on is ignored and a new XDocument is returned, so callers
            // must use the return value. SetBaseUri records the file's location on the nodes.
            return XDocument.Load(url.ToFileSystemPath(), LoadOptions.PreserveWhitespace | LoadOptions.SetBaseUri);
        }

        public static void Save(this XDocument doc, IUrl url)
        {
            // Unlike XmlDocumentWrapper.Save, this creates no folder, so the target directory must
            // already exist. The file is UTF-8 without a byte-order mark, with a declaration only
            // if the document has one.
            using (XmlWriter writer = XmlWriter.Create(url.ToFileSystemPath(), new XmlWriterSettings { OmitXmlDeclaration = doc.Declaration == null, Encoding = new UTF8Encoding(false) }))
            {
                doc.Save(writer);
            }
        }
    }

    public static class XmlStringExtensions
    {
        public static string ToXmlText(this string text)
        {
            return XmlNodeCreator.ToXmlText(text);
        }

        public static string ToXmlAttributeText(this string text)
        {
            return XmlNodeCreator.ToXmlAttributeText(text);
        }

        public static int GetIntValue(this string text, int defaultValue)
        {
            return Value.GetIntValue(text, defaultValue);
        }
    }
}
