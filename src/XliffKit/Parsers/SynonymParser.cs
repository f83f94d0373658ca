/*
 * Extracts the From and To attributes of DirectionalSynonym elements and the Word children of
 * SynonymGroup elements, tagging each by kind.
 */
using System.Xml;

using TELTATRO.CoreKit;

namespace TELTATRO.XliffKit
{
	//---------------------------------------------------------------------
	public class SynonymParser : Parser
	{
		//---------------------------------------------------------------------
		protected override string Xpath
		{
			get
			{
				return "/descendant::DirectionalSynonym/@To | /descendant::DirectionalSynonym/@From | /descendant::SynonymGroup/Word";
			}
		}

		//---------------------------------------------------------------------
		public SynonymParser (IUrl url, string sourceLanguage) : base (url, sourceLanguage) { }

		//---------------------------------------------------------------------
		protected override string RestypeForNode (XmlNode node)
		{
			// An attribute node's Name is the attribute name, so From and To map to x-directional
			// and Word to x-group; any other name goes to the base.
			switch (node.Name) {
				case "From":
				case "To":
					return "x-directional";
				case "Word":
					return "x-group";

			}

			return base.RestypeForNode (node);
		}
	}
}
