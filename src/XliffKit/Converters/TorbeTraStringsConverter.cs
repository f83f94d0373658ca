/*
 * Converts a strings file whose String elements hold Loc children, one per language, into
 * translation units. The source is fixed to "en" and the target language is set by the caller.
 * Extraction reads source and target text from a deep copy of the loaded file. In the file itself,
 * each target Loc's text is replaced by a bookmark (a missing Loc is added first), and the file is
 * saved as the skeleton. Restored text is kept as XML when it parses and escaped as text when it
 * does not.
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

	public class TorbeTraStringsConverter : XmlConverter
	{
		#region Constructors

		public TorbeTraStringsConverter(IUrl url, string sourceLanguage, string targetLanguage) : base(url, "en", null)
		{
			this.TargetLanguage = targetLanguage;
		}
		#endregion

		#region Abstract Properties

		protected override string Xpath
		{
			get
			{
				return "//String[child::Loc]";
			}
		}
		#endregion

		#region Helper properties
		protected string TargetXpath
		{
			get
			{
				// These return null when the language is empty, so any XPath lookup done with them
				// must happen only after a language is set.
				if (string.IsNullOrEmpty(this.TargetLanguage))
				{
					return null;
				}

				return string.Format("./Loc[@Language=\"{0}\"]", this.TargetLanguage);
			}
		}

		protected string SourceXpath
		{
			get
			{
				if (string.IsNullOrEmpty(this.SourceLanguage))
				{
					return null;
				}
				return string.Format("./Loc[@Language=\"{0}\"]", this.SourceLanguage);
			}
		}

		protected string TargetLanguage { get; set; }
		#endregion

		#region Virtual Public Methods

		override public IEnumerable<TranslationUnit> Extract(IUrl original, IUrl skeleton)
		{
			// Both locations must be set first, because GetSkeletonStrings loads Original and
			// saves Skeleton.
			this.Original = original;
			this.Skeleton = skeleton;
			IList<TranslationUnit> returnUnits = new List<TranslationUnit>();
			foreach (Tuple<string, ITokenizedString, ITokenizedString, string> entry in this.GetSkeletonStrings())
			{
				var restype = entry.Item1;
				var currentSource = entry.Item2;
				var currentTarget = entry.Item3;
				// IDs run 1, 2, 3 over kept entries only, in the same order as the bookmarks
				// GetSkeletonStrings writes. Units whose number is at or below
				// TranslatabilityStartpoint become non-translatable.
				TranslationUnit unit = new TranslationUnit((returnUnits.Count + 1).ToString());
				unit.Restype = restype;
				if (Value.GetIntValue(unit.ID, int.MaxValue) <= this.TranslatabilityStartpoint)
				{
					unit.CanTranslate = false;
				}

				unit.Source = new SourceTranslatableContent(currentSource);
				unit.SegSource = new TranslatableContent(ContentElementType.SegSource);
				unit.Target = new TranslatableContent(ContentElementType.Target, currentTarget);
				int mrkId = 0;
				bool append = false;

				this.ExtractIndividual(ref unit, currentSource, currentTarget, ref append, ref mrkId, restype);
				// This depends on ExtractIndividual leaving at least one target segment. Only the
				// "translated" status maps to Translated, and an empty status maps to New.
				unit.Target.Segments[0].Status = ( entry.Item4 == "translated" ? SegmentStatus.Translated : SegmentStatus.New );
				unit.Target.Status = (entry.Item4 == "translated" ? SegmentStatus.Translated : SegmentStatus.New);
				returnUnits.Add(unit);
			}
			return returnUnits;
		}

		#endregion

		#region Protected Methods
		protected IEnumerable<Tuple<string, ITokenizedString, ITokenizedString, string>> GetSkeletonStrings()
		{
			// Angle-bracket tags, including ones starting with "<$", and numbered placeholders
			// such as {0} stay untranslatable.
			Regex[] untranslatables = { new Regex("<\\$?[^>]+>"), new Regex(@"{\d+}")};
			List<Tuple<string, ITokenizedString, ITokenizedString, string>> returnData = new List<Tuple<string, ITokenizedString, ITokenizedString, string>>();
			XmlDocument orig = new XmlDocument();
			XmlDocumentWrapper.Load(orig, this.Original);
			orig = this.PreProcess(orig);
			// Reading happens on this copy while bookmarks are written into orig, so the edits
			// never affect the text being read. Both node lists are indexed together and must
			// match in length.
			XmlDocument trans = orig.CloneNode(true) as XmlDocument;
			var origNodes = this.NodesForExtraction(orig, true);
			var transNodes = this.NodesForExtraction(trans, false);

			for (int i = 0; i < origNodes.Count; i++)
			{
				XmlNode stringDataTrans = transNodes[i];
				XmlNode stringData = stringDataTrans.SelectSingleNode(this.SourceXpath);
				string sourceString = stringData == null ? null : stringData.InnerText.Trim();
				if (string.IsNullOrEmpty(sourceString))
				{
					continue;
				}

				// Entries with a missing or blank source are skipped, so this number matches the
				// unit ID that Extract gives the same entry.
				string bookmark = TranslationUnit.StringFromID(returnData.Count+1);
				XmlNode translatedString = stringDataTrans.SelectSingleNode(this.TargetXpath);
				XmlNode translatedOrig = origNodes[i];
				string targetString = sourceString;

				if (translatedString != null)
				{
					targetString = translatedString.InnerText.Trim();
					translatedString = translatedOrig.SelectSingleNode(this.TargetXpath);
				}
				else
				{
					// With no target Loc, a copy of the source Loc is retagged with the target
					// language and appended. Either way, that Loc in orig ends up holding only the
					// bookmark.
					translatedString = orig.ImportNode(stringData, true);
					XmlNodeWrapper.SetAttribute(translatedString, "Language", this.TargetLanguage);
					translatedOrig.AppendChild(translatedString);
				}

				translatedString.InnerText = bookmark;
				string status = "translated";
				// A target equal to the source counts as untranslated. For example, source "Hi"
				// with no target Loc gives an empty target and an empty status.
				if ( targetString == sourceString)
				{
					targetString = "";
					status = string.Empty;
				}

				// Backslash-escaped quotes are unescaped before tokenizing.
				returnData.Add(new Tuple<string, ITokenizedString, ITokenizedString, string>(
					"x-mcstrings-loc",
					TokenizedString.CreateFromTagged(sourceString.Replace("\\\"", "\"").Replace("\\'", "'"), untranslatables),
					TokenizedString.CreateFromTagged(targetString.Replace("\\\"", "\"").Replace("\\'", "'"), untranslatables),
					status));
			}

			XmlDocumentWrapper.Save(orig, this.Skeleton);
			return returnData;
		}
		#endregion
		#region Override methods
		protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
		{
			string replaced = base.GetReplacementString(xlf, unit);
			try
			{
				// Wrapping the text in an element tests whether it parses as XML. When it does,
				// the inner XML is returned; on any exception, the whole string is escaped as
				// plain text.
				XmlNodeCreator replacement = XmlNodeCreator.SafeCreate("dummy");
				replacement.AppendInnerXml(replaced);
				return replacement.Node.InnerXml;
			}
			catch (Exception)
			{
				return XmlNodeCreator.ToXmlText(replaced);
			}

		}
		#endregion
	}
}
