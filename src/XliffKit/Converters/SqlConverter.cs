namespace TELTATRO.XliffKit
{
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Text.RegularExpressions;
    using System.Xml;
    using TELTATRO.AppKit;
    using TELTATRO.CoreKit;
    using TELTATRO.TextUtilitiesKit;
    using TELTATRO.XmlKit;

    /// <summary>
    /// Extracts single-quoted string literals from a SQL script.
    /// </summary>
    public class SqlConverter : Converter
    {
        // Constructors
        public SqlConverter(IUrl url, string sourceLanguage, XmlDocument filter)
            : base(url, sourceLanguage, filter)
        {
            this.Original = url;
            this.Skeleton = this.Original.AddExtension("skl");
        }

        // Methods
        protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit, bool scrambleIfTrial)
        {
            string replacingString = base.GetReplacementString(xlf, unit, scrambleIfTrial);
            // Single quote (apostrophe) is an SQL special character. Apostrophes in a string should be escaped by repeating them.
            // Reference: http://msdn.microsoft.com/en-us/library/ms378315.aspx
            replacingString = replacingString.Replace("'", "''");
            // XML-decoding comes after the quote doubling, which undoes the ToXmlText applied at
            // extraction.
            return XmlNodeCreator.FromXmlText(replacingString);
        }

        /// <summary>
        /// A doubled quote inside a literal is stored as a single quote in the unit and doubled
        /// again on restore. Example: 'It''s' is extracted as It's and written back as It''s.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
        {
            IList<KeyValuePair<string, ITokenizedString>> results = new List<KeyValuePair<string, ITokenizedString>>();
            // Convert everything to a string.
            var contents = FileSystem.Shared.ReadStringFromDisk(this.Original);
            //Section of the regex: (?<!')['](?!')(.+?)(?<!') Finds single quote chars that have a single quote before or after, skips those found, and also skips single quotes in strings.
            var regex = new Regex(@"(?<!')['](?!')(.+?)(?<!')['](?!')", RegexOptions.Compiled | RegexOptions.Singleline);

            // Replace the entire skeleton.
            var skeleton = regex.Replace(
                contents,
                m =>
                {
                    // Not enough matches.
                    if (m.Groups.Count < 2)
                    {
                        return m.Value;
                    }

                    // Trim the string and skip it if it's empty or whitespace.
                    string text = m.Groups[1].Value.Trim();
                    // A literal that is empty or only whitespace, such as '  ', stays in the
                    // skeleton unchanged.
                    if (string.IsNullOrEmpty(text))
                    {
                        return m.Value;
                    }

                    // Get an XLIFF ID.
                    var id = TranslationUnit.StringFromID(results.Count + 1);

                    // Put this string into the list of results.
                    results.Add(new KeyValuePair<string, ITokenizedString>("string", new TokenizedString(XmlNodeCreator.ToXmlText(text.Replace("''", "'")))));

                    // Replace text with its ID.
                    return m.Value.Replace(text, id);
                });

            // Write the skeleton to disk.
            FileSystem.Shared.WriteToDisk(skeleton, this.Skeleton, System.Text.Encoding.UTF8);

            return results;
        }
    }
}
