/*
 * Loads a CSS stylesheet at construction and builds the skeleton from a copy of it. Skeleton
 * building copies the original file to the skeleton path, reloads that copy, and walks the
 * translatable declarations of both stylesheets in parallel by index. Each non-blank value becomes
 * a string with restype "x-" plus the property name, except `content` values starting with
 * "counter(". The matching skeleton declaration is set to the unit's ID placeholder, and the
 * skeleton is saved. On restore, single quotes in target segments are escaped before the base
 * restore runs, and a trailing whitespace character from the source is re-appended to each
 * replacement.
 */
using System.Collections.Generic;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	using StringPair = System.Collections.Generic.KeyValuePair<string, ITokenizedString>;

	/// <summary>
	/// Converter for CSS-based formats. E.g., CSS, device-independent bitmaps.
	/// </summary>
	public class CssConverter : Converter
	{
		#region Properties

		/// <summary>
		/// Parsed from the constructor's url; GetSkeletonStrings reads the original declaration
		/// values from it, while edits go to a separate copy.
		/// </summary>
		protected CssStylesheet Stylesheet { get; set; }

		#endregion

		#region Construction/Destruction

		public CssConverter(IUrl url, string sourceLanguage, System.Xml.XmlDocument filter) :
			base(url, sourceLanguage, filter)
		{
			var css = new CssStylesheet();
			css.Load(url, false);
			Stylesheet = css;
		}

		#endregion

		#region Overrides

		protected override IEnumerable<StringPair> GetSkeletonStrings()
		{
			IList<StringPair> results = new List<StringPair>();
			var clonedStylesheet = DuplicateToSkeleton();

			var originalItems =
				new List<KeyValuePair<CssRulesetItem, CssDeclarationItem>>(
					Stylesheet.TranslatableItems);
			var skeletonItems =
				new List<KeyValuePair<CssRulesetItem, CssDeclarationItem>>(
					clonedStylesheet.TranslatableItems);
			// Items are paired by position, so this relies on the copied skeleton giving the same
			// number and order of translatable items as the original.
			for (int i = 0; i < originalItems.Count; i++)
			{
				var originalPair = originalItems[i];
				var skeletonPair = skeletonItems[i];
				var nakedString = originalPair.Value.Expression.ToNakedString();
				if (nakedString.Trim().Length > 0)
				{
					// Declarations such as `content: counter(item)` are left untouched in the
					// skeleton and produce no unit.
					if (!originalPair.Value.Name.Equals("content") || !nakedString.StartsWith("counter("))
					{
						var stringValue = TokenizedString.Create(nakedString);
						var restype = "x-" + originalPair.Value.Name;
						results.Add(new StringPair(restype, stringValue));
						// StringFromID receives the count after the Add, so the first kept value
						// gets placeholder 1, the second 2, matching 1-based unit numbering.
						skeletonPair.Key.Set(originalPair.Value.Name, TranslationUnit.StringFromID(results.Count));
					}
				}
			}
			if (clonedStylesheet != null)
			{
				// The read-only flag is cleared so Save can overwrite the copied file.
				if (FileSystem.Shared.IsReadOnly(clonedStylesheet.SourceUrl))
				{
					FileSystem.Shared.TrySetReadOnly(clonedStylesheet.SourceUrl, false);
				}
				clonedStylesheet.Save();
			}
			return results;
		}

		private CssStylesheet DuplicateToSkeleton()
		{
			FileSystem.Shared.CopyFile(Original, Skeleton);
			var stylesheet = new CssStylesheet();
			stylesheet.Load(Skeleton, false);
			return stylesheet;
		}

		public XliffFile CheckEscapeCharacters(XliffFile xliff)
		{
			foreach (TranslationUnit unit in xliff.TranslationUnits)
			{
				foreach (Segment segment in unit.Target.Segments)
				{
					var textContent = segment.Content;
					// Existing escapes are undone first so they are not doubled: both "it\'s" and
					// "it's" end up as "it\'s".
					var escapedContent = textContent.Replace("\\'", "'").Replace("'", "\\'");
					segment.Content = escapedContent;
				}
			}
			return xliff;
		}

		public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
		{
			CheckEscapeCharacters(xliff);
			base.Restore(xliff, inFile, outFile);
		}
		
		protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit, bool scrambleIfTrial)
		{
			string replacement = string.Empty;
			// In source restoration mode the original text is written back instead of the
			// translation.
			if (SourceRestorationMode)
			{
				replacement = unit.GetOriginal(scrambleIfTrial);
			}
			else
			{
				replacement = unit.GetTranslation(scrambleIfTrial);
			}
			// A trailing whitespace character of the source is kept; e.g. source "Hello " and
			// translation "Bonjour" restore as "Bonjour ".
			if (char.IsWhiteSpace(unit.Source.TokenizedString.ComparisonString[unit.Source.TokenizedString.ComparisonString.Length - 1]))
			{
				replacement += unit.Source.TokenizedString.ComparisonString[unit.Source.TokenizedString.ComparisonString.Length - 1].ToString();
			}

			return replacement;
		}

		#endregion
	}
}
