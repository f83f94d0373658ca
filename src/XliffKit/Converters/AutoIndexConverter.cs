/*
 * Adapts the XML converter to this format: Phrase and IndexTerm elements get their own restypes
 * and display names, and content is never split. Translated units are written back either as the
 * plain translation or as a StringList of each target segment's content.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.HtmlKit;
using TELTATRO.CssKit;
using TELTATRO;

namespace TELTATRO.XliffKit {
	public class AutoIndexConverter : XmlConverter {
		
		public AutoIndexConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) {
		}
		
		protected override string RestypeForNode (XmlNode node) {
			switch (node.Name) {
				case "Phrase": return "x-phrase";
				case "IndexTerm": return "x-indexterm";
			}
			return base.RestypeForNode (node);
		}
		
        protected override string CapitalizeForDisplay( string str ) {
            switch (str) {
                case "Phrase": return "Phrase";
                case "Indexterm": return "Index Term";
            }
            return base.CapitalizeForDisplay( str );
        }
		
		/// <summary>
		/// Yields the input unchanged whatever the type, so each string stays in one piece.
		/// </summary>
		protected override IEnumerable<ITokenizedString> PerformSplit (string type, ITokenizedString input) {
			yield return input;
		}
		
		protected override string GetReplacementString (XliffFile xlf, TranslationUnit unit) {
			// A one-segment unit returns its translation as is; otherwise the segment contents are
			// collected in target order into a StringList.
			if (unit.SegmentCount == 1) {
				return unit.Translation;
			} else {
				StringList sl = new StringList('L');
				foreach (Segment seg in unit.Target.Segments) {
					sl.Add(seg.Content);
				}
				return sl.ToString();
			}
		}
		
	}
}
