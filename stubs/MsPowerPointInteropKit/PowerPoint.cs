// Stand-in for the PowerPoint wrappers (PptApplication, PptPresentation) and the Aspose.Slides wrapper (PptAspose):
// neither PowerPoint nor the paid Aspose.Slides package can be had here. Called members only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.MsPowerPointInteropKit
{
    public enum PptFileType { Ppt, Pptx, Xml }

    public class PptApplication
    {
        /// <summary>PowerPoint is not on these machines.</summary>
        public static bool IsPowerPointInstalled() { return false; }

        public PptPresentation OpenPresentation(IUrl url, bool withWindow)
        {
            throw new NotSupportedException("Opening " + url.Name + " needs Microsoft PowerPoint, which is not installed.");
        }
    }

    public class PptPresentation
    {
        private PptPresentation() { }
        public bool RTLLanguage { set { throw new NotSupportedException(); } }
        public string DefaultLanguage { set { throw new NotSupportedException(); } }
        public void SwitchRTL() { throw new NotSupportedException(); }
        public void SaveCopyAs(IUrl url, PptFileType type, bool embedFonts) { throw new NotSupportedException(); }
    }

    public class PptAspose
    {
        public void OpenPresentation(IUrl url) { throw new NotImplementedException(); }
        public IEnumerable<KeyValuePair<string, ITokenizedString>> GetFormattedRuns(string idFormat) { throw new NotImplementedException(); }
        public void ReplaceRunTexts(List<string> texts, Regex idFinder, Dictionary<int, List<ITagToken>> tokens) { throw new NotImplementedException(); }
        public void CloseAndSave() { throw new NotImplementedException(); }
        public void CloseAndSave(IUrl url) { throw new NotImplementedException(); }
        public CultureInfo DefaultLanguage { set { throw new NotImplementedException(); } }
        public void SwitchRTL(bool rightToLeft) { throw new NotImplementedException(); }
        public void SaveCurrentPresentationAsTiff(IUrl url) { throw new NotImplementedException(); }
    }
}
