namespace TELTATRO.XliffKit
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using TELTATRO.AppKit;
    using TELTATRO.CoreKit;
    using static TELTATRO.CoreKit.FileSystem;
    using TELTATRO.TextUtilitiesKit;
    using TELTATRO.XmlKit;

    public class JavaPropertiesConverter : Converter
    {
        /// <summary>
        /// Holds one key per extracted value, in result order, so entry n names the key of ID n;
        /// continuation lines repeat the most recent key. It is never cleared, so a second
        /// extraction on the same instance appends again.
        /// </summary>
        private List<string> mSourceCommentEntries;

        // Constructors
        public JavaPropertiesConverter(IUrl url, string sourceLanguage, XmlDocument filter)
            : base(url, sourceLanguage, filter)
        {
            this.Original = url;
            this.Skeleton = this.Original.AddExtension("skl");
            this.mSourceCommentEntries = new List<string>();
        }

        // Properties
        public override List<string> SourceCommentEntries
        {
            get
            {
                return this.mSourceCommentEntries;
            }
        }

        // Methods
        protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit, bool scrambleIfTrial)
        {
            // Undoes the ToXmlText applied when the value was extracted, before escaping for the
            // properties format.
            string replacingString = XmlNodeCreator.FromXmlText(base.GetReplacementString(xlf, unit, scrambleIfTrial));

            var latin1Encoding = Encoding.GetEncoding("ISO-8859-1");
            var unicodeEncoding = Encoding.UTF8;

            // Convert the string to Latin-1, using Unicode escape codes for the unconvertable chars
            var result = new StringBuilder();

            for (int i = 0; i < replacingString.Length; i++)
            {
                char c = replacingString[i];

                // If the character has no Latin-1 representation, convert it to a Unicode escape sequence.
                byte[] unicodeBytes = unicodeEncoding.GetBytes(c.ToString());
                byte[] latin1Bytes = Encoding.Convert(unicodeEncoding, latin1Encoding, unicodeBytes);
                if (latin1Encoding.GetString(latin1Bytes) != c.ToString())
                {
                    result.Append(string.Format("\\u{0}", Convert.ToUInt32(c).ToString("X4")));
                }
                else
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }

        protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
        {
            IList<KeyValuePair<string, ITokenizedString>> results = new List<KeyValuePair<string, ITokenizedString>>();

            // Convert everything to a string.
            var input = Shared.ReadStringFromDisk(this.Original);

            // Find encoded unicode sequences in skeleton and replace these with their actual character values
            var unicodeEncodingRegex = new Regex(@"\\[uU]([0-9A-Fa-f]{4})");
            input = unicodeEncodingRegex.Replace(
                input,
                match =>
                {
                    // Substring(2) drops the backslash and the u, leaving the four hex digits.
                    return ((char)int.Parse(match.Value.Substring(2), NumberStyles.HexNumber)).ToString();
                });

            // Match entire lines
            var lineRegex = new Regex(@"([^\n\r]*)[\r\n]*", RegexOptions.Compiled | RegexOptions.Singleline);
            // These two values persist across calls of the lambda below and carry continuation
            // state from one line to the next.
            string mostRecentKey = string.Empty;
            bool endOfLineWasEscaped = false;
            var keyDelimiterChars = new[] { ':', '=', ' ', '\t', '\f' };
            var skeleton = lineRegex.Replace(
                input,
                m =>
                {
                    // Not enough matches.
                    if (m.Groups.Count < 2)
                    {
                        return m.Value;
                    }

                    // Trim the string and skip it if it's empty or whitespace.
                    string line = m.Groups[1].Value.Trim();
                    if (string.IsNullOrEmpty(line))
                    {
                        return m.Value;
                    }

                    // Skip comment lines
                    if (line[0].Equals('#') || line[0].Equals('!'))
                    {
                        return m.Value;
                    }

                    string value = null;
                    string key = null;
                    if (!endOfLineWasEscaped)
                    {
                        key = this.GetKeyFromLine(line, keyDelimiterChars, out value);
                        mostRecentKey = key;
                    }
                    else
                    {
                        value = line;
                    }

                    // A line with no unescaped delimiter, such as a bare "key", is left unchanged
                    // unless it continues a previous value.
                    if (string.IsNullOrEmpty(key) && !endOfLineWasEscaped)
                    {
                        return m.Value;
                    }

                    string replacement = line;
                    if (!string.IsNullOrEmpty(value))
                    {
                        endOfLineWasEscaped = this.LastCharIsEscaped(value);
                        if (endOfLineWasEscaped)
                        {
                            // Drops the continuation backslash. For "greeting=Hello \", the value
                            // becomes "Hello" and the backslash stays in the skeleton.
                            value = value.Substring(0, value.Length - 1);
                        }

                        if (string.IsNullOrEmpty(value.Trim()))
                        {
                            // The continuation flag set above is kept, so a blank continued piece
                            // still makes the next line part of the same key.
                            return m.Value;
                        }

                        value = value.Trim();

                        // Get an XLIFF ID.
                        var id = TranslationUnit.StringFromID(results.Count + 1);

                        // Put this value into the list of results.
                        results.Add(new KeyValuePair<string, ITokenizedString>("string", new TokenizedString(XmlNodeCreator.ToXmlText(value))));

                        // Replace the value with its ID.
                        replacement = line.ReplaceLastOccurrence(value, id);

                        this.mSourceCommentEntries.Add(mostRecentKey);
                    }

                    // Replacing only the trimmed text keeps the original indentation and line
                    // breaks in the skeleton.
                    return m.Value.Replace(line, replacement);
                });

            // Write the skeleton to disk.
            Shared.WriteToDisk(skeleton, this.Skeleton, Encoding.UTF8);

            return results;
        }

        /// <summary>
        /// Tries each delimiter in turn until the text before it does not end in an escaping
        /// backslash. For "a\=b=c", the key "a\" is rejected, and the next try gives key "a\=b" and
        /// value "c". Keys keep their backslashes.
        /// </summary>
        public string GetKeyFromLine(string line, char[] keyDelimiterChars, out string value)
        {
            int searchIndex = 0;
            string key = null;

            value = null;

            while (searchIndex < line.Length)
            {
                int delimiterIndex = line.IndexOfAny(keyDelimiterChars, searchIndex);
                if (delimiterIndex < 0)
                {
                    // Not a valid key, since a valid key must be terminated with at least one delimiter character.
                    return null;
                }

                key = line.Substring(0, delimiterIndex).Trim();

                if (!this.LastCharIsEscaped(key))
                {
                    // We have a valid delimiter, and the key was not escaped
                    value = Regex.Replace(line.Substring(delimiterIndex), @"^[ \t\f]*[=:]?[ \t\f]*", string.Empty);
                    return key;
                }
                else
                {
                    searchIndex = delimiterIndex + 1;
                }
            }

            return null;
        }

        public bool LastCharIsEscaped(string line)
        {
            // Counts the run of trailing backslashes: an odd run (a\) means escaped, an even run
            // (a\\) means the last backslash is itself escaped. An empty string gives false.
            if ((line.Length - 1 < 0) || (line[line.Length - 1] != '\\'))
            {
                return false;
            }

            bool escaped = true;
            for (int i = line.Length - 2; i >= 0; i--)
            {
                if (line[i] != '\\')
                {
                    break;
                }

                escaped = !escaped;
            }

            return escaped;
        }
    }
}
