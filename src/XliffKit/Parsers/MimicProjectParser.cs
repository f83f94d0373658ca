using System;
using System.Xml;
using System.Collections.Generic;

using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.AppKit;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	//---------------------------------------------------------------------
	public class MimicProjectParser : Parser
	{
		protected override string Xpath
		{
			get
			{
				// Union of the three queries GetSkeletonStrings runs, so the two have to be
				// changed together when a node kind is added.
				return "/descendant::Section/@Title | /descendant::Variable | /descendant::Property[@Name='Label' or @Name='Title' or @Name='Tooltip'] | /descendant::AdobeAir/@Title | /descendant::AdobeAir/@Description";
			}
		}
		public MimicProjectParser (IUrl url, string sourceLanguage) : base (url, sourceLanguage) { }
		/// <summary>
		/// The three passes run in a fixed order, and each kept node takes the next 1-based ID.
		/// Section titles and Variables are numbered first, then Label/Title/Tooltip properties,
		/// then AdobeAir attributes. Empty nodes are skipped and use no ID.
		/// </summary>
		protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings ()
		{
			IList<KeyValuePair<string, ITokenizedString>> restypesAndStrings = new List<KeyValuePair<string, ITokenizedString>> ();
			XmlDocument xmlDocument = new XmlDocument ();
			XmlDocumentWrapper.Load (xmlDocument, Original);
			// replace all sources in all extractable nodes
			XmlNodeList xmlNodes = xmlDocument.SelectNodes ("/descendant::Section/@Title | /descendant::Variable");
			foreach (XmlNode xmlNode in xmlNodes) {
				if (!String.IsNullOrEmpty (xmlNode.InnerText)) {
					string restype = RestypeForNode (xmlNode);
					// The markup has to be read here, before InnerText below overwrites it with
					// the ID.
					ITokenizedString tokenizedString = TokenizedString.CreateFromRtf (xmlNode.InnerXml);
					restypesAndStrings.Add (new KeyValuePair<string, ITokenizedString> (restype, tokenizedString));
					xmlNode.InnerText = TranslationUnit.StringFromID (restypesAndStrings.Count);
				}
			}

			xmlNodes = xmlDocument.SelectNodes ("/descendant::Property[@Name='Label' or @Name='Title' or @Name='Tooltip']");
			foreach (XmlNode xmlNode in xmlNodes) {
				if (!String.IsNullOrEmpty (xmlNode.InnerText)) {
					string restype = RestypeForNode (xmlNode);
					ITokenizedString tokenizedString = TokenizedString.CreateFromRtf (xmlNode.InnerXml);
					restypesAndStrings.Add (new KeyValuePair<string, ITokenizedString> (restype, tokenizedString));
					xmlNode.InnerText = TranslationUnit.StringFromID (restypesAndStrings.Count);
				}
			}

			xmlNodes = xmlDocument.SelectNodes ("/descendant::AdobeAir/@Title | /descendant::AdobeAir/@Description");
			foreach (XmlNode xmlNode in xmlNodes) {
				if (!String.IsNullOrEmpty (xmlNode.InnerText)) {
					string restype = RestypeForNode (xmlNode);
					ITokenizedString tokenizedString = TokenizedString.CreateFromRtf (xmlNode.InnerXml);
					restypesAndStrings.Add (new KeyValuePair<string, ITokenizedString> (restype, tokenizedString));
					xmlNode.InnerText = TranslationUnit.StringFromID (restypesAndStrings.Count);
				}
			}

			// Saved only after all three passes, so the skeleton holds every placeholder.
			XmlDocumentWrapper.Save (xmlDocument, Skeleton);

			return restypesAndStrings;
		}

		protected override string RestypeForNode (XmlNode node)
		{
			string restype = base.RestypeForNode (node);

			if (node.Name == "Property") {
				string valueOfNamedAttribute = XmlNodeWrapper.GetAttributeString (node, "Name", String.Empty).ToLower ();
				if (String.IsNullOrEmpty (valueOfNamedAttribute)) {
					return restype;
				}

				// Name="Tooltip" gives the base restype plus "-tooltip", and a missing or empty
				// Name keeps the base restype.
				restype = restype + "-" + valueOfNamedAttribute;
			}

			return restype;
		}

		protected override string CapitalizeForDisplay (string str)
		{
			switch (str) {
				// Only this exact spelling is special-cased; any other string uses the base
				// capitalization.
				case "Adobeair":
					return "Adobe Air";
			}

			return base.CapitalizeForDisplay (str);
		}
	}
}
