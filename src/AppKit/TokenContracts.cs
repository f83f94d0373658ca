using System;
using System.Collections.Generic;

namespace TELTATRO.AppKit
{
    public enum TagType
    {
        Start,
        End,
        Isolated,
        Spacing
    }

    /// <summary>
    /// An inline tag of a tagged string: its markup (Content) stands at Location in the text.
    /// </summary>
    public interface ITagToken : ICloneable
    {
        int Location { get; set; }
        string Name { get; }
        string Marker { get; }
        TagType Type { get; }
    }

    /// <summary>
    /// A tag that can carry subflows (translatable text inside the tag, such as an attribute).
    /// </summary>
    public interface ISubTagToken : ITagToken
    {
        string Content { get; }
        int ID { get; }
    }

    /// <summary>
    /// Text with inline tags, in the forms the converters and the XLIFF need.
    /// Enumerating it gives the items of a ';' list (one item where there is no list).
    /// </summary>
    public interface ITokenizedString : ICloneable, IEnumerable<ITokenizedString>
    {
        /// <summary>The text without tags, entities decoded.</summary>
        string DisplayString { get; }
        /// <summary>The text with its tags' markup in place (XML text form).</summary>
        string TaggedString { get; }
        /// <summary>The XLIFF inline form: text with bpt/ept/ph elements for the tags.</summary>
        string XliffString { get; }
        /// <summary>The text without tags, as it is stored (XML text form).</summary>
        string ComparisonString { get; }
        string ScrambledString { get; }
        string ScrambledXliffString { get; }
        bool IsEmpty { get; }
        int Length { get; }
        IList<ITagToken> Tags { get; }
        /// <summary>The string without the tags that enclose or lead and trail all its text.</summary>
        ITokenizedString Meat { get; }
        ITokenizedString Trim();
        ITokenizedString TrimWhitespace();
        ITokenizedString Substring(int start);
        ITokenizedString Substring(int start, int length);
        ITokenizedString Append(ITokenizedString other);
        ITokenizedString Append(ITokenizedString other, bool withSpace);
        ITokenizedString DetachEmptyTokenPrefix();
        ITokenizedString DetachEmptyTokenSuffix();
        ITokenizedString ReplaceMeat(ITokenizedString meat, ITokenizedString replacement);
        ITokenizedString ReplaceText(string text, string replacement);
        bool MatchesTagsWith(ITokenizedString other);
        ITokenizedString ApplyTokensTo(ITokenizedString other);
        void SubstituteSubflows(Func<ITagToken, ITagToken> mapper);
        string GetScrambledStringWithCrossReferences(IEnumerable<KeyValuePair<string, string>> lookup);
        string GetTaggedStringWithCrossReferences(IEnumerable<KeyValuePair<string, string>> lookup, bool needsSpacerAfter);
    }

    public static class XliffNamespaces
    {
        public const string Namespace_1_2 = "urn:oasis:names:tc:xliff:document:1.2";
    }

    public static class XliffStructure
    {
        public const string kXliffNamespace = XliffNamespaces.Namespace_1_2;
        public const string kXliffIDAttribute = "id";
        public const string kXliffApprovedAttribute = "approved";
        public const string kXliffYesValue = "yes";
        public const string kXliffNoValue = "no";
        public const string kXliffAltTransElementName = "alt-trans";
        public const string kTransUnitRestypeAttribute = "restype";
        public const string kTransUnitPhaseNameAttribute = "phase-name";
        public const string kTransUnitIsExcludedAttribute = "is-excluded";
        public const string kTransUnitIsHiddentextAttribute = "is-hiddentext";
    }

    public static class Branding
    {
        public static string Name { get { return "TELTATRO XliffKit"; } }
    }
}
