using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TELTATRO.MifKit
{
    /// <summary>
    /// MIF character codes (\xhh , in FrameMaker's FrameRoman character set, which follows Mac Roman above 0x7F and
    /// has FrameMaker's own spaces and hyphens below 0x20) and the named characters of &lt;Char&gt; statements.
    /// </summary>
    public static class MifCharCodeConverter
    {
        private static readonly Regex smCharCode = new Regex(@"\\(?:x([0-9a-fA-F]{2}) ?|([\\>qQt]))");
        private static readonly Encoding smFrameRoman = Encoding.GetEncoding(10000);
        /// <summary>
        /// These codes below 0x20 are FrameMaker's own spaces, hyphens, tab and line breaks. They
        /// are looked up before the code page is used.
        /// </summary>
        private static readonly Dictionary<int, char> smSpecials = new Dictionary<int, char>
        {
            { 0x04, '\u00AD' }, { 0x05, '\u2011' }, { 0x08, '\t' }, { 0x09, '\u2028' }, { 0x0A, '\n' }, { 0x10, '\u2007' }, { 0x11, '\u00A0' },
            { 0x12, '\u2009' }, { 0x13, '\u2002' }, { 0x14, '\u2003' }, { 0x15, '\u2011' }
        };
        /// <summary>
        /// Each code carries the trailing space that ToUnicodeString's pattern consumes along with
        /// it.
        /// </summary>
        private static readonly Dictionary<string, string> smNamedChars = new Dictionary<string, string>
        {
            { "Tab", "\\x08 " }, { "HardSpace", "\\x11 " }, { "SoftHyphen", "\\x04 " }, { "DiscHyphen", "\\x04 " }, { "NoHyphen", "\\x05 " },
            { "HardReturn", "\\x0a " }, { "NumberSpace", "\\x10 " }, { "ThinSpace", "\\x12 " }, { "EnSpace", "\\x13 " }, { "EmSpace", "\\x14 " },
            { "HardHyphen", "\\x15 " }, { "Cent", "\\xa2 " }, { "Pound", "\\xa3 " }, { "Yen", "\\xb4 " }, { "EnDash", "\\xd0 " },
            { "EmDash", "\\xd1 " }, { "Dagger", "\\xa0 " }, { "DoubleDagger", "\\xe0 " }, { "Bullet", "\\xa5 " }
        };

        public static string ToUnicodeString(string mif, MifCharSet charSet)
        {
            return ToUnicodeString(mif, charSet, false);
        }

        /// <summary>Text with its character codes in Unicode; unless codesOnly, the string escapes (\\ \&gt; \q \Q \t) too.</summary>
        public static string ToUnicodeString(string mif, MifCharSet charSet, bool codesOnly)
        {
            if (mif == null)
                return null;
            // The space after a hex code belongs to the code and is dropped, so "\xd1 x" gives the
            // EmDash character directly before x. With codesOnly the string escapes stay as
            // written, so a later pass can resolve them.
            return smCharCode.Replace(mif, m => m.Groups[1].Success ? ((char)CodeToUnicode(Int32.Parse(m.Groups[1].Value, NumberStyles.HexNumber))).ToString()
                : codesOnly ? m.Value : m.Groups[2].Value == "q" ? "'" : m.Groups[2].Value == "Q" ? "`" : m.Groups[2].Value == "t" ? "\t" : m.Groups[2].Value);
        }

        /// <summary>The character code of a named character (EmDash, HardSpace...), null for a name MIF does not have.</summary>
        public static string LookupMifChar(string name)
        {
            string code;
            return name != null && smNamedChars.TryGetValue(name, out code) ? code : null;
        }

        internal static int CodeToUnicode(int code)
        {
            char special;
            if (smSpecials.TryGetValue(code, out special))
                return special;
            return code < 0x80 ? code : smFrameRoman.GetChars(new[] { (byte)code })[0];
        }

        /// <summary>The FrameRoman code of a character, or -1 where FrameRoman has none.</summary>
        internal static int UnicodeToCode(char c)
        {
            if (c < 0x80)
                return c;
            byte[] bytes = smFrameRoman.GetBytes(new[] { c });
            // GetBytes puts a replacement byte where Mac Roman lacks the character. A byte that
            // decodes to anything other than c marks a character FrameRoman has no code for.
            return bytes.Length == 1 && smFrameRoman.GetChars(bytes)[0] == c ? bytes[0] : -1;
        }
    }

    public static class MifWriter
    {
        /// <summary>
        /// A string value as MIF writes it between ` and ': with escape, \ &gt; ` ' and tab escaped; without unicode,
        /// the characters outside ASCII as FrameRoman codes (? where FrameRoman has none).
        /// </summary>
        public static string GetUnicodeStringValue(string value, bool escape, bool unicode)
        {
            value = value ?? String.Empty;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (escape && (c == '>' || c == '`' || c == '\'' || c == '\t'))
                    sb.Append(c == '>' ? "\\>" : c == '\'' ? "\\q" : c == '`' ? "\\Q" : "\\t");
                else if (escape && c == '\\')
                    sb.Append(smCode.IsMatch(value.Substring(i)) ? "\\" : "\\\\");
                else if (!unicode && c > 0x7F)
                {
                    int code = MifCharCodeConverter.UnicodeToCode(c);
                    // The code is written as two lowercase hex digits, followed by the trailing
                    // space that ToUnicodeString expects.
                    sb.Append(code < 0 ? "?" : String.Format(CultureInfo.InvariantCulture, "\\x{0:x2} ", code));
                }
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The pattern is anchored and matched against the rest of the value from the backslash on.
        /// </summary>
        private static readonly Regex smCode = new Regex(@"^\\x[0-9a-fA-F]{2} ");
    }

    /// <summary>
    /// A MIF device-independent path (&lt;r\&gt; root, &lt;v\&gt; volume, &lt;h\&gt; host, &lt;u\&gt; up, &lt;c\&gt; component) as a URL path.
    /// </summary>
    public class MifDIPath2UrlConverter
    {
        private static readonly Regex smPart = new Regex(@"<(?<code>[rvhuc])\\?>(?<name>[^<]*)");

        public MifDIPath2UrlConverter(string diPath)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Match m in smPart.Matches(diPath ?? String.Empty))
            {
                string name = m.Groups["name"].Value;
                switch (m.Groups["code"].Value)
                {
                    case "r": sb.Append('/'); break;
                    // A volume gets ":/" unless its name already ends with ':', so "<v\>C" gives
                    // "C:/".
                    case "v": sb.Append(name).Append(name.EndsWith(":") ? "/" : ":/"); break;
                    case "h": sb.Append("//").Append(name).Append('/'); break;
                    case "u": sb.Append("../"); break;
                    default: sb.Append(name).Append('/'); break;
                }
            }
            // The trailing '/' is trimmed, so "<r\><c\>a<c\>b" gives "/a/b" and a root alone gives
            // an empty string.
            UrlSource = sb.ToString().TrimEnd('/');
        }

        public string UrlSource { get; private set; }
    }

    public static class MifDIPathBuilder
    {
        /// <summary>The device-independent path of a path with / separators, as a string value holds it (&lt;c&gt;, which MIF writes &lt;c\&gt;).</summary>
        public static string Format(string path)
        {
            StringBuilder sb = new StringBuilder();
            if (path.StartsWith("/"))
                sb.Append("<r>");
            // Empty parts are dropped, so "a//b" is read as "a/b", and "/a/../b" gives
            // "<r><c>a<u><c>b".
            foreach (string part in path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
                sb.Append(part == ".." ? "<u>" : "<c>" + part);
            return sb.ToString();
        }
    }
}
