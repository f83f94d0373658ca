/*
 * Extracts text from InDesign-style XML by taking CharacterStyleRange elements that are not
 * directly under a Note, with property blocks, line breaks and notes kept as untranslatable tags.
 * During splitting, each sentence is cut again around every Br tag. On restore, whitespace beside
 * Content elements is moved inside them. Post-processing reloads the output only when text
 * direction changes or the target is a complex script. It then rewrites fonts, paragraph
 * direction, justification and composer, and saves the file as UTF-8 without a byte-order mark.
 */
namespace TELTATRO.XliffKit
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Xml;
	using TELTATRO.AppKit;
	using TELTATRO.CoreKit;
	using TELTATRO.TextUtilitiesKit;
	using TELTATRO.XmlKit;

	public class InDesignConverter : XmlConverter
	{
		#region Instance Variables
		/// <summary>
		/// These patterns are filled once in the constructor and returned by Untranslatables.
		/// Singleline lets the Properties and Note patterns span line breaks, and matching ignores
		/// case.
		/// </summary>
		private List<Regex> mUntranslatables = new List<Regex>();
		#endregion

		#region Instance Properties
		protected override string Xpath
		{
			get
			{
				return "//CharacterStyleRange[not(parent::Note)]";
			}
		}

		protected override IEnumerable<Regex> Untranslatables
		{
			get
			{
				return this.mUntranslatables;
			}
		}
		#endregion

		#region Constructors
		public InDesignConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter)
		{
			this.mUntranslatables.Add( new Regex("<Properties[^>]*>.*?</Properties>", RegexOptions.IgnoreCase | RegexOptions.Singleline));
			this.mUntranslatables.Add( new Regex("<Br[^>]*/>", RegexOptions.IgnoreCase));
			this.mUntranslatables.Add( new Regex("<Note[^>]*>.*?</Note>", RegexOptions.IgnoreCase | RegexOptions.Singleline));
			// This runs last in the constructor and needs Original or Skeleton to point at a
			// readable file, because it loads that file.
			LoadNamespace();
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Registers the "idPkg" prefix under the root element's namespace URI, reading the
		/// original file when it exists and the skeleton otherwise. On a document with no root, the
		/// manager is still created, but without the prefix.
		/// </summary>
		private void LoadNamespace()
		{
			IUrl source = this.Original;
			if (!source.DoesFileExist())
			{
				source = this.Skeleton;
			}

			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, source);
			this.NamespaceManager = new XmlNamespaceManager(doc.NameTable);
			if (doc.DocumentElement == null)
			{
				return;
			}

			this.NamespaceManager.AddNamespace("idPkg", doc.DocumentElement.NamespaceURI);
		}
		#endregion

		#region Override Methods

		protected override IEnumerable<ITokenizedString> PerformSplit(string type, ITokenizedString input)
		{
			int location = 0;
			// Whitespace is reduced before the base sentence split, so Br locations refer to the
			// reduced text.
			ITokenizedString reduced = this.ReduceWhitespace(input);
			foreach (ITokenizedString sentence in base.PerformSplit(type, reduced))
			{
				// The reset is needed because each sentence has its own offsets.
				location = 0;
				var brs = from tag in sentence.Tags where tag.Name.ToLower().Equals("br") select tag;
				if (brs.Count() == 0)
				{
					yield return sentence;
					continue;
				}

				// For "ab" + Br + "cd" with the Br at location 2, this yields "ab", then a string
				// holding only a clone of the Br moved to location 0, then location 3 and "cd".
				// The +1 treats the Br as one character.
				foreach (TagToken br in brs)
				{
					yield return sentence.Substring(location, br.Location - location);
					TagToken copiedBr = br.Clone() as TagToken;
					copiedBr.Location = 0;
					yield return new TokenizedString(br.Marker, new ITagToken[] { copiedBr });
					location = br.Location + 1;
				}

				if( location < sentence.Length)
				{
					yield return sentence.Substring(location);
				}
			}
		}

		protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
		{
			string replacement = base.GetReplacementString(xlf, unit);

			// Whitespace before an opening Content tag moves inside it, and whitespace after a
			// closing one moves before it. For example, "  <Content>Hi</Content> " becomes
			// "<Content>  Hi </Content>".
			Regex spaceBeforeContent = new Regex("(?<!<Br />)([\\s]+)<Content>");
			replacement = spaceBeforeContent.Replace(replacement, m => string.Format("<Content>{0}", m.Groups[1].Value));

			Regex spaceAfterContent = new Regex("</Content>([\\s]+)(?!<Br />)");
			replacement = spaceAfterContent.Replace(replacement, m => string.Format("{0}</Content>", m.Groups[1].Value));
			return replacement;
		}

		internal override IUrl PostProcess(IUrl restoredFile, string targetLanguage)
		{
			IUrl baseReturn = base.PostProcess(restoredFile, targetLanguage);
			// A change is needed only when exactly one of the two languages is right-to-left. Two
			// RTL or two LTR languages keep LeaveTheSame.
			bool sourceIsBidi = XmlLanguageManager.Shared[this.SourceLanguage].IsRightToLeft;
			bool targetIsBidi = XmlLanguageManager.Shared[targetLanguage].IsRightToLeft;
			bool targetIsComplex = this.IsComplexScript(targetLanguage);
			DirectionChange changetype = DirectionChange.LeaveTheSame;
			if (sourceIsBidi && !targetIsBidi)
			{
				changetype = DirectionChange.RTLToLTR;
			}
			else if (targetIsBidi && !sourceIsBidi)
			{
				changetype = DirectionChange.LTRToRTL;
			}

			if (changetype == DirectionChange.LeaveTheSame && !targetIsComplex)
			{
				return baseReturn;
			}

			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, baseReturn);

			// A complex-script target goes through here even with no direction change, and then
			// UpdateDirectionsAndComposer gets LeaveTheSame.
			if( targetIsComplex)
			{
				this.UpdateFonts(doc, this.SourceLanguage, targetLanguage);
			}

			this.UpdateDirectionsAndComposer(doc, changetype);

			XmlDocumentWrapper.Save(doc, baseReturn, new UTF8Encoding(false));
			return baseReturn;
		}

		/// <summary>
		/// Throws when the target language has no Asian font. The source font counts only for a
		/// complex-script source that has one; otherwise it stays null, so the comparison differs
		/// and fonts are replaced. When they differ, every AppliedFont gets the target font. Each
		/// CharacterStyleRange with Content but no Properties gets a new first child that sets it.
		/// </summary>
		private void UpdateFonts(XmlDocument doc, string sourceLanguage, string targetLanguage)
		{
			string asianFont;
			if(!GraphicsHelper.TryGetAsianFontName(out asianFont, targetLanguage))
			{
				throw new ApplicationException();
			}

			string sourceAsian;
			if (!this.IsComplexScript(sourceLanguage) || !GraphicsHelper.TryGetAsianFontName(out sourceAsian, sourceLanguage))
			{
				sourceAsian = null;
			}

			if (!asianFont.Equals(sourceAsian))
			{
				//replace all fonts
				XmlNodeList existingFontList = doc.DocumentElement.SelectNodes("//AppliedFont", this.NamespaceManager);
				foreach (XmlNode node in existingFontList)
				{
					node.InnerText = asianFont;
				}

				XmlNodeList styleRanges = doc.DocumentElement.SelectNodes("//CharacterStyleRange[not(child::Properties) and child::Content]");
				foreach(XmlNode range in styleRanges)
				{
					XmlNodeCreator properties = XmlNodeCreator.SafeCreate("Properties");
					properties.AppendInnerXml(string.Format("<AppliedFont type=\"string\">{0}</AppliedFont>", asianFont));
					XmlNodeWrapper.InsertChildAt(range, 0, properties.Node);
				}
			}
		}

		private void UpdateDirectionsAndComposer(XmlDocument doc, DirectionChange changeType)
		{
			// The defaults are the LTRToRTL values, because the switch has no case for that
			// direction.
			string directionString = "RightToLeftDirection";
			string alignString = "RightAlign";
			switch (changeType)
			{
				case DirectionChange.LeaveTheSame:
					directionString = null;
					alignString = null;
					break;
				case DirectionChange.RTLToLTR:
					directionString = "LeftToRightDirection";
					alignString = null;
					break;
			}

			XmlNodeList paraRangeList = doc.DocumentElement.SelectNodes("//ParagraphStyleRange", this.NamespaceManager);
			foreach (XmlNode node in paraRangeList)
			{
				// The Composer attribute is set on every paragraph range whatever the change type.
				// Justification is touched only when the direction actually changes, and RTLToLTR
				// passes null for it.
				XmlNodeWrapper.SetAttributeString(node, "ParagraphDirection", directionString);
				XmlNodeWrapper.SetAttributeString(node, "Composer", "HL Composer Optyca");
				if (changeType != DirectionChange.LeaveTheSame)
				{
					XmlNodeWrapper.SetAttributeString(node, "Justification", alignString);
				}
			}

			if (changeType != DirectionChange.LeaveTheSame)
			{
				// Story and character direction attributes are overwritten only on a real
				// direction change, using the same direction string as the paragraphs.
				XmlNodeList storynodes = doc.DocumentElement.SelectNodes("//StoryPreference/@StoryDirection | //CharacterStyleRange/@CharacterDirection", this.NamespaceManager);

				foreach (XmlNode node in storynodes)
				{
					node.InnerText = directionString;
				}
			}
		}
		#endregion
	}
}
