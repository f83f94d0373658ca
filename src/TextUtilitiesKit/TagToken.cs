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
    /// An inline tag: its markup (Content) stands in the text of a TokenizedString as one marker character at Location.
    /// </summary>
    public class TagToken : ISubTagToken
    {
        public TagToken(int location, string content, TagType type, int id)
            : this(location, content, null, TagHelpers.TagName(content), type, id)
        {
        }

        public TagToken(int location, string content, string cssType, string name, TagType type, int id)
        {
            Location = location;
            Content = content ?? String.Empty;
            CssType = cssType;
            Name = name ?? String.Empty;
            Type = type;
            ID = id;
        }

        public int Location { get; set; }
        public string Content { get; protected set; }
        public string CssType { get; private set; }
        public string Name { get; private set; }
        public TagType Type { get; private set; }
        public int ID { get; set; }

        /// <summary>The subflows whose markers stand in Content, in their order.</summary>
        public IList<ISubTagToken> Subflows { get; set; }

        public string Marker { get { return TagHelpers.MarkerFor(Type).ToString(); } }

        public virtual object Clone()
        {
            TagToken clone = (TagToken)MemberwiseClone();
            if (Subflows != null)
                clone.Subflows = new List<ISubTagToken>(Subflows);
            return clone;
        }

        public override string ToString() { return Content; }
    }

    /// <summary>
    /// The text of a subflow: translatable text inside a tag (an attribute, an index entry), extracted as its own unit Xid.
    /// </summary>
    public class SubTagToken : TagToken
    {
        public SubTagToken(int start, string text, string restype, string datatype, string name, int id)
            : base(start, text, restype, name, TagType.Isolated, id)
        {
            Datatype = datatype;
        }

        public string Datatype { get; private set; }

        /// <summary>The ID of the trans-unit that holds this subflow's text.</summary>
        public string Xid { get; set; }
    }

    /// <summary>
    /// A note attached to a piece of text.
    /// </summary>
    public class Comment
    {
    }

    public static class TagHelpers
    {
        private const char kStartMarker = '\uE101';
        private const char kEndMarker = '\uE102';
        private const char kIsolatedMarker = '\uE103';
        private const char kSpacingMarker = '\uE104';
        private static readonly Regex smTagName = new Regex(@"^<[/!?]?\s*([\w:.\-]+)");
        private static readonly Regex smEntity = new Regex(@"^&(#\d+|#x[0-9a-fA-F]+|\w+);");

        /// <summary>Matches one tag marker character.</summary>
        public static Regex TokenRegex { get; } = new Regex("[\uE101-\uE104]");

        /// <summary>The marker of a spacing placeholder.</summary>
        public static string PlaceholderMarker { get { return kSpacingMarker.ToString(); } }

        public static bool IsMarker(char c) { return c >= kStartMarker && c <= kSpacingMarker; }

        internal static char MarkerFor(TagType type)
        {
            switch (type)
            {
                case TagType.Start: return kStartMarker;
                case TagType.End: return kEndMarker;
                case TagType.Spacing: return kSpacingMarker;
                default: return kIsolatedMarker;
            }
        }

        internal static string TagName(string content)
        {
            Match m = smTagName.Match(content ?? String.Empty);
            return m.Success ? m.Groups[1].Value : String.Empty;
        }

        public static string StripTokenMarkers(string s)
        {
            return s == null ? null : TokenRegex.Replace(s, String.Empty);
        }

        /// <summary>
        /// The text made unreadable for a trial: from start on, every interval-th letter or digit becomes the next one
        /// (z to a, 9 to 0). Entities and tag markers stay as they are.
        /// </summary>
        public static string Scramble(string text, int start, int interval)
        {
            if (String.IsNullOrEmpty(text))
                return text;
            StringBuilder sb = new StringBuilder(text.Length);
            int count = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                Match entity = c == '&' ? smEntity.Match(text.Substring(i)) : Match.Empty;
                if (entity.Success)
                {
                    sb.Append(entity.Value);
                    i += entity.Length - 1;
                    continue;
                }
                if (Char.IsLetterOrDigit(c) && i >= start && count++ % Math.Max(interval, 1) == 0)
                    c = c == 'z' ? 'a' : c == 'Z' ? 'A' : c == '9' ? '0' : (Char.IsLetterOrDigit((char)(c + 1)) ? (char)(c + 1) : c);
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public static class WordIllegalCharacters
    {
        /// <summary>True for a tag that stands for a character Word documents cannot hold as text (a control character).</summary>
        public static bool IsIllegalCharTag(this ITagToken tag)
        {
            string content = tag is ISubTagToken ? ((ISubTagToken)tag).Content : tag.ToString();
            if (String.IsNullOrEmpty(content))
                return false;
            Match reference = Regex.Match(content, @"^&#(x(?<hex>[0-9a-fA-F]+)|(?<dec>\d+));$");
            int code = reference.Success
                ? (reference.Groups["hex"].Success ? Int32.Parse(reference.Groups["hex"].Value, NumberStyles.HexNumber) : Int32.Parse(reference.Groups["dec"].Value))
                : (content.Length == 1 ? content[0] : -1);
            return code >= 0 && code < 0x20 && code != '\t' && code != '\n' && code != '\r';
        }
    }
}
