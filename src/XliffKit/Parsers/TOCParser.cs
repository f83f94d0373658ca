/*
 * Extracts each TocEntry's Title attribute as one unsegmented translation unit and saves a
 * skeleton in which that Title is replaced by the unit's ID marker. An existing Translation
 * attribute seeds the target, and the root's TranslationStatus attribute decides each target's
 * state. On replacement the translation is escaped for attribute text, since it lands back inside
 * the Title attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using System.Xml;
using System.Diagnostics;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	public class TOCParser : Parser
	{
		protected override string Xpath
		{
			get { return "/descendant::TocEntry"; }
		}

		public TOCParser(IUrl url, string sourceLanguage)
			: base(url, sourceLanguage)
		{
		}

		[DebuggerStepThrough]
		protected override string RestypeForNode(XmlNode node)
		{
			return "x-toc-entry-title";
		}

		public override IEnumerable<TranslationUnit> Extract(IUrl original, IUrl skeleton)
		{
			Original = original;
			Skeleton = skeleton;

			IList<TranslationUnit> retval = new List<TranslationUnit>();

			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, Original);

			CustomXmlNodeList nodesToParse = new CustomXmlNodeList(doc.SelectNodes(Xpath, NamespaceManager));

			var documentTranslationStatus = (doc.DocumentElement as XmlElement).GetAttributeString("TranslationStatus", null);

			//We will now iterate through the TocEntry elements
			foreach (XmlNode node in nodesToParse)
			{
				// Both attributes default to empty and are trimmed; an empty Translation falls
				// back to the title.
				string text1 = node.GetAttributeString("Title", string.Empty).Trim();
				string translation = node.GetAttributeString("Translation", string.Empty).Trim();
				if (string.IsNullOrEmpty(translation))
				{
					translation = text1;
				}
				ITokenizedString iTokString1 = new TokenizedString(text1);
				ITokenizedString iTokTranslation = new TokenizedString(translation);

				// IDs are 1-based and sequential: the third entry gets "3", the same number
				// StringFromID receives below once the unit is added.
				TranslationUnit unit = new TranslationUnit((retval.Count + 1).ToString());
				unit.Source = new SourceTranslatableContent(iTokString1);
				unit.SegSource = new TranslatableContent(ContentElementType.SegSource, iTokString1);
				unit.Target = new TranslatableContent(ContentElementType.Target, iTokTranslation);

				// The match is case-sensitive. A recognised document status applies to every unit;
				// otherwise a target equal to its source counts as untranslated and anything else
				// as needing review.
				switch (documentTranslationStatus)
				{
					case "completed":
						unit.Target.State = TargetState.Translated;
						break;

					case "approved":
						unit.Target.State = TargetState.SignedOff;
						break;

					case "in-progress":
						unit.Target.State = TargetState.NeedsReviewTranslation;
						break;
					default:
						if (translation == text1)
						{
							unit.Target.State = TargetState.NeedsTranslation;
						}
						else
						{
							unit.Target.State = TargetState.NeedsReviewTranslation;
						}

						break;
				}

				unit.Restype = RestypeForNode(node);
				retval.Add(unit);

				// Runs after Add, so retval.Count already equals this unit's ID.
				String newTitle = TranslationUnit.StringFromID(retval.Count);
				node.SetAttributeString("Title", newTitle);
				node.SetAttribute("Translation", (object)null);
			}

			// The skeleton is written only once all entries have been rewritten.
			XmlDocumentWrapper.Save(doc, Skeleton);
			return retval;
		}

		protected override String GetReplacementString(XliffFile xlf, TranslationUnit unit)
		{
			// The result goes inside a Title attribute value, so quotes and other markup
			// characters must be escaped.
			var strOut = XmlNodeCreator.ToXmlAttributeText(unit.Translation);
			return strOut;
		}
	}
}
