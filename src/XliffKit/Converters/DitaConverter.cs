/*
 * Adapts the XHTML converter for DITA content. It reports "dita" as its datatype, takes index
 * terms as keywords and tokenizes extracted text with the inherited untranslatable patterns. For
 * split types ending in "lines", every CR/LF run becomes its own piece, and only the text between
 * runs goes through the inherited splitting.
 */
namespace TELTATRO.XliffKit
{
	using System;
	using System.Collections.Generic;
	using System.Text.RegularExpressions;
	using System.Xml;
	using TELTATRO.AppKit;
	using TELTATRO.CoreKit;
	using TELTATRO.TextUtilitiesKit;
	using TELTATRO.XmlKit;

	public class DitaConverter: XhtmlConverter
	{
		#region Override properties and methods

		public override bool IsLivePreviewCapable
		{
			get
			{
				return true;
			}
		}

		protected override string KeywordConceptXpath
		{
			get
			{
				return ".//indexterm";
			}
		}

		protected override string Datatype
		{
			get
			{
				return "dita";
			}
		}
		#endregion

		#region Constructors
		public DitaConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter)
		{
		}
		#endregion

		#region TorbeTra Dita-Specific Methods

		protected override ITokenizedString TokenizeXml(int id, XmlNode refNode, string relevantText)
		{
			return TokenizedString.CreateFromTagged(relevantText, this.Untranslatables);
		}

		protected override IEnumerable<ITokenizedString> PerformSplit(string type, ITokenizedString input)
		{
			if (type.EndsWith("lines"))
			{
				return this.SplitOnNewLine(type, input);
			}
			else
			{
				return base.PerformSplit(type, input);
			}
		}

		private IEnumerable<ITokenizedString> SplitOnNewLine(string type, ITokenizedString str)
		{
			Regex spacefinder = new Regex(@"[\r\n]+", RegexOptions.Singleline);
			int lastLocation = 0;
			// Match indices come from ComparisonString but cut str, so both must share positions.
			// For "a\r\nb": base split of "a", then "\r\n", then lastLocation becomes 3 and the
			// tail pass splits "b".
			foreach (Match m in spacefinder.Matches(str.ComparisonString))
			{
				foreach (var split in base.PerformSplit(type, str.Substring(lastLocation, m.Index - lastLocation)))
				{
					yield return split;
				}

				yield return new TokenizedString(m.Value);
				lastLocation = m.Index + m.Length;
			}

			// This handles the text after the last run, or the whole string when nothing matched;
			// a trailing run leaves lastLocation equal to Length and adds nothing.
			if (lastLocation < str.Length)
			{
				foreach (var split in base.PerformSplit(type, str.Substring(lastLocation)))
				{
					yield return split;
				}
			}
		}
		#endregion
	}
}
