/*
 * Picks a display font name for a language code, keyed on the code's primary subtag.
 */
using System;

namespace TELTATRO.AppKit
{
    public static class GraphicsHelper
    {
        /// <summary>
        /// The font that shows a complex-script language, false for a language that needs none.
        /// </summary>
        public static bool TryGetAsianFontName(out string fontName, string language)
        {
            // Only the part before the first '-' or '_' counts, lowercased, and null becomes
            // empty: "zh-TW", "ZH_tw" and "zh" all reach the "zh" case, and null reaches the
            // default.
            switch ((language ?? String.Empty).Split('-', '_')[0].ToLowerInvariant())
            {
                case "ja": fontName = "MS Mincho"; break;
                // Chinese looks at the whole code: "zh-TW" and "zh-Hant-HK" contain "tw" or "hant"
                // and get the traditional font, while "zh-CN" gets the other one.
                case "zh": fontName = language.ToLowerInvariant().Contains("tw") || language.ToLowerInvariant().Contains("hant") ? "MingLiU" : "SimSun"; break;
                case "ko": fontName = "Batang"; break;
                case "ar":
                case "fa":
                case "ur": fontName = "Arial Unicode MS"; break;
                case "he":
                case "yi": fontName = "David"; break;
                case "th": fontName = "Tahoma"; break;
                case "hi":
                case "mr":
                case "ne": fontName = "Mangal"; break;
                case "el":
                case "ru":
                case "uk":
                case "be": fontName = "Arial"; break;
                default: fontName = null; break;
            }
            // True only when a case set a name; an unlisted code sets fontName to null and returns
            // false.
            return fontName != null;
        }
    }
}
