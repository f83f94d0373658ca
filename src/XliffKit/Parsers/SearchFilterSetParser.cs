/*
 * Extracts the Name attribute of every SearchFilter element as a translation unit, each tagged
 * with one fixed restype.
 */
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using System.Xml;
using System.Diagnostics;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	public class SearchFilterSetParser : Parser
	{
		protected override string Xpath
		{
			get { return "/descendant::SearchFilter/@Name"; }
		}

		public SearchFilterSetParser(IUrl url, string sourceLanguage)
			: base(url, sourceLanguage)
		{
		}

		[DebuggerStepThrough]
		protected override string RestypeForNode(XmlNode node)
		{
			// Every selected node is a Name attribute, so no switch on node.Name is needed.
			return "x-search_filter_name";
		}
	}
}
