using System;
using System.Collections.Generic;
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using System.Xml;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	/// <summary>
	/// Extracts the Phrase and IndexTerm attributes of AutoIndex elements. Each attribute value
	/// becomes exactly one unit.
	/// </summary>
	public class AutoIndexParser : Parser
	{
		protected override string Xpath
		{
			get { return "/descendant::AutoIndex/@Phrase | /descendant::AutoIndex/@IndexTerm"; }
		}

		public AutoIndexParser(IUrl url, string sourceLanguage)
			: base(url, sourceLanguage)
		{
		}

		protected override string RestypeForNode(XmlNode node)
		{
			switch (node.Name)
			{
				case "Phrase" :
					return "x-phrase";
				case "IndexTerm":
					return "x-indexterm";
			}

			return base.RestypeForNode(node);
		}

		protected override string CapitalizeForDisplay(string str)
		{
			switch(str)
			{
				case "Phrase" :
					return "Phrase";
				case "Indexterm": 
					return "Index Term";
			}
			return base.CapitalizeForDisplay(str);
		}

		/// <summary>
		/// Yields the input unchanged, so every unit holds the whole attribute value and is never
		/// split into segments.
		/// </summary>
		protected override IEnumerable<ITokenizedString> PerformSplit(ITokenizedString input)
		{

			//We don't want to split anything for auto indexes.
			yield return input;
			yield break;
		}

		protected override String GetReplacementString(XliffFile xlf, TranslationUnit unit)
		{
			//If we have only one segment then just use the translation.
			if (unit.SegmentCount == 1)
			{
				return unit.Translation;
			}
			//We have a list of segments so build out a custom tokenized string.
			else
			{
				// With more than one segment, the segment contents are joined into a StringList
				// built with 'L'. A single segment's translation is returned as is.
				StringList newStrings = new StringList('L');
				foreach (var segment in unit.Target.Segments)
				{
					newStrings.Add(segment.Content);
				}
				return newStrings.ToString();
			}

		}
	}
}
