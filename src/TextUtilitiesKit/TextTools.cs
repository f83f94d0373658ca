using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TELTATRO.AppKit;

namespace TELTATRO.TextUtilitiesKit
{
    /// <summary>
    /// Splits text into sentences: after . ! ? (and the full-width 。！？) with what closes them, where whitespace
    /// follows and the next word does not start in lower case, and after a line break tag (br). Each sentence keeps
    /// the whitespace that follows it.
    /// </summary>
    public class SegmentSplitter
    {
        private static readonly Dictionary<string, SegmentSplitter> smShared = new Dictionary<string, SegmentSplitter>();
        private static readonly Regex smSentenceEnd = new Regex("(?<=[.!?\u2026][\"'\u2019\u201D)\\]]*)\\s+(?=[^\\s])|(?<=[\u3002\uFF01\uFF1F])", RegexOptions.Compiled);
        private readonly CultureInfo mCulture;

        private SegmentSplitter(CultureInfo culture)
        {
            mCulture = culture;
        }

        public static SegmentSplitter GetShared(string language)
        {
            string key = language ?? String.Empty;
            lock (smShared)
            {
                SegmentSplitter splitter;
                if (!smShared.TryGetValue(key, out splitter))
                {
                    CultureInfo culture;
                    try { culture = CultureInfo.GetCultureInfo(key.Replace('_', '-')); }
                    catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }
                    smShared[key] = splitter = new SegmentSplitter(culture);
                }
                return splitter;
            }
        }

        public IEnumerable<ITokenizedString> Split(ITokenizedString input)
        {
            string text = input.ComparisonString;
            int start = 0;
            HashSet<int> lineBreaks = new HashSet<int>(input.Tags.Where(t => t.Name.Equals("br", StringComparison.OrdinalIgnoreCase)).Select(t => t.Location + 1));
            foreach (int next in smSentenceEnd.Matches(text).Cast<Match>().Select(m => m.Index + m.Length).Concat(lineBreaks).Distinct().OrderBy(i => i).ToList())
            {
                if (next <= start || next >= text.Length)
                    continue;
                if (!lineBreaks.Contains(next) && Char.IsLower(TagHelpers.StripTokenMarkers(text.Substring(next)).FirstOrDefault()))
                    continue;
                yield return input.Substring(start, next - start);
                start = next;
            }
            yield return input.Substring(start);
        }
    }

    /// <summary>
    /// RTF text: escaping for RTF, and the tagged string of an RTF text.
    /// </summary>
    public static class RtfTokenizer
    {
        private static readonly Regex smRtfCode = new Regex(@"(?<text>\\[\\{}]|\\'[0-9a-fA-F]{2})|(?<group>\{\\(\*|fonttbl|colortbl|stylesheet|info|listtable|listoverridetable|rsidtbl|generator)\b)|\\[a-zA-Z]+-?\d* ?|\\[^a-zA-Z\r\n]|[{}]", RegexOptions.Compiled);

        /// <summary>Escapes a tagged string for RTF: characters outside ASCII (as \uN?); its tags and escapes are RTF already.</summary>
        public static string Escape(string text)
        {
            if (text == null)
                return null;
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c > 0x7F)
                    sb.AppendFormat(CultureInfo.InvariantCulture, "\\u{0}?", (short)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// RTF as a tagged string: control words, control symbols and braces become tags (a group's braces a pair);
        /// the text, with its escaped characters (\\ \{ \} \'hh and the line break that ends a paragraph), stays as it
        /// is written, so that the tagged string gives back the RTF.
        /// </summary>
        internal static ITokenizedString Tokenize(string rtf)
        {
            rtf = rtf ?? String.Empty;
            StringBuilder text = new StringBuilder();
            List<ITagToken> tags = new List<ITagToken>();
            Stack<int> open = new Stack<int>();
            int position = 0;
            for (Match m = smRtfCode.Match(rtf); m.Success; m = smRtfCode.Match(rtf, position))
            {
                text.Append(rtf, position, m.Index - position);
                position = m.Index + m.Length;
                if (m.Groups["text"].Success)
                {
                    text.Append(m.Value);
                    continue;
                }
                string code = m.Groups["group"].Success ? rtf.Substring(m.Index, (position = GroupEnd(rtf, m.Index)) - m.Index) : m.Value;
                TagType type = code == "{" ? TagType.Start : code == "}" ? TagType.End : TagType.Isolated;
                int id = type == TagType.End && open.Count > 0 ? open.Pop() : tags.Count + 1;
                if (type == TagType.Start)
                    open.Push(id);
                TagToken tag = new TagToken(text.Length, code, null, Regex.Replace(m.Value.Trim().TrimStart('{', '\\'), @"-?\d+$", String.Empty), type, id);
                tags.Add(tag);
                text.Append(tag.Marker);
            }
            text.Append(rtf, position, rtf.Length - position);
            return new TokenizedString(text.ToString(), tags);
        }

        /// <summary>The index after the brace that closes the group opening at start.</summary>
        private static int GroupEnd(string rtf, int start)
        {
            int depth = 0;
            for (int i = start; i < rtf.Length; i++)
            {
                if (rtf[i] == '\\')
                    i++;
                else if (rtf[i] == '{')
                    depth++;
                else if (rtf[i] == '}' && --depth == 0)
                    return i + 1;
            }
            return rtf.Length;
        }
    }

    /// <summary>
    /// The edit distance of two strings (insertions, deletions and substitutions), computed only in a band around the
    /// main diagonal that doubles until the distance fits in it (Ukkonen's cut-off, which Berghel and Roach refined).
    /// </summary>
    public class BerghelDistance
    {
        public static BerghelDistance Shared { get; } = new BerghelDistance();

        public int Compute(string a, string b)
        {
            a = a ?? String.Empty;
            b = b ?? String.Empty;
            if (a.Length < b.Length)
            {
                string t = a; a = b; b = t;
            }
            // band grows until the distance found fits inside it
            for (int band = 1; ; band *= 2)
            {
                int d = Banded(a, b, band);
                if (d <= band || band >= a.Length)
                    return d;
            }
        }

        private static int Banded(string a, string b, int band)
        {
            int infinity = a.Length + b.Length + 1;
            int[] previous = new int[b.Length + 1];
            int[] current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
                previous[j] = j <= band ? j : infinity;
            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 0; j <= b.Length; j++)
                    current[j] = infinity;
                if (i <= band)
                    current[0] = i;
                for (int j = Math.Max(1, i - band); j <= Math.Min(b.Length, i + band); j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
                }
                int[] swap = previous; previous = current; current = swap;
            }
            return previous[b.Length];
        }
    }
}
