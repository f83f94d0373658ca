/*
 * Turns a plain text file into translation units line by line and writes a UTF-8 skeleton in which
 * each extracted text is replaced by its unit ID placeholder. Each non-blank trimmed line becomes
 * one unit, unless the filter document supplies a segment pattern in its settings element. With a
 * pattern, only the first capture group of each match within a line is extracted, and an optional
 * note pattern's first group is stored as a unit comment. Extracted text is XML-encoded, and
 * restore decodes the replacement string again.
 */
using System;
using System.Text;

using TELTATRO.CoreKit;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using System.Xml;

namespace TELTATRO.XliffKit
{
	public class PlainTextConverter : Converter
	{
		#region Properties

		/// <summary>
		/// Reads the segmentRegex attribute of the first child of the filter's settings element,
		/// building a new Regex on every access. Returns null when there is no filter, document
		/// element, settings element or child. A missing attribute yields an empty pattern, which
		/// the caller treats like no pattern.
		/// </summary>
		private Regex TextSegmentRegex
		{
			get
			{
                if (Filter != null && Filter.DocumentElement != null)
                {
                    var settings = Filter.DocumentElement.LookupChild("settings");
                    if (settings != null)
                    {
                        foreach (XmlNode node in settings)
                        {
                            return new Regex(node.GetAttributeString("segmentRegex", string.Empty));
                        }
                    }
                }
				return null;
			}
		}

		/// <summary>
		/// Same lookup as TextSegmentRegex, but for the noteRegex attribute.
		/// </summary>
		private Regex TextNoteRegex
		{
			get
			{
                if (Filter != null && Filter.DocumentElement != null)
                {
                    var settings = Filter.DocumentElement.LookupChild("settings");
                    if (settings != null)
                    {
                        foreach (XmlNode node in settings)
                        {
                            return new Regex(node.GetAttributeString("noteRegex", string.Empty));
                        }
                    }
                }
				return null;
			}
		}

		#endregion
		
		#region Construction/Destruction
		
		public PlainTextConverter(IUrl url, String sourceLanguage, XmlDocument filter) : 
			base(url, sourceLanguage, filter)
		{
		}
		
		#endregion
		
		#region Overrides

		protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
		{
			IList<KeyValuePair<string, ITokenizedString>> results =
				new List<KeyValuePair<string, ITokenizedString>>();
			string contents = FileSystem.Shared.ReadStringFromDisk(Original);
			// Each match is a run of non-newline characters (group 1) plus the line breaks after
			// it. Blank or whitespace-only lines are handed back unchanged below.
			var lineExpression = new Regex(@"([^\n\r]*)[\r\n]*", RegexOptions.Compiled | RegexOptions.Singleline);
			var result = lineExpression.Replace(contents, delegate(Match m)
			{
				if (m.Groups.Count < 2)
				{
					return m.Value;
				}
				var line = m.Groups[1].Value.Trim();
				if (String.IsNullOrEmpty(line))
				{
					return m.Value;
				}
				// Example: with segmentRegex `=\s*(.+)`, the line "name = Hello" yields unit
				// "Hello" and becomes "name = " followed by its placeholder.
				if (TextSegmentRegex != null && !String.IsNullOrEmpty(TextSegmentRegex.ToString()))
				{
					if (TextNoteRegex != null && !String.IsNullOrEmpty(TextNoteRegex.ToString()))
					{
						Match match = TextNoteRegex.Match(line);
						if (match.Success &&
							match.Groups.Count > 1)
						{
							// The note is stored under the unit count before this line's segments
							// are added.
							UnitComments[results.Count] = match.Groups[1].Value.Trim();
						}
					}
					var patternResult = TextSegmentRegex.Replace(line, delegate(Match mreg)
					{
						if (mreg.Groups.Count < 2 || String.IsNullOrEmpty(mreg.Groups[1].Value.Trim()))
						{
							return mreg.Value;
						}
						var lineToToken = mreg.Groups[1].Value.Trim();
						// The ID is taken before the Add, so it equals the 1-based number the new
						// unit receives.
						var unitID = TranslationUnit.StringFromID(results.Count + 1);
						results.Add(new KeyValuePair<string, ITokenizedString>("string",
							new TokenizedString(XmlNodeCreator.ToXmlText(lineToToken))));
						return mreg.Value.Replace(lineToToken, unitID);
					});
					// Replacing inside the full match keeps the line's leading and trailing
					// whitespace and its line breaks in the skeleton.
					return m.Value.Replace(line, patternResult);
				}
				// Without a segment pattern the whole trimmed line is one unit; e.g. "  Hello\r\n"
				// becomes "  " + placeholder + "\r\n".
				String value = TranslationUnit.StringFromID(results.Count + 1);
				results.Add(new KeyValuePair<string, ITokenizedString>("string", 
					new TokenizedString(XmlNodeCreator.ToXmlText(line))));
				return m.Value.Replace(line, value);				
			});
			FileSystem.Shared.WriteToDisk(result, Skeleton, Encoding.UTF8);
			return results;
		}

        protected override String GetReplacementString(XliffFile xlf, TranslationUnit unit)
        {
            // Clean up any quotes if this was an escaped file.
            return XmlNodeCreator.FromXmlText(base.GetReplacementString(xlf, unit));
        }

		#endregion
	}
}
