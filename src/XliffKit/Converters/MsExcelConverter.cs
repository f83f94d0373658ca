/*
 * Converts Excel workbooks through MsExcelWrapper. Extraction opens the original, replaces
 * formatted runs with ID placeholders and saves the result as the skeleton. Restore opens the
 * given file and swaps placeholders for translations, falling back to source text. The wrapper is
 * created lazily from the filter settings and discarded after extraction, so later calls get a
 * fresh instance.
 */
using TELTATRO.CoreKit;
using TELTATRO.MsExcelKit;
using TELTATRO.XmlKit;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.AppKit;

namespace TELTATRO.XliffKit
{
	public class MsExcelConverter : Converter
	{
		private MsExcelWrapper mExcelWrapper;
		protected MsExcelWrapper Wrapper
		{
			get 
			{ 
				if (mExcelWrapper != null) {
					return mExcelWrapper;
				} else {
					// ProcessFilter already builds a wrapper, but a new one built from the same
					// settings replaces it here.
					if (Filter != null) {
						ProcessFilter(Filter);
						mExcelWrapper = new MsExcelWrapper(mFilterSettings);
					} else {
						mExcelWrapper = new MsExcelWrapper();
					}
					return mExcelWrapper;
				}
			}
			set
			{
				mExcelWrapper = value;
			}
		}
		Dictionary<string, string> mFilterSettings;

		public override bool IsLivePreviewCapable 
		{
			get
			{
				return true;
			}
		}

		public MsExcelConverter(IUrl url, string sourceLanguage, XmlDocument filter)
			: base(url, sourceLanguage, filter)
		{
			this.Original = url;
			// The skeleton path is the original path with "skl" added as an extension.
			this.Skeleton = this.Original.AddExtension("skl");
			ProcessFilter(filter);
		}

		public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
		{
			Restore(xliff, inFile, outFile, true, null, null);
		}
		public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile, bool scrambleIfTrial, IUrl altFormatOutFile, object docWrapper)
		{
			Wrapper.OpenWorkbook(inFile);
			// The format string's {0} becomes a digit group, so group 1 holds the unit number.
			string tag = XliffFile.kIDFormatString.Replace("{0}", @"(\d+)");
			var idfinder = new Regex(tag);

			Wrapper.FindFormattedRuns(true, (value) => {
				var m = idfinder.Match(value);
				if (m.Success) {
					// Numbers are 1-based and index units by position; placeholder 5 reads
					// TranslationUnits[4].
					var replacement = GetReplacementString(xliff, xliff.TranslationUnits[int.Parse(m.Groups[1].Value) - 1], scrambleIfTrial);
					if (string.IsNullOrEmpty(replacement)) {
						// Source mode is switched on only for this second lookup and switched off
						// again, so an empty translation yields the source text.
						this.SourceRestorationMode = true;
						replacement = GetReplacementString(xliff, xliff.TranslationUnits[int.Parse(m.Groups[1].Value) - 1], scrambleIfTrial);
						this.SourceRestorationMode = false;
					}
					return replacement;
				} else {
					return string.Empty;
				}
			});
			// A missing output folder is created first; if that fails, the workbook is not saved.
			if (outFile.ToFolder().DoesDirectoryExist()) {
				Wrapper.CloseAndSave(outFile);
			} else {
				if (FileSystem.Shared.TryCreateDirectory(outFile.ToFolder())) {
					Wrapper.CloseAndSave(outFile);
				}
			}
		}

		protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
		{
			try {
				// Copies the original only when no skeleton exists yet, so an existing skeleton is
				// reused.
				if (!FileSystem.Shared.DoesFileExist(Skeleton)) {
					FileSystem.Shared.Copy(Original, Skeleton);
				}
				if (FileSystem.Shared.IsReadOnly(Skeleton)) {
					FileSystem.Shared.TrySetReadOnly(Skeleton, false);
				}
				try {
					Wrapper.OpenWorkbook(Original);
				} catch (Exception e) {
					throw new Exception(e.Message);
				}

				// Each run found is rewritten to its placeholder, and the modified workbook is
				// saved over the skeleton, not the original.
				var unitList = Wrapper.FindFormattedRuns(false, (value) => {
					return string.Format(XliffFile.kIDFormatString, value);
				});
				Wrapper.CloseAndSave(Skeleton);
				return unitList;
			} finally {
				if (Wrapper != null) {
					// Clearing the wrapper makes the next Wrapper access build a new one from the
					// filter.
					this.Wrapper = null;
				}
			}
		}

		void ProcessFilter(XmlDocument filter)
		{
			if (filter == null) {
				return;
			}
			if (filter.DocumentElement == null) {
				return;
			}
			XmlNode       settings = null;
			// If several settings nodes exist, the last one wins.
			foreach (XmlNode node in filter.DocumentElement.ChildNodes) {
				if (node.Name.Equals("settings")) {
					settings = node;
				}
			}
			if (settings == null) {
				return;
			}
			// Dictionary.Add throws on duplicate keys, so a second translationDirection or Sheet
			// node raises ArgumentException. Missing attributes fall back to the defaults given
			// here.
			mFilterSettings = new Dictionary<string, string>();
			foreach (XmlNode node in settings.ChildNodes) {
				if (node.Name.Equals("translationDirection")) {
					var direction = node.GetAttributeString("Direction", MsExcelWrapper.GetStringForCellDirection(CellDirection.InrowsHorizontallTranslation));
					mFilterSettings.Add("Direction", direction);
					mFilterSettings.Add("sourceColumn", node.GetAttributeString("sourceColumn", string.Empty));
					mFilterSettings.Add("targetColumn", node.GetAttributeString("targetColumn", string.Empty));
				} else if (node.Name.Equals("Sheet")) {
					mFilterSettings.Add("includeSheetLabels", node.GetAttributeBool("includeSheetLabels", true).ToString());
					mFilterSettings.Add("includeHeaderAndFooter", node.GetAttributeBool("includeHeaderAndFooter", true).ToString());
					mFilterSettings.Add("includeHiddenRowAndColumn", node.GetAttributeBool("includeHiddenRowAndColumn", true).ToString());
					mFilterSettings.Add("includeHiddenWorksheet", node.GetAttributeBool("includeHiddenWorksheet", true).ToString());
					mFilterSettings.Add("includeCellContainingFormula", node.GetAttributeBool("includeCellContainingFormula", true).ToString());
					mFilterSettings.Add("includeComments", node.GetAttributeBool("includeComments", true).ToString());
				}
			}
			mExcelWrapper = new MsExcelWrapper(mFilterSettings);
		}

		internal override IUrl PostProcess(IUrl restoredFile, string targetLanguage)
		{
			return base.PostProcess(restoredFile, targetLanguage);
		}
	}
}
