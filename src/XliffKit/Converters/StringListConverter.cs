/*
 * Reads an XML string map in which each Entry holds a Key and a NewValue. Each entry becomes one
 * unit, with the trimmed Key as source and the trimmed NewValue as target. Each NewValue's content
 * is replaced by the unit's ID placeholder, and the document is saved as the skeleton.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	public class StringListConverter : XmlConverter
	{
		#region Properties
		
		protected override String Xpath
		{
			get { return "/StringMap/Entry"; }
		}

		#endregion

		#region Construction/Destruction
		
		public StringListConverter(IUrl url, String sourceLanguage, XmlDocument filter) : 
			base(url, sourceLanguage, filter)
		{
		}
		
		#endregion
		
		#region Operations
		
		#region Extraction

		public override IEnumerable<TranslationUnit> Extract(IUrl original, IUrl skeleton)
		{
			Original = original;
			Skeleton = skeleton;
			var units = new List<TranslationUnit>();
			var xmlDoc = new XmlDocument();

            XmlDocumentWrapper.Load(xmlDoc, Original);

            var matches = new CustomXmlNodeList(new XmlNodeList[] { xmlDoc.SelectNodes(Xpath, NamespaceManager) });
            foreach (XmlNode node in matches)
			{
				// Key and NewValue are used without null checks, so every Entry must contain both.
				XmlNode keyNode = node.LookupChild("Key");
				String oldValue = keyNode.InnerText.Trim();

				XmlNode valueNode = node.LookupChild("NewValue");
				String newValue = valueNode.InnerText.Trim();

				TokenizedString oldString = new TokenizedString(oldValue);
				TokenizedString newString = new TokenizedString(newValue);

				// IDs are 1-based: the first entry gets "1", and StringFromID(units.Count) after
				// the Add gives the matching placeholder.
				TranslationUnit unit = new TranslationUnit((units.Count + 1).ToString())
				{
					Source = new SourceTranslatableContent(oldString),
					SegSource = new TranslatableContent(ContentElementType.SegSource, oldString),
					Target = new TranslatableContent(ContentElementType.Target, newString)
				};
			
				// e.g. Key "Save" with NewValue "Save" is marked New, while NewValue "Enregistrer"
				// is marked Translated.
				unit.Target.Status = (newValue == oldValue) ? SegmentStatus.New : SegmentStatus.Translated;
				unit.Restype = RestypeForNode(node);
				units.Add(unit);

				String unitID = TranslationUnit.StringFromID(units.Count);
				valueNode.InnerXml = unitID;
			}

            XmlDocumentWrapper.Save(xmlDoc, Skeleton);

			return units;
		}

		#endregion
		
		#endregion
	}
}
