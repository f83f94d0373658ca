/*
 * Turns an RTF document into translatable units and back. GetSkeletonStrings tokenizes the
 * original file and cuts its body at each pair of backslash line breaks into paragraph segments.
 * It then writes a skeleton copy of the file in which each segment's first remaining occurrence is
 * replaced by a unit ID. PerformSplit collapses line breaks with ReduceWhitespace, lets the base
 * class split sentences, and then cuts each sentence around its par tags. When merging,
 * GetReplacementString escapes translated text before it goes back into RTF.
 */
namespace TELTATRO.XliffKit
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;

    using TELTATRO.CoreKit;

    using TELTATRO.AppKit;
    
    using TELTATRO.TextUtilitiesKit;

    public class RtfConverter : Converter
    {
        public RtfConverter(IUrl url, string sourceLanguage, XmlDocument filter)
            : base(url, sourceLanguage, filter)
        {
        }

        #region Overrides of Converter

        protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
        {
            var result = new List<KeyValuePair<string, ITokenizedString>>();

            // contents starts as the raw file and is rewritten one segment at a time, so it
            // becomes the skeleton written at the end.
            var contents = FileSystem.Shared.TryReadStringFromDisk(Original);
            var wholly = TokenizedString.CreateFromRtf(contents);
            wholly.DetachEmptyTokenPrefix();
            wholly.DetachEmptyTokenSuffix();
            ITokenizedString meat = wholly.Meat;
            // Two backslash line breaks in a row mark a paragraph boundary. For example, for ab,
            // then two backslash-newline pairs, then cd, the match is at index 2 with length 4,
            // giving segment ab and then startIndex 6 for cd.
            var paraStart = new Regex(@"(?<slashy>(\\\r?\n){2})", RegexOptions.Singleline);
            MatchCollection matches = paraStart.Matches(meat.ComparisonString);
            int startIndex = 0;
            if (matches.Count > 0)
            {
                foreach (Match m in matches)
                {
                    // A boundary sitting right at startIndex, such as at the very start or
                    // directly after another boundary, encloses no text, so it is skipped without
                    // producing a unit.
                    if (m.Index == startIndex)
                    {
                        startIndex = m.Index + m.Value.Length;
                        continue;
                    }
                    int length = m.Index - startIndex;
                    string key = meat.ComparisonString.Substring(startIndex, length);
                    var subTags = meat.Tags.Where(t => t.Location >= startIndex && t.Location < m.Index).ToList();
                    // Tag locations are shifted in place to be relative to the segment; each tag
                    // falls in only one range, so it is shifted once.
                    if (startIndex > 0)
                    {
                        foreach (var t in subTags)
                        {
                            t.Location -= startIndex;
                        }
                    }
                    // IDs are one-based and follow the order of result, so the first segment gets
                    // ID 1.
                    int id = result.Count + 1;
                    string transID = TranslationUnit.StringFromID(id);
                    var tokenized = new TokenizedString(key, subTags);
                    // Only the first remaining occurrence of the segment's tagged text in the file
                    // is swapped for the ID.
                    contents = new Regex(Regex.Escape(tokenized.TaggedString)).Replace(contents, transID, 1);
                    result.Add(new KeyValuePair<string, ITokenizedString>("rtf", tokenized));

                    startIndex = m.Index + m.Value.Length;
                }
            }

            // Text after the last boundary, or the whole body when no boundary matched, becomes
            // the final unit.
            if (startIndex < meat.ComparisonString.Length)
            {
                string key = meat.ComparisonString.Substring(startIndex);
                var subTags = meat.Tags.Where(t => t.Location >= startIndex).ToList();
                foreach (var t in subTags)
                {
                    t.Location -= startIndex;
                }
                int id = result.Count + 1;
                string transID = TranslationUnit.StringFromID(id);
                var tokenized = new TokenizedString(key, subTags);
                contents = new Regex(Regex.Escape(tokenized.TaggedString)).Replace(contents, transID, 1);
                result.Add(new KeyValuePair<string, ITokenizedString>("rtf", tokenized));
            }

            FileSystem.Shared.TryWriteToDisk(contents, Skeleton, Encoding.UTF8);
            return result;
        }

        protected override IEnumerable<ITokenizedString> PerformSplit(string type, ITokenizedString input)
        {
            ITokenizedString reduced = ReduceWhitespace(input);

            foreach (ITokenizedString sentence in base.PerformSplit(type, reduced))
            {
                int location = 0;
                // Each par tag takes up one character of the sentence, which is why location moves
                // on to par.Location + 1.
                var pars = sentence.Tags.Where(tag => tag.Name.EqualsIgnoreCase("par"));
                if (pars.Count() == 0)
                {
                    yield return sentence;
                }
                else
                {
                    foreach (var par in pars)
                    {
                        yield return sentence.Substring(location, par.Location - location);
                        var copiedPar = par.Clone() as TagToken;
                        copiedPar.Location = 0;
                        // The paragraph mark is yielded as its own one-character segment, built
                        // from a clone of the tag at position 0 so the sentence's own tag keeps
                        // its location.
                        yield return new TokenizedString(par.Marker, copiedPar.ToEnumerable());
                        location = par.Location + 1;
                    }
                    if (location < sentence.Length)
                    {
                        yield return sentence.Substring(location);
                    }
                }
            }
        }

        protected override ITokenizedString ReduceWhitespace(ITokenizedString str)
        {
            // Matches a whitespace, word character, question mark or exclamation mark followed by
            // one or more line breaks; the replacement keeps only that character and drops the
            // breaks.
            Regex regex = new Regex(@"([\s\w\?!])((\r?\n)+)", RegexOptions.Singleline);
            var tokens = str.Tags;
            int removed = 0;
            var repl = regex.Replace(
                str.ComparisonString,
                m =>
                {
                    int length = m.Groups[2].Value.Length;
                    if (tokens.Count > 0)
                    {
                        // m.Index counts in the unmodified string, while tag locations already
                        // reflect earlier removals, so removed is subtracted first. For example,
                        // ab CRLF cd with a tag at 4: the match at 1 removes 2 characters, moving
                        // the tag to 2, before the c in abcd.
                        var relevantTags = tokens.Where(tag => tag.Location > m.Index - removed);
                        foreach (var rt in relevantTags)
                        {
                            rt.Location -= length;
                        }
                    }
                    removed += length;
                    return m.Groups[1].Value;
                });

            // The returned string pairs the reduced text with the tag list whose locations were
            // adjusted above.
            return new TokenizedString(repl, tokens);
        }

        protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
        {
            // The base result is escaped with RtfTokenizer so that the translated text can be put
            // back into the RTF skeleton.
            string original = base.GetReplacementString(xlf, unit);
            return RtfTokenizer.Escape(original);
        }

        #endregion
    }
}
