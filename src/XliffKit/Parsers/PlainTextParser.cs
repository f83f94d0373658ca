/*
 * Treats each non-blank line of a text file as one string. GetSkeletonStrings swaps each line's
 * trimmed text for a numbered placeholder, keeps the surrounding spaces and line breaks, and
 * writes the result as the UTF-8 skeleton. On restore, each placeholder becomes the joined display
 * text of its target segments.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
    public class PlainTextParser : Parser
    {
        public PlainTextParser(IUrl url, string sourceLanguage)
            : base(url, sourceLanguage)
        { }

        protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
        {
            IList<KeyValuePair<string, ITokenizedString>> results = new List<KeyValuePair<string, ITokenizedString>>();

            string text = FileSystem.Shared.ReadStringFromDisk(Original);
            // Each match is one line's text plus the whole run of line breaks after it, so blank
            // lines are absorbed into the match before them. "a\r\n\r\nb" matches as "a\r\n\r\n"
            // and "b", and gets placeholders only for "a" and "b".
            Regex lineFinder = new Regex(@"([^\n\r]*)[\r\n]*", RegexOptions.Compiled | RegexOptions.Singleline);
            string skeletonText = lineFinder.Replace(text, (m) => {
                if (m.Groups.Count < 2)
                    return m.Value;

                string captured = m.Groups[1].Value.Trim();
                if (string.IsNullOrEmpty(captured))
                    return m.Value;

                // The number is taken as Count + 1 before the add, which equals the position
                // Extract gives the unit.
                string replacement = TranslationUnit.StringFromID(results.Count + 1);
				results.Add(new KeyValuePair<string, ITokenizedString>("string", new TokenizedString(captured)));
                // Replace swaps the trimmed text within this line's match only, keeping
                // indentation and line breaks around it.
                return m.Value.Replace(captured, replacement);
            });

            FileSystem.Shared.WriteToDisk(skeletonText, Skeleton, Encoding.UTF8);

            return results;
        }

        protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
        {
            if (unit.SegmentCount == 0)
            {
                return string.Empty;
            }

            StringBuilder result = new StringBuilder();
            foreach (Segment seg in unit.Target)
            {
                // Display strings are joined, so any markup tokens are dropped; a unit with no
                // segments gives an empty line.
                result.Append(seg.DisplayString);
            }

            return result.ToString();
        }
    }
}
