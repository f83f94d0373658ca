/*
 * Extracts a skin's translatable strings: the root Comment and Title attributes, both
 * HtmlHelpOptions jump texts and each Property element whose Name starts with Label, giving each a
 * restype by node name.
 */
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using System.Xml;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	public class SkinParser : Parser
	{
		protected override string Xpath
		{
			get { return "/CatapultSkin/@Comment | /CatapultSkin/@Title | /descendant::HtmlHelpOptions/@Jump1Text | /descendant::HtmlHelpOptions/@Jump2Text | /descendant::Property[starts-with(@Name, 'Label')] "; }
		}

		public SkinParser(IUrl url, string sourceLanguage)
			: base(url, sourceLanguage)
		{
		}

		protected override string RestypeForNode(XmlNode node)
		{
			switch (node.Name)
			{
				case "Jump1Text" :
				case "Jump2Text": 
				return "x-html_help_jump_text";
				case "Comment":
					return "x-skin_comment";
				case "Title":
					return "x-tooltip";
				// Property is the only element the Xpath selects; the other cases match attribute
				// names.
				case "Property":
					return "x-style_property";
			}

			return base.RestypeForNode(node);
		}
	}
}
