/*
 * Reuses TOCParser unchanged, so TocEntry elements are extracted, given IDs in the skeleton and
 * replaced exactly as there.
 */
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	public class BrowseSequenceParser : TOCParser
	{
		public BrowseSequenceParser(IUrl url, string sourceLanguage)
			: base(url, sourceLanguage)
		{
		}
	}
}
