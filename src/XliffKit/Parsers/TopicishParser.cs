/*
 * Builds its extraction XPath on first use from the TagRules.tags resource: every TorbeTra segment
 * plus the XPaths and block-level tags of each tagset mapped to the original's extension. The
 * xhtml, dita and TorbeTra prefixes are registered at construction so those expressions can
 * resolve.
 */
using System.Xml;
using System;
using System.Linq;
using System.Text;
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit
{
	public class TopicishParser : Parser
	{
		string mXpath;

		protected override string Xpath
		{
			get
			{
				// The union is cached after its first build, and it is never empty because it
				// always starts with the segment path.
				if (!String.IsNullOrEmpty(mXpath))
				{
					return mXpath;
				}
				mXpath = XpathForTranslatableNodes();
				return mXpath;
			}
		}

		public TopicishParser(IUrl url, string sourceLanguage)
			: base(url, sourceLanguage)
		{
            NamespaceManager.AddNamespace("xhtml", XmlDocumentWrapper.XhtmlURI);
            NamespaceManager.AddNamespace("dita", XmlDocumentWrapper.DitaURI);
            NamespaceManager.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);
		}

		protected string XpathForTranslatableNodes()
		{
			StringBuilder retval = new StringBuilder("//TorbeTra:segment");

			XmlDocument doc = new XmlDocument();

			TELTATRO.CoreKit.IUrl tagsURL = new TELTATRO.CoreKit.Url("resources:Tags/TagRules.tags");
			XmlDocumentWrapper.Load(doc, tagsURL);

			XmlNodeList maps = XmlNodeWrapper.LookupDecendants(doc.DocumentElement, "Map");

			StringList tagsetNames = new StringList();
			foreach (XmlNode node in maps)
			{
				string extensions = XmlNodeWrapper.GetAttributeString(node, "ExtensionList", String.Empty);

				// The first Map with no ExtensionList or a matching one wins, so map order in the
				// resource sets priority and a Map without extensions acts as a catch-all.
				if (String.IsNullOrEmpty(extensions) || Original.HasExtensionIn(extensions))
				{
					tagsetNames = XmlNodeWrapper.GetAttributeStringList(node, "TagsetNames", ';');
					break;
				}
			}


			foreach (string name in tagsetNames)
			{
				string nodeXpath = String.Format("/Tags/Tagset[@Name='{0}']/XPaths/XPath", name);

				XmlNodeList xpaths = doc.DocumentElement.SelectNodes(nodeXpath);
				if (xpaths != null)
				{
					foreach (XmlNode node in xpaths)
					{
						// XPaths are appended verbatim, while block-level tag names get // so they
						// match at any depth, e.g. a tag p yields //TorbeTra:segment | //p.
						retval.Append(" | ");
						retval.Append(node.InnerText);
					}
				}
				nodeXpath = String.Format("/Tags/Tagset[@Name='{0}']/Blocklevel/Tag", name);
				xpaths = doc.DocumentElement.SelectNodes(nodeXpath);

				if (xpaths != null)
				{
					foreach (XmlNode node in xpaths)
					{
						retval.Append(" | ");
						retval.Append("//" + node.InnerText);
					}
				}
			}
			return retval.ToString();
		}
	}
}
