// Stand-in for the Microsoft Excel wrapper: Excel cannot be had here. Called members only.
using System;
using System.Collections.Generic;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;

namespace TELTATRO.MsExcelKit
{
    public enum CellDirection { InrowsHorizontallTranslation, IncolumnsVerticalTranslation }

    public class MsExcelWrapper
    {
        public MsExcelWrapper() { }
        public MsExcelWrapper(Dictionary<string, string> settings) { }
        public static string GetStringForCellDirection(CellDirection direction) { return direction.ToString(); }
        public void OpenWorkbook(IUrl url) { throw new NotImplementedException(); }
        public IEnumerable<KeyValuePair<string, ITokenizedString>> FindFormattedRuns(bool restoring, Func<string, string> replace) { throw new NotImplementedException(); }
        public void CloseAndSave(IUrl url) { throw new NotImplementedException(); }
    }
}
