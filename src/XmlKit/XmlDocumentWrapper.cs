/*
 * Reads XML files named by IUrls into XmlDocuments and writes them back, and works out which known
 * kind of XML a file holds. Loading keeps whitespace nodes and fetches nothing external, so a
 * document saved again keeps its layout. Save creates the target folder first and writes a
 * declaration only when the document starts with one. SaveAsXhtml saves normally, then rewrites
 * the file's empty-element tags. GetFileType checks the DOCTYPE text first, then streams the file
 * only as far as its first element.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
    /// <summary>
    /// The kinds GetFileType can report; Unknown also covers files that could not be read or
    /// parsed.
    /// </summary>
    public enum KnownXmlFileType
    {
        Unknown,
        WordXml,
        PowerPoint2007Xml,
        DitaTopicOrMap,
        XHtmlDoc,
        InDesignInx,
        eMadBookFixedLayout
    }

    /// <summary>
    /// Loads and saves XML documents from IUrls, keeping their whitespace, and tells known XML file types apart.
    /// </summary>
    public static class XmlDocumentWrapper
    {
        public static string XhtmlURI { get { return "http://www.w3.org/1999/xhtml"; } }
        public static string DitaURI { get { return "http://dita.oasis-open.org/architecture/2005/"; } }
        public static string TorbeTraURI { get { return "http://www.teltatro.com/Schemas/TorbeTra.xsd"; } }

        /// <summary>
        /// Matches "&lt;!DOCTYPE" up to its closing "&gt;", including an optional bracketed
        /// internal subset with no "]" inside, e.g. "&lt;!DOCTYPE html&gt;" or "&lt;!DOCTYPE x
        /// [&lt;!ENTITY a "b"&gt;]&gt;".
        /// </summary>
        private static readonly Regex smDocType = new Regex(@"<!DOCTYPE[^>\[]*(\[[^\]]*\])?\s*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Root-element local names that GetFileType takes as DITA even without a DITA DOCTYPE.
        /// </summary>
        private static readonly string[] smDitaRoots = { "topic", "concept", "task", "reference", "map", "bookmap", "glossentry", "glossgroup" };

        public static void Load(XmlDocument doc, IUrl url)
        {
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;
            // DtdProcessing.Ignore skips any DOCTYPE. The reader's default, Prohibit, would throw
            // an XmlException on it.
            using (XmlReader reader = XmlReader.Create(url.ToFileSystemPath(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                doc.Load(reader);
            }
        }

        public static void LoadWithoutDocType(XmlDocument doc, IUrl url)
        {
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;
            // Only the first DOCTYPE match is removed (count 1), and the whole file is parsed from
            // text rather than through a reader.
            doc.LoadXml(smDocType.Replace(FileSystem.Shared.ReadStringFromDisk(url), String.Empty, 1));
        }

        public static void Save(XmlDocument doc, IUrl url)
        {
            // UTF8Encoding(false) writes no byte-order mark.
            Save(doc, url, new UTF8Encoding(false));
        }

        public static void Save(XmlDocument doc, IUrl url, Encoding encoding)
        {
            // The folder is created before XmlWriter.Create, which fails when the directory is
            // missing.
            FileSystem.Shared.CreateDirectory(url.ToFolder());
            using (XmlWriter writer = XmlWriter.Create(url.ToFileSystemPath(), new XmlWriterSettings { Encoding = encoding, OmitXmlDeclaration = !(doc.FirstChild is XmlDeclaration) }))
            {
                doc.Save(writer);
            }
        }

        /// <summary>Saves an XHTML document: empty elements are written as &lt;br /&gt;.</summary>
        public static void SaveAsXhtml(XmlDocument doc, IUrl url, Encoding encoding)
        {
            Save(doc, url, encoding);
            string text = File.ReadAllText(url.ToFileSystemPath(), encoding);
            // The pattern skips comments, processing instructions and end tags, and needs a final
            // character before "/>" that is neither a space nor a slash. So "<img src="a"/>"
            // becomes "<img src="a" />", while "<br />" is left alone.
            File.WriteAllText(url.ToFileSystemPath(), Regex.Replace(text, @"(<[^<>!?/][^<>]*[^ /])/>", "$1 />"), encoding);
        }

        public static bool IsXmlFile(IUrl url)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(url.ToFileSystemPath(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    // Reading to the end makes any well-formedness error surface as an
                    // XmlException. Other exceptions, such as a missing file, are not caught here
                    // and reach the caller.
                    while (reader.Read())
                    {
                    }
                }
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        public static KnownXmlFileType GetFileType(IUrl url)
        {
            try
            {
                // A DOCTYPE containing "DITA" (case-sensitive) settles the type before any
                // parsing.
                Match docType = smDocType.Match(FileSystem.Shared.ReadStringFromDisk(url));
                if (docType.Success && docType.Value.Contains("DITA"))
                    return KnownXmlFileType.DitaTopicOrMap;
                using (XmlReader reader = XmlReader.Create(url.ToFileSystemPath(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    // Records an "aid" processing instruction seen before the root, so a root
                    // named Document is then taken as InDesign INX.
                    bool inxInstruction = false;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.ProcessingInstruction:
                                if (reader.Name == "mso-application" && reader.Value.Contains("Word.Document"))
                                    return KnownXmlFileType.WordXml;
                                if (reader.Name == "mso-application" && reader.Value.Contains("PowerPoint.Show"))
                                    return KnownXmlFileType.PowerPoint2007Xml;
                                inxInstruction |= reader.Name == "aid";
                                break;
                            // Only the first element is examined. The checks run in order: WordML
                            // namespace, html, INX, eMadBook, then DITA. Every other root returns
                            // Unknown, and the rest of the file is never read.
                            case XmlNodeType.Element:
                                if (reader.NamespaceURI == "http://schemas.microsoft.com/office/word/2003/wordml")
                                    return KnownXmlFileType.WordXml;
                                if (reader.LocalName == "html")
                                    return KnownXmlFileType.XHtmlDoc;
                                if ((inxInstruction && reader.LocalName == "Document") || reader.NamespaceURI.StartsWith("http://ns.adobe.com/AdobeInDesign/"))
                                    return KnownXmlFileType.InDesignInx;
                                if (reader.LocalName == "eMadBook")
                                    return KnownXmlFileType.eMadBookFixedLayout;
                                if (Array.IndexOf(smDitaRoots, reader.LocalName) >= 0 || reader.GetAttribute("DITAArchVersion", DitaURI) != null)
                                    return KnownXmlFileType.DitaTopicOrMap;
                                return KnownXmlFileType.Unknown;
                        }
                    }
                }
            }
            catch (XmlException)
            {
            }
            catch (IOException)
            {
            }
            // Reached when reading or parsing fails, or when the reader finds no element at all.
            return KnownXmlFileType.Unknown;
        }
    }
}
