/*
 * Extracts the Term attribute of IndexLink elements whose link type is not seealso, keeping
 * AutoIndexParser's no-split behaviour and list-based replacement but giving terms their own
 * restype and display label.
 */
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using System.Xml;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	public class IndexLinkParser : AutoIndexParser
	{
		protected override string Xpath
		{
			// In XPath 1.0 a != comparison against a missing attribute is false, so IndexLink
			// elements with no LinkType attribute are not selected either.
			get { return "/descendant::IndexLink[@LinkType != 'seealso']/@Term"; }
		}

		public IndexLinkParser(IUrl url, string sourceLanguage)
			: base(url, sourceLanguage)
		{
		}

		protected override string RestypeForNode(XmlNode node)
		{
			switch (node.Name)
			{
				case "Term" :
					return "x-term";
				case "LinkedTerm":
					return "x-linkedterm";
			}

			return base.RestypeForNode(node);
		}

		protected override string CapitalizeForDisplay(string str)
		{
			switch(str)
			{
				case "Term" :
					return "Term";
				case "Linkedterm": 
					return "Linked Term";
			}

			return base.CapitalizeForDisplay(str);
		}
	}
}
