/*
 * Keeps text and its inline tags together: each tag stands in the text as one marker character,
 * and the tag list is kept in marker order, so the n-th marker always belongs to the n-th tag in
 * mTags. The factory methods build that pairing from tagged markup, XLIFF inline content or RTF,
 * and the constructor repairs it when markers are missing. Render walks the markers in order to
 * turn them back into markup, XLIFF elements or cross-referenced text. Substring, Meat,
 * ReplaceMeat and ApplyTokensTo return new strings with cloned tags. Append, the Detach methods,
 * SubstituteSubflows and Consolidate change this instance in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.MifKit;
using TELTATRO.XmlKit;

namespace TELTATRO.TextUtilitiesKit
{
    /// <summary>
    /// Text with inline tags. The text is kept in XML text form (entities as written), each tag standing in it as
    /// one marker character (TagHelpers) at the tag's Location; the i-th marker is the i-th tag.
    /// </summary>
    public class TokenizedString : ITokenizedString
    {
        /// <summary>
        /// Matches a fragment that ends in an unfinished entity such as "&amp;amp" or "&amp;#160",
        /// so that the enumerator does not split at the ';' that closes an entity.
        /// </summary>
        private static readonly Regex smEntityStart = new Regex(@"&#?\w+$");
        /// <summary>
        /// Matches comments, CDATA sections, processing instructions and element start or end tags;
        /// Singleline lets "." span line breaks inside comments and CDATA.
        /// </summary>
        private static readonly Regex smMarkup = new Regex(@"<!--.*?-->|<!\[CDATA\[.*?\]\]>|<\?.*?\?>|</?[A-Za-z_][^<>]*>", RegexOptions.Singleline);

        /// <summary>
        /// Text in XML text form, with one marker character for each tag.
        /// </summary>
        private string mText;
        /// <summary>
        /// Ordered by Location; Consolidate keeps each Location equal to the index of that tag's
        /// marker.
        /// </summary>
        private List<ITagToken> mTags;

        public TokenizedString(string text) : this(text, null)
        {
        }

        public TokenizedString(string text, IEnumerable<ITagToken> tags)
        {
            mText = text ?? String.Empty;
            // OrderBy is stable, so tags that share a Location keep the order they were given in.
            mTags = tags == null ? new List<ITagToken>() : tags.OrderBy(t => t.Location).ToList();
            // When the marker count differs from the tag count, all markers are removed and one is
            // inserted for each tag. Each Location is read as a position in the unmarked text plus
            // the markers already inserted. For text "ab" with two tags at 1, the first goes to
            // index 1 ("a?b") and the second to 1+1=2 ("a??b"). Locations below zero or past the
            // end are clamped.
            if (mText.Count(TagHelpers.IsMarker) != mTags.Count)
            {
                // markers missing: put each tag's marker at its location
                StringBuilder sb = new StringBuilder(TagHelpers.StripTokenMarkers(mText));
                int shift = 0;
                foreach (ITagToken tag in mTags)
                {
                    int at = Math.Min(Math.Max(tag.Location, 0) + shift, sb.Length);
                    sb.Insert(at, tag.Marker);
                    shift++;
                }
                mText = sb.ToString();
            }
            // Makes every Location match the marker that was actually placed.
            Consolidate();
        }

        /// <summary>
        /// Returns a new instance on each call, because Append changes the string it is called on.
        /// </summary>
        public static ITokenizedString Empty { get { return new TokenizedString(String.Empty); } }

        /// <summary>A string of text in XML text form, without tags.</summary>
        public static ITokenizedString Create(string text) { return new TokenizedString(text); }

        public static ITokenizedString CreateFromTagged(string tagged) { return CreateFromTagged(tagged, null); }

        /// <summary>
        /// Parses markup (XML text with elements, comments and processing instructions): each piece of markup, and each
        /// match of an untranslatable pattern, becomes a tag; the rest stays text.
        /// </summary>
        public static ITokenizedString CreateFromTagged(string tagged, IEnumerable<Regex> untranslatables)
        {
            tagged = tagged ?? String.Empty;
            List<KeyValuePair<Match, bool>> pieces = new List<KeyValuePair<Match, bool>>();
            // Untranslatable matches are flagged true, and empty matches are dropped. Markup
            // matches are flagged false.
            foreach (Regex r in untranslatables ?? Enumerable.Empty<Regex>())
                pieces.AddRange(r.Matches(tagged).Cast<Match>().Where(m => m.Length > 0).Select(m => new KeyValuePair<Match, bool>(m, true)));
            pieces.AddRange(smMarkup.Matches(tagged).Cast<Match>().Select(m => new KeyValuePair<Match, bool>(m, false)));

            StringBuilder text = new StringBuilder();
            List<ITagToken> tags = new List<ITagToken>();
            Stack<TagToken> open = new Stack<TagToken>();
            int position = 0;
            // Pieces are sorted by position, and a longer piece comes first at the same index. A
            // piece that starts inside one already taken is skipped. For example, if an
            // untranslatable covers 5..14, markup found at 7 is ignored.
            foreach (var piece in pieces.OrderBy(p => p.Key.Index).ThenByDescending(p => p.Key.Length))
            {
                Match m = piece.Key;
                if (m.Index < position)
                    continue;
                // Text between pieces is copied exactly as written.
                text.Append(tagged, position, m.Index - position);
                // Untranslatables, comments, CDATA, processing instructions and self-closing
                // elements become Isolated tags; "</" gives End and anything else gives Start.
                TagType type = piece.Value || m.Value.StartsWith("<!") || m.Value.StartsWith("<?") || m.Value.EndsWith("/>")
                    ? TagType.Isolated : m.Value.StartsWith("</") ? TagType.End : TagType.Start;
                TagToken tag;
                // An end tag takes the ID of the most recently opened start tag, paired by nesting
                // and not by element name. An end tag with no open start gets a new ID.
                if (type == TagType.End && open.Count > 0)
                {
                    tag = new TagToken(text.Length, m.Value, type, open.Pop().ID);
                }
                else
                {
                    // IDs are 1-based positions in the tag list, and the Location is the index
                    // where the marker is about to be appended.
                    tag = new TagToken(text.Length, m.Value, type, tags.Count + 1);
                    if (type == TagType.Start)
                        open.Push(tag);
                }
                tags.Add(tag);
                text.Append(tag.Marker);
                position = m.Index + m.Length;
            }
            text.Append(tagged, position, tagged.Length - position);
            return new TokenizedString(text.ToString(), tags);
        }

        public static ITokenizedString CreateFromXliff(string xliff) { return CreateFromXliff(xliff, null); }

        /// <summary>
        /// Parses XLIFF inline content: bpt, ept, ph and it carry their tag's markup; x, bx, ex and g stand for tags without it.
        /// </summary>
        public static ITokenizedString CreateFromXliff(string xliff, string datatype)
        {
            // A null or empty input gives an empty string with no tags.
            if (String.IsNullOrEmpty(xliff))
                return Empty;
            // The fragment is parsed inside a created root element, so several top-level nodes and
            // surrounding text can be read together; PreserveWhitespace keeps whitespace-only text
            // nodes.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            XmlElement root = doc.CreateElement("r", XliffNamespaces.Namespace_1_2);
            try
            {
                root.InnerXml = xliff;
            }
            catch (XmlException)
            {
                // Content that is not well-formed XML is kept whole as text with no tags.
                return new TokenizedString(xliff);
            }
            StringBuilder text = new StringBuilder();
            List<ITagToken> tags = new List<ITagToken>();
            ReadXliff(root, text, tags);
            return new TokenizedString(text.ToString(), tags);
        }

        /// <summary>
        /// Walks the nodes depth first and appends text and tag markers in document order. Comments
        /// and other nodes that are neither text nor elements are skipped.
        /// </summary>
        private static void ReadXliff(XmlNode parent, StringBuilder text, List<ITagToken> tags)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.Whitespace || node.NodeType == XmlNodeType.SignificantWhitespace)
                {
                    // Text nodes hold decoded characters, so they are turned back into XML text
                    // form to match mText.
                    text.Append(XmlNodeCreator.ToXmlText(node.Value));
                    continue;
                }
                XmlElement e = node as XmlElement;
                if (e == null)
                    continue;
                // The id comes from GetAttributeInt with the next list position as its default
                // argument; Math.Max keeps it at 1 or above.
                int id = Math.Max(1, XmlNodeExtensions.GetAttributeInt(e, "id", tags.Count + 1));
                switch (e.LocalName)
                {
                    case "bpt":
                    case "bx":
                        // For bpt the tag's markup is the element's inner text; bx has no content,
                        // so its markup is empty.
                        AddTag(text, tags, WithXid(new TagToken(text.Length, e.InnerText, TagType.Start, id), e));
                        break;
                    case "ept":
                    case "ex":
                        AddTag(text, tags, new TagToken(text.Length, e.InnerText, TagType.End, id));
                        break;
                    case "it":
                        // An isolated "it" becomes an End tag only for pos="close"; any other pos
                        // gives a Start tag.
                        AddTag(text, tags, new TagToken(text.Length, e.InnerText, e.GetAttribute("pos") == "close" ? TagType.End : TagType.Start, id));
                        break;
                    case "ph":
                    case "x":
                        // ctype "x-spacing" marks the placeholder as a Spacing tag, which ToXliff
                        // writes back with the same ctype.
                        AddTag(text, tags, WithXid(new TagToken(text.Length, e.InnerText, e.GetAttribute("ctype") == "x-spacing" ? TagType.Spacing : TagType.Isolated, id), e));
                        break;
                    // A g element becomes a Start and End pair with the same ID and no markup,
                    // with its content read in between.
                    case "g":
                        AddTag(text, tags, new TagToken(text.Length, String.Empty, TagType.Start, id));
                        ReadXliff(e, text, tags);
                        AddTag(text, tags, new TagToken(text.Length, String.Empty, TagType.End, id));
                        break;
                    default:
                        // Any other element, such as mrk, is dropped, and only its content is
                        // read.
                        ReadXliff(e, text, tags);
                        break;
                }
            }
        }

        /// <summary>The tag with the subflows that the element's xid names.</summary>
        private static TagToken WithXid(TagToken tag, XmlElement e)
        {
            if (e.HasAttribute("xid"))
                tag.Subflows = e.GetAttribute("xid").Split(' ').Select(x => (ISubTagToken)new SubTagToken(0, String.Empty, null, null, null, 0) { Xid = x }).ToList();
            return tag;
        }

        /// <summary>
        /// The caller sets the tag's Location to text.Length before this call, so it points at the
        /// marker appended here.
        /// </summary>
        private static void AddTag(StringBuilder text, List<ITagToken> tags, TagToken tag)
        {
            tags.Add(tag);
            text.Append(tag.Marker);
        }

        /// <summary>
        /// Parses RTF: control words, control symbols and braces become tags, escaped characters (\'hh, \uN, \\, \{, \})
        /// become text.
        /// </summary>
        public static ITokenizedString CreateFromRtf(string rtf)
        {
            return RtfTokenizer.Tokenize(rtf);
        }

        public string VariableType { get; set; }

        public IList<ITagToken> Tags { get { return mTags; } }

        public int Length { get { return mText.Length; } }

        public bool IsEmpty { get { return mText.Length == 0; } }

        public string ComparisonString { get { return mText; } }

        /// <summary>
        /// Drops the markers, then turns XML text form into plain characters.
        /// </summary>
        public string DisplayString { get { return XmlNodeCreator.FromXmlText(TagHelpers.StripTokenMarkers(mText)); } }

        /// <summary>
        /// Tags that are ISubTagToken give their Content, and other tags give their ToString text.
        /// </summary>
        public string TaggedString { get { return Render(mText, (tag, i) => tag is ISubTagToken ? ((ISubTagToken)tag).Content : tag.ToString()); } }

        public string ScrambledString { get { return Render(TagHelpers.Scramble(mText, 0, 2), (tag, i) => ((ISubTagToken)tag).Content); } }

        public string XliffString { get { return ToXliff(mText); } }

        public string ScrambledXliffString { get { return ToXliff(TagHelpers.Scramble(mText, 0, 2)); } }

        /// <summary>
        /// Replaces each marker with the text for the next tag in list order, so it depends on
        /// markers and mTags staying in step. Markers beyond the tag count are kept as characters.
        /// </summary>
        private string Render(string text, Func<ITagToken, int, string> tagText)
        {
            StringBuilder sb = new StringBuilder();
            int tagIndex = 0;
            foreach (char c in text)
            {
                if (TagHelpers.IsMarker(c) && tagIndex < mTags.Count)
                {
                    sb.Append(tagText(mTags[tagIndex], tagIndex));
                    tagIndex++;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private string ToXliff(string text)
        {
            // The text goes through EscapeXmlTextForm first, then each marker becomes an element.
            // For example, a Start tag with ID 3 becomes "<bpt xmlns=… id="3">" followed by its
            // content in XML text form and "</bpt>". Spacing and Isolated tags both become ph.
            return Render(XmlNodeCreator.EscapeXmlTextForm(text), (tag, i) =>
            {
                ISubTagToken sub = (ISubTagToken)tag;
                string element = tag.Type == TagType.Start ? "bpt" : tag.Type == TagType.End ? "ept" : "ph";
                string ctype = tag.Type == TagType.Spacing ? " ctype=\"x-spacing\"" : String.Empty;
                TagToken token = tag as TagToken;
                // Each subflow gives its Xid when it is a SubTagToken, otherwise its ID.
                string xid = token != null && token.Subflows != null && token.Subflows.Count > 0
                    ? String.Format(" xid=\"{0}\"", String.Join(" ", token.Subflows.Select(s => s is SubTagToken ? ((SubTagToken)s).Xid : s.ID.ToString(CultureInfo.InvariantCulture))))
                    : String.Empty;
                return String.Format(CultureInfo.InvariantCulture, "<{0} xmlns=\"{5}\" id=\"{1}\"{2}{3}>{4}</{0}>", element, sub.ID, ctype, xid, XmlNodeCreator.ToXmlText(sub.Content), XliffNamespaces.Namespace_1_2);
            });
        }

        public string GetTaggedStringWithCrossReferences(IEnumerable<KeyValuePair<string, string>> lookup, bool needsSpacerAfter)
        {
            return WithCrossReferences(mText, lookup);
        }

        public string GetScrambledStringWithCrossReferences(IEnumerable<KeyValuePair<string, string>> lookup)
        {
            return WithCrossReferences(TagHelpers.Scramble(mText, 0, 2), lookup);
        }

        /// <summary>The tagged string, the markers of each tag's subflows replaced by the text that lookup gives for their unit.</summary>
        private string WithCrossReferences(string text, IEnumerable<KeyValuePair<string, string>> lookup)
        {
            Dictionary<string, string> table = new Dictionary<string, string>();
            // When a key appears more than once in lookup, the last value wins.
            foreach (var pair in lookup ?? Enumerable.Empty<KeyValuePair<string, string>>())
                table[pair.Key] = pair.Value;
            return Render(text, (tag, i) =>
            {
                string content = ((ISubTagToken)tag).Content;
                TagToken token = tag as TagToken;
                if (token == null || token.Subflows == null)
                    return content;
                // Inside one tag's content, the n-th TokenRegex match is paired with the n-th
                // subflow.
                int next = 0;
                return TagHelpers.TokenRegex.Replace(content, m =>
                {
                    SubTagToken sub = next < token.Subflows.Count ? token.Subflows[next++] as SubTagToken : null;
                    string value;
                    // A match with no subflow, no Xid or no entry in lookup is left unchanged.
                    if (sub == null || sub.Xid == null || !table.TryGetValue(sub.Xid, out value))
                        return m.Value;
                    // a marker in a MIF string (`...') takes the text with MIF's escapes, one in an XML attribute with XML's
                    return m.Index > 0 && content[m.Index - 1] == '`' ? MifWriter.GetUnicodeStringValue(value, true, true) : XmlNodeCreator.ToXmlAttributeText(XmlNodeCreator.FromXmlText(value));
                });
            });
        }

        /// <summary>Sets each tag's Location to the place of its marker.</summary>
        public void Consolidate()
        {
            // Markers are given to tags in order. When there are fewer markers than tags, the
            // remaining tags keep their old Location.
            int tagIndex = 0;
            for (int i = 0; i < mText.Length && tagIndex < mTags.Count; i++)
            {
                if (TagHelpers.IsMarker(mText[i]))
                    mTags[tagIndex++].Location = i;
            }
        }

        public ITokenizedString Substring(int start)
        {
            return Substring(start, mText.Length - start);
        }

        public ITokenizedString Substring(int start, int length)
        {
            // Out-of-range arguments are clamped rather than rejected. On a length-5 string,
            // Substring(3, 100) gives start 3 and length 2; a negative length gives an empty
            // string.
            start = Math.Max(0, Math.Min(start, mText.Length));
            length = Math.Max(0, Math.Min(length, mText.Length - start));
            List<ITagToken> tags = new List<ITagToken>();
            // Only tags whose marker lies inside the range are cloned, and the clones are shifted
            // to the new start; this string's tags are untouched.
            foreach (ITagToken tag in mTags.Where(t => t.Location >= start && t.Location < start + length))
            {
                ITagToken copy = (ITagToken)tag.Clone();
                copy.Location -= start;
                tags.Add(copy);
            }
            return new TokenizedString(mText.Substring(start, length), tags);
        }

        public ITokenizedString Trim()
        {
            int start = 0, end = mText.Length;
            while (start < end && Char.IsWhiteSpace(mText[start]))
                start++;
            while (end > start && Char.IsWhiteSpace(mText[end - 1]))
                end--;
            return Substring(start, end - start);
        }

        /// <summary>
        /// Same as Trim.
        /// </summary>
        public ITokenizedString TrimWhitespace()
        {
            return Trim();
        }

        public ITokenizedString Append(ITokenizedString other)
        {
            return Append(other, false);
        }

        /// <summary>Appends other to this string, and returns it; withSpace puts a space between them where neither has one.</summary>
        public ITokenizedString Append(ITokenizedString other, bool withSpace)
        {
            // With withSpace, "a" + "b" becomes "a b", while "a " + "b" or "a" + " b" gets no
            // extra space.
            string next = other.ComparisonString;
            if (withSpace && mText.Length > 0 && !Char.IsWhiteSpace(mText[mText.Length - 1]) && !(next.Length > 0 && Char.IsWhiteSpace(next[0])))
                mText += " ";
            // The offset is taken after any added space, so each copied tag lands on its own
            // marker.
            int offset = mText.Length;
            foreach (ITagToken tag in other.Tags)
            {
                ITagToken copy = (ITagToken)tag.Clone();
                copy.Location += offset;
                mTags.Add(copy);
            }
            mText += next;
            return this;
        }

        /// <summary>Takes the whitespace and standalone tags that lead this string off it, and gives them.</summary>
        public ITokenizedString DetachEmptyTokenPrefix()
        {
            // Counts leading characters that are whitespace or tags that are neither Start nor
            // End, so paired tags stop the prefix.
            int start = 0;
            while (start < mText.Length && IsEmptyToken(start))
                start++;
            return Detach(0, start);
        }

        /// <summary>Takes the whitespace and standalone tags that trail this string off it, and gives them.</summary>
        public ITokenizedString DetachEmptyTokenSuffix()
        {
            int end = mText.Length;
            while (end > 0 && IsEmptyToken(end - 1))
                end--;
            return Detach(end, mText.Length - end);
        }

        /// <summary>
        /// The detached part is returned, and this instance keeps the rest. It is used only with
        /// ranges at the very start or very end.
        /// </summary>
        private ITokenizedString Detach(int start, int length)
        {
            ITokenizedString detached = Substring(start, length);
            TokenizedString rest = (TokenizedString)(start == 0 ? Substring(length) : Substring(0, start));
            mText = rest.mText;
            mTags = rest.mTags;
            return detached;
        }

        private bool IsEmptyToken(int index)
        {
            char c = mText[index];
            // TagAt relies on Locations matching the markers; First throws
            // InvalidOperationException when no tag has that Location.
            return Char.IsWhiteSpace(c) || (TagHelpers.IsMarker(c) && TagAt(index).Type != TagType.Start && TagAt(index).Type != TagType.End);
        }

        private ITagToken TagAt(int index)
        {
            return mTags.First(t => t.Location == index);
        }

        /// <summary>
        /// The string without the tags and whitespace that enclose all its text: a leading start tag goes with its end
        /// tag among the trailing ones, standalone tags at either end go too.
        /// </summary>
        public ITokenizedString Meat
        {
            get
            {
                // All whitespace and markers at both ends are stripped first, then boundaries are
                // widened again for tags whose partner stays inside.
                int start = 0, end = mText.Length;
                while (start < end && (Char.IsWhiteSpace(mText[start]) || TagHelpers.IsMarker(mText[start])))
                    start++;
                while (end > start && (Char.IsWhiteSpace(mText[end - 1]) || TagHelpers.IsMarker(mText[end - 1])))
                    end--;
                // Loops until stable, because moving one boundary changes which tags lie outside
                // the other. For "[S1]Hi[E1]", S1's end lies in the stripped tail, so both stay
                // out and the result is "Hi". For "[S1]Hi[E1] there", E1 is kept inside, so start
                // moves back to 0 and S1 is kept.
                bool changed = true;
                while (changed)
                {
                    changed = false;
                    foreach (ITagToken tag in mTags.Where(t => t.Location < start && t.Type == TagType.Start))
                    {
                        if (!mTags.Any(t => t.Type == TagType.End && ((ISubTagToken)t).ID == ((ISubTagToken)tag).ID && t.Location >= end))
                        {
                            start = tag.Location;
                            changed = true;
                            break;
                        }
                    }
                    foreach (ITagToken tag in mTags.Where(t => t.Location >= end && t.Type == TagType.End))
                    {
                        if (!mTags.Any(t => t.Type == TagType.Start && ((ISubTagToken)t).ID == ((ISubTagToken)tag).ID && t.Location < start))
                        {
                            end = tag.Location + 1;
                            changed = true;
                            break;
                        }
                    }
                }
                return Substring(start, end - start);
            }
        }

        public ITokenizedString ReplaceMeat(ITokenizedString meat, ITokenizedString replacement)
        {
            // Uses ordinal search on the marked text for the first occurrence only. Empty or
            // absent meat returns an unchanged clone.
            int index = mText.IndexOf(meat.ComparisonString, StringComparison.Ordinal);
            if (index < 0 || meat.Length == 0)
                return (ITokenizedString)Clone();
            // Prefix, replacement and suffix are joined with Append, which shifts each part's tags
            // by the length already built.
            TokenizedString result = (TokenizedString)Substring(0, index);
            result.Append(replacement);
            result.Append(Substring(index + meat.Length));
            return result;
        }

        public ITokenizedString ReplaceText(string text, string replacement)
        {
            // First looks for the text in the marked string; the replacement is then taken as
            // plain text with no tags.
            int index = String.IsNullOrEmpty(text) ? -1 : mText.IndexOf(text, StringComparison.Ordinal);
            if (index >= 0)
                return ReplaceMeat(Substring(index, text.Length), new TokenizedString(replacement));
            // Otherwise it looks in the rendered markup and reparses the edited whole, so tags are
            // rebuilt with new IDs and Locations.
            string tagged = TaggedString;
            index = String.IsNullOrEmpty(text) ? -1 : tagged.IndexOf(text, StringComparison.Ordinal);
            return index < 0 ? (ITokenizedString)Clone() : CreateFromTagged(tagged.Substring(0, index) + replacement + tagged.Substring(index + text.Length));
        }

        /// <summary>True when other has the same tags, by name and type, in the same order.</summary>
        public bool MatchesTagsWith(ITokenizedString other)
        {
            // Tags are compared pair by pair at the same position; content and IDs are not
            // compared.
            return other != null && mTags.Count == other.Tags.Count
                && mTags.Zip(other.Tags, (a, b) => a.Name == b.Name && a.Type == b.Type).All(same => same);
        }

        /// <summary>
        /// Other with this string's tags: each of its tags takes the markup of this string's tag in the same place in
        /// the order; the tags this string has beyond other's are added at its end, and those it lacks are dropped.
        /// </summary>
        public ITokenizedString ApplyTokensTo(ITokenizedString other)
        {
            // Other's text is kept, and its markers are filled in turn with clones of this
            // string's tags. With tags A, B, C and other "x[m]y", the result is "x A y B C". Extra
            // markers in other are dropped.
            StringBuilder text = new StringBuilder();
            List<ITagToken> tags = new List<ITagToken>();
            foreach (char c in other.ComparisonString)
            {
                if (!TagHelpers.IsMarker(c))
                {
                    text.Append(c);
                }
                else if (tags.Count < mTags.Count)
                {
                    AddCopy(text, tags, mTags[tags.Count]);
                }
            }
            while (tags.Count < mTags.Count)
                AddCopy(text, tags, mTags[tags.Count]);
            return new TokenizedString(text.ToString(), tags);
        }

        private static void AddCopy(StringBuilder text, List<ITagToken> tags, ITagToken tag)
        {
            ITagToken copy = (ITagToken)tag.Clone();
            copy.Location = text.Length;
            tags.Add(copy);
            text.Append(copy.Marker);
        }

        /// <summary>
        /// Each tag is replaced in place; Location is not adjusted, so the mapper should keep it.
        /// </summary>
        public void SubstituteSubflows(Func<ITagToken, ITagToken> mapper)
        {
            for (int i = 0; i < mTags.Count; i++)
                mTags[i] = mapper(mTags[i]);
        }

        public object Clone()
        {
            // The clone shares the immutable text but gets its own list of cloned tags, so Append
            // or Detach on the clone leaves this string as it is.
            TokenizedString clone = (TokenizedString)MemberwiseClone();
            clone.mTags = mTags.Select(t => (ITagToken)t.Clone()).ToList();
            return clone;
        }

        /// <summary>The items of a ';' list (an entity's ';' separates nothing), each its own string; the string itself where it holds no list.</summary>
        public IEnumerator<ITokenizedString> GetEnumerator()
        {
            // Splits at ';' unless the text since the last split ends in an entity start. "a;b"
            // gives "a" and "b", "x&amp;y" stays whole, and "a;" gives "a" and an empty string.
            int start = 0;
            for (int i = 0; i <= mText.Length; i++)
            {
                if (i == mText.Length || mText[i] == ';' && !smEntityStart.IsMatch(mText.Substring(start, i - start)))
                {
                    yield return Substring(start, i - start);
                    start = i + 1;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public override bool Equals(object obj)
        {
            TokenizedString other = obj as TokenizedString;
            // Compares the marked text and the rendered markup. The hash uses only mText, which
            // equal strings share.
            return other != null && other.mText == mText && other.TaggedString == TaggedString;
        }

        public override int GetHashCode() { return mText.GetHashCode(); }

        public override string ToString() { return TaggedString; }
    }

    /// <summary>
    /// A string of a MIF document: its XLIFF restype comes from the MIF statement it was read from.
    /// </summary>
    public class MifTokenizedString : TokenizedString
    {
        public MifTokenizedString(string statement, string text, IEnumerable<ITagToken> tags) : base(text, tags)
        {
            // The statement is lowercased after a fixed prefix. "ParaLine" gives "x-mif-paraline",
            // and a null statement gives "x-mif-".
            XliffType = "x-mif-" + (statement ?? String.Empty).ToLowerInvariant();
        }

        public string XliffType { get; private set; }
    }
}
