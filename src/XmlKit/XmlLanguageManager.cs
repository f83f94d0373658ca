using System;
using System.Globalization;
using TELTATRO.AppKit;

namespace TELTATRO.XmlKit
{
    /// <summary>
    /// What the converters need to know of a language: its direction, its ANSI code page and the font
    /// a complex script needs (null where the default font shows it).
    /// </summary>
    public class XmlLanguage
    {
        public XmlLanguage(CultureInfo culture)
        {
            IsRightToLeft = culture.TextInfo.IsRightToLeft;
            CodePage = culture.TextInfo.ANSICodePage;
            string font;
            Font = GraphicsHelper.TryGetAsianFontName(out font, culture.Name) ? font : null;
        }

        public bool IsRightToLeft { get; private set; }
        public int CodePage { get; private set; }
        public object Font { get; private set; }
    }

    public class XmlLanguageManager
    {
        public static XmlLanguageManager Shared { get; } = new XmlLanguageManager();

        /// <summary>The language of the code (en, fr-FR, zh_TW...), null for a code that is not a language.</summary>
        public XmlLanguage this[string code]
        {
            get
            {
                if (String.IsNullOrEmpty(code))
                    return null;
                try
                {
                    return new XmlLanguage(CultureInfo.GetCultureInfo(code.Replace('_', '-')));
                }
                catch (CultureNotFoundException)
                {
                    return null;
                }
            }
        }
    }
}

namespace TELTATRO.XmlKit.DOM
{
}

namespace TELTATRO.XmlKit.Queries
{
}

namespace TELTATRO.XmlKit.XPath
{
}
