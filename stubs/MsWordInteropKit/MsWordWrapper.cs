// Stand-in for the Microsoft Word wrapper (MsWordWrapper) and the Aspose.Words wrapper (AsposeWrapper):
// neither Word nor the paid Aspose.Words package can be had here. Called members only.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.MsWordInteropKit
{
    public class MsWordWrapper
    {
        public enum FileFormat { Doc, Docx, Rtf }

        public virtual void OpenCurrentDocument(IUrl url, bool readOnly) { throw new NotImplementedException(); }
        public virtual void SaveCurrentDocumentAs(IUrl url, FileFormat format) { throw new NotImplementedException(); }
        public bool IsMinimumWordMLVersionInstalled(object version) { return false; }
        public virtual void JoinRunsWithSameFormatting() { throw new NotImplementedException(); }
        public virtual IEnumerable<KeyValuePair<string, ITokenizedString>> GetFormattedRuns(string idFormat, List<string> d2hLinksText) { throw new NotImplementedException(); }
        public virtual void ReplaceRunTexts(List<string> texts, Regex idFinder, Dictionary<int, List<ITagToken>> tokens) { throw new NotImplementedException(); }
        public virtual void UpdateFields(string language) { throw new NotImplementedException(); }
        public virtual void SetDocumentLanguage(string language, bool docToHelp) { throw new NotImplementedException(); }
        public virtual void SetFilter(IDictionary<string, string> settings) { throw new NotImplementedException(); }
    }

    public class AsposeWrapper : MsWordWrapper
    {
        public AsposeWrapper() { }
        public AsposeWrapper(IDictionary<string, string> settings) { }
        public void UpdateDocToHelpImageLinks(Dictionary<string, string> links) { throw new NotImplementedException(); }
    }
}
