/*
 * Converts a StringMap document into translation units, using each Entry's Key as source and its
 * NewValue as target. Extract loads Original, builds units in document order, overwrites every
 * NewValue with its unit's ID placeholder and saves the result as Skeleton. The root
 * TranslationStatus attribute sets one state for all units.
 */
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;
using System.Collections.Generic;

namespace TELTATRO.XliffKit
{
	//---------------------------------------------------------------------
	public class StringListParser : Parser
	{
		//---------------------------------------------------------------------
		protected override string Xpath
		{
			get
			{
				return "/StringMap/Entry";
			}
		}
		//---------------------------------------------------------------------
		public StringListParser (IUrl url, string sourceLanguage) : base (url, sourceLanguage) { }

		//---------------------------------------------------------------------
		public override IEnumerable<TranslationUnit> Extract (IUrl original, IUrl skeleton)
		{
			// Original must be set first because the load reads the property, not the argument.
			Original = original;
			Skeleton = skeleton;

			IList<TranslationUnit> tus = new List<TranslationUnit> ();

			XmlDocument document = new XmlDocument ();
			XmlDocumentWrapper.Load (document, Original);

			CustomXmlNodeList nodes = new CustomXmlNodeList (document.SelectNodes (Xpath, NamespaceManager));

			// Null when the attribute is absent, which falls to the default case below.
			string translationStatus = XmlNodeWrapper.GetAttributeString (document.DocumentElement, "TranslationStatus", null);

			foreach (XmlNode node in nodes) {
				// extract source
				XmlNode keyNode = XmlNodeWrapper.LookupChild (node, "Key");
				string source = keyNode.InnerText.Trim ();

				XmlNode valueNode = XmlNodeWrapper.LookupChild (node, "NewValue");
				string target = valueNode.InnerText.Trim ();

				// register translation unit
				ITokenizedString sourceString = new TokenizedString (source);
				ITokenizedString targetString = new TokenizedString (target);

				// The ID is the unit's 1-based position, e.g. 1 for the first entry;
				// StringFromID(tus.Count) after the Add yields the same number.
				TranslationUnit tu = new TranslationUnit ((tus.Count + 1).ToString ());
				tu.Source = new SourceTranslatableContent (sourceString);
				tu.SegSource = new TranslatableContent (ContentElementType.SegSource, sourceString);
				tu.Target = new TranslatableContent (ContentElementType.Target, targetString);

				switch (translationStatus) {
					case "completed":
						tu.Target.State = TargetState.Translated;
						break;
					case "approved":
						tu.Target.State = TargetState.SignedOff;
						break;
					case "in-progress":
						tu.Target.State = TargetState.NeedsReviewTranslation;
						break;
					// Without a recognised status, an unchanged value means untranslated: Key
					// "Open" with NewValue "Open" needs translation, while "Öffnen" needs review.
					default:
						// source taken from target
						if (target == source) {
							tu.Target.State = TargetState.NeedsTranslation;
						} else {
							tu.Target.State = TargetState.NeedsReviewTranslation;
						}
						break;
				}

				tu.Restype = RestypeForNode (node);

				tus.Add (tu);

				// replace sources with ID
				string id = TranslationUnit.StringFromID (tus.Count);
				// Only NewValue is replaced; the Key stays in the skeleton as written.
				valueNode.InnerXml = id;
			}

			// save skeleton
			XmlDocumentWrapper.Save (document, Skeleton);

			return tus;
		}
	}
}
