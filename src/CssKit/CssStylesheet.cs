/*
 * Parses a CSS file into rulesets and their declarations, keeping the whole text and, for each
 * declaration, the absolute offset of its value, so that Save can splice new quoted values into
 * that text and write everything else back unchanged. Load runs ParseBlock, which recurses into
 * at-rule blocks and hands each ruleset body to ParseDeclarations, which cuts it into pieces for
 * AddDeclaration. Comments and quoted strings are skipped throughout, so braces, semicolons or
 * colons inside them do not count. Load must run first; TranslatableItems then lists the quoted
 * values, Set on a ruleset records a replacement, and Save applies them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TELTATRO.CoreKit;

namespace TELTATRO.CssKit
{
    /// <summary>The value of a declaration, as written.</summary>
    public class CssExpression
    {
        internal CssExpression(string text)
        {
            Text = text;
        }

        /// <summary>
        /// Holds everything from just after the colon up to the ';' or '}', leading whitespace and
        /// comments included, which is why the members below strip or count them.
        /// </summary>
        public string Text { get; private set; }

        internal bool IsQuotedString
        {
            get
            {
                string t = CssStylesheet.StripComments(Text).Trim();
                // True only when, once comments and outer whitespace are gone, the value opens
                // with a quote and StringEnd lands on its last character; for 'a' 'b' the first
                // string closes at index 2 of 7, so it is not one string.
                return t.Length >= 2 && (t[0] == '"' || t[0] == '\'') && CssStylesheet.StringEnd(t, 0) == t.Length - 1;
            }
        }

        /// <summary>Where the quoted string starts in Text.</summary>
        internal int QuoteStart { get { return Text.Length - Text.TrimStart().Length; } }

        /// <summary>The value without its quotes (and without the escapes of its quotes).</summary>
        public string ToNakedString()
        {
            string t = CssStylesheet.StripComments(Text).Trim();
            // Drops the outer quotes and unescapes only the quote kind used, so 'it\'s' gives
            // it's; any other value comes back only stripped of comments and trimmed.
            return IsQuotedString ? t.Substring(1, t.Length - 2).Replace("\\" + t[0], t[0].ToString()) : t;
        }
    }

    public class CssDeclarationItem
    {
        internal CssDeclarationItem(string name, int valueStart, string value)
        {
            Name = name;
            ValueStart = valueStart;
            Expression = new CssExpression(value);
        }

        public string Name { get; private set; }
        public CssExpression Expression { get; private set; }
        /// <summary>
        /// Offset in the stylesheet text of the character just after the colon; Save adds
        /// QuoteStart to it to reach the opening quote.
        /// </summary>
        internal int ValueStart { get; private set; }
        /// <summary>
        /// Stays null until Set stores a replacement; Save rewrites only declarations where it is
        /// set.
        /// </summary>
        internal string NewValue { get; set; }
    }

    public class CssRulesetItem
    {
        internal CssRulesetItem(string selector)
        {
            Selector = selector;
            Declarations = new List<CssDeclarationItem>();
        }

        public string Selector { get; private set; }
        internal List<CssDeclarationItem> Declarations { get; private set; }

        /// <summary>Gives the declaration name the value, as a single-quoted string.</summary>
        public void Set(string name, string value)
        {
            // The last match is taken, so when a name repeats, the declaration that wins in CSS is
            // the one changed; Last throws InvalidOperationException when no declaration of that
            // name has a quoted value.
            CssDeclarationItem declaration = Declarations.Last(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && d.Expression.IsQuotedString);
            // Single quotes are escaped with a backslash, so it's is stored as 'it\'s'.
            declaration.NewValue = "'" + value.Replace("'", "\\'") + "'";
        }
    }

    /// <summary>
    /// A CSS file: its rulesets (inside @media and other blocks too) and their declarations. Saving writes the file
    /// back as it was read, but for the values that were set.
    /// </summary>
    public class CssStylesheet
    {
        /// <summary>
        /// Declarations with these names stay out of TranslatableItems even when quoted; the name
        /// is lowercased before the check.
        /// </summary>
        private static readonly string[] smNotText = { "font", "font-family", "src", "quotes" };
        private string mText = String.Empty;
        private readonly List<CssRulesetItem> mRulesets = new List<CssRulesetItem>();

        public IUrl SourceUrl { get; private set; }

        /// <summary>The declarations whose whole value is one quoted string of text, with their rulesets.</summary>
        public IEnumerable<KeyValuePair<CssRulesetItem, CssDeclarationItem>> TranslatableItems
        {
            get
            {
                return from ruleset in mRulesets
                       from declaration in ruleset.Declarations
                       where declaration.Expression.IsQuotedString && !smNotText.Contains(declaration.Name.ToLowerInvariant())
                       select new KeyValuePair<CssRulesetItem, CssDeclarationItem>(ruleset, declaration);
            }
        }

        /// <param name="strict">throw on braces that do not balance</param>
        public void Load(IUrl url, bool strict)
        {
            SourceUrl = url;
            mText = FileSystem.Shared.ReadStringFromDisk(url);
            // Clearing keeps a second Load from mixing in the rulesets of the earlier file.
            mRulesets.Clear();
            // The top-level ParseBlock stops before the end only at a '}' that closes nothing;
            // strict mode rejects that, otherwise the text after that brace is not parsed but is
            // still saved as it was.
            int end = ParseBlock(0, strict);
            if (strict && end < mText.Length)
                throw new InvalidDataException("Unbalanced '}' in " + url.Name);
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder(mText);
            // Replacements run from the highest offset down, so a value that changes length never
            // shifts the offsets still to be applied.
            foreach (CssDeclarationItem d in mRulesets.SelectMany(r => r.Declarations).Where(d => d.NewValue != null).OrderByDescending(d => d.ValueStart))
            {
                int quote = d.Expression.QuoteStart;
                // Only the quoted string is replaced: for Text ' "Hi" ' at ValueStart 40, quote is
                // 1 and StringEnd gives 4, so 4 characters from 41 are swapped and the surrounding
                // whitespace stays.
                int length = StringEnd(d.Expression.Text, quote) + 1 - quote;
                sb.Remove(d.ValueStart + quote, length).Insert(d.ValueStart + quote, d.NewValue);
            }
            FileSystem.Shared.WriteToDisk(sb.ToString(), SourceUrl);
        }

        /// <summary>Reads statements up to the '}' that closes this block; returns where it stopped.</summary>
        private int ParseBlock(int i, bool strict)
        {
            // Marks where the current statement's prelude begins; it moves past every ';' and
            // every closed block.
            int start = i;
            while (i < mText.Length)
            {
                char c = mText[i];
                if (c == '/' && i + 1 < mText.Length && mText[i + 1] == '*')
                {
                    // Comments and strings are jumped over whole so braces and semicolons inside
                    // them are ignored.
                    i = SkipComment(i);
                }
                else if (c == '"' || c == '\'')
                {
                    i = StringEnd(mText, i) + 1;
                }
                else if (c == ';')
                {
                    start = ++i;
                }
                else if (c == '}')
                {
                    // The '}' that closes the caller's block is returned unconsumed; the caller
                    // steps past it.
                    return i;
                }
                else if (c == '{')
                {
                    string prelude = StripComments(mText.Substring(start, i - start)).Trim();
                    // Blocks such as @media hold further rulesets and recurse; @font-face, @page
                    // and plain selectors hold declarations. The prefix checks are case-sensitive.
                    bool nested = prelude.StartsWith("@") && !prelude.StartsWith("@font-face") && !prelude.StartsWith("@page");
                    i = nested ? ParseBlock(i + 1, strict) : ParseDeclarations(new CssRulesetItem(prelude), i + 1);
                    // Both parsers return the index of the closing '}', or the text length when it
                    // never came, which marks an unclosed block.
                    if (i >= mText.Length)
                    {
                        if (strict)
                            throw new InvalidDataException("Unclosed '{' in " + SourceUrl.Name);
                        return i;
                    }
                    start = ++i;
                }
                else
                {
                    i++;
                }
            }
            return i;
        }

        private int ParseDeclarations(CssRulesetItem ruleset, int i)
        {
            // Registering before reading declarations lists rulesets in the order their '{'
            // appears, nested ones included.
            mRulesets.Add(ruleset);
            int start = i;
            int depth = 0;
            // Runs one past the end, where a virtual '}' closes the last declaration of an
            // unclosed block and the text length is returned.
            for (; i <= mText.Length; i++)
            {
                char c = i < mText.Length ? mText[i] : '}';
                if (c == '/' && i + 1 < mText.Length && mText[i + 1] == '*')
                {
                    i = SkipComment(i) - 1;
                    continue;
                }
                if (c == '"' || c == '\'')
                {
                    i = StringEnd(mText, i);
                    continue;
                }
                // Parenthesis depth keeps a ';' inside something like url(...) from ending the
                // declaration; a '}' ends it at any depth.
                depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                if ((c == ';' && depth == 0) || c == '}')
                {
                    AddDeclaration(ruleset, start, i);
                    start = i + 1;
                    if (c == '}')
                        return i;
                }
            }
            return i;
        }

        private void AddDeclaration(CssRulesetItem ruleset, int start, int end)
        {
            string text = mText.Substring(start, end - start);
            // The first colon outside comments splits name from value; a piece without one, such
            // as the empty text between ';;' or after the last ';', adds nothing.
            int colon = IndexOutsideComments(text, ':');
            if (colon < 0)
                return;
            string name = StripComments(text.Substring(0, colon)).Trim();
            if (name.Length > 0)
                ruleset.Declarations.Add(new CssDeclarationItem(name, start + colon + 1, text.Substring(colon + 1)));
        }

        private int SkipComment(int i)
        {
            int end = mText.IndexOf("*/", i + 2, StringComparison.Ordinal);
            return end < 0 ? mText.Length : end + 2;
        }

        internal static string StripComments(string text)
        {
            return System.Text.RegularExpressions.Regex.Replace(text, @"/\*.*?\*/", String.Empty, System.Text.RegularExpressions.RegexOptions.Singleline);
        }

        private static int IndexOutsideComments(string text, char c)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    // An unclosed comment hides the rest of the text, so no colon is found.
                    if (end < 0)
                        return -1;
                    i = end + 1;
                }
                else if (text[i] == c)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>The index of the quote that closes the string opening at start, past escaped quotes (the last index when it is not closed).</summary>
        internal static int StringEnd(string text, int start)
        {
            char quote = text[start];
            for (int i = start + 1; i < text.Length; i++)
            {
                // A backslash skips the next character, so for 'a\'b' from 0 the result is 5, not
                // 3.
                if (text[i] == '\\')
                    i++;
                else if (text[i] == quote)
                    return i;
            }
            return text.Length - 1;
        }
    }
}
