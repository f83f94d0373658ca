/*
 * Adapts the XHTML converter for page layouts. It extracts the title, headings, paragraphs, divs
 * and table cells, plus alt and title attributes of images and linked elements as subflows, and
 * reports its own datatype.
 */
namespace TELTATRO.XliffKit
{
	using System.Xml;
	using TELTATRO.AppKit;
	using TELTATRO.CoreKit;
	using TELTATRO.TextUtilitiesKit;
	using TELTATRO.XmlKit;

	public class PageLayoutConverter: XhtmlConverter
	{
		#region Constructors
		public PageLayoutConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter)
		{
		}
		#endregion

		#region Override Methods
		protected override string Xpath
		{
			get
			{
				// A title already holding a segment child is skipped, so it is not extracted
				// twice.
				return "//xhtml:html/xhtml:head/xhtml:title[not(child::TorbeTra:segment)] | //xhtml:h1 | //xhtml:h2 | //xhtml:h3 | //xhtml:h4 | //xhtml:h5 | //xhtml:h6 | //xhtml:p | //xhtml:div | //xhtml:td | //xhtml:th";
			}
		}

		protected override string SubflowXpath
		{
			get
			{
				return ".//xhtml:img/@alt | .//xhtml:img/@title | .//*[@href]/@alt | .//*[@href]/@title";
			}
		}

		protected override string KeywordConceptXpath
		{
			get
			{
				// An empty XPath leaves this converter without keyword concepts.
				return string.Empty;
			}
		}

		protected override string Datatype
		{
			get
			{
				return "flpgl";
			}
		}
		#endregion

	}
}
