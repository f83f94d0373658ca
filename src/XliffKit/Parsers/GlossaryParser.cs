/*
 * Extracts every Term and Definition element for translation, preferring an element's Translation
 * attribute over the base relevant text whenever that attribute is present.
 */
using System;
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using System.Xml;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	public class GlossaryParser : Parser
	{
		protected override string Xpath
		{
            get { return "/descendant::Term | /descendant::Definition"; }
		}

		public GlossaryParser(IUrl url, string sourceLanguage)
			: base(url, sourceLanguage)
		{
		}

		internal override String GetRelevantText(XmlNode node)
		{
			// Passing null as the default lets the ?? below tell a missing Translation attribute
			// apart from one that is present.
			string retval = XmlNodeWrapper.GetAttributeString(node, "Translation", null);
			return retval ?? base.GetRelevantText(node);
		}
	}
}
