/*
 * Extracts each data element's value when it has no type or mimetype attribute, the resx marking
 * of a plain string; the base Parser does all else.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.XliffKit
{
	//---------------------------------------------------------------------
	public class ResxParser : Parser
	{
		//---------------------------------------------------------------------
		protected override string Xpath
		{
			get
			{
				return "//data[not(@type) and not(@mimetype)]/value";
			}
		}

		//---------------------------------------------------------------------
		public ResxParser (IUrl url, string sourceLanguage) : base (url, sourceLanguage) { }
	}
}
