/*
 * Extracts and restores PowerPoint presentations through a PptAspose wrapper that is created
 * lazily and discarded after extraction. Extraction makes a writable ".skl" copy, opens the
 * original, collects its formatted runs marked with LINGOPPT delimiters, and saves the result to
 * the skeleton. Restore opens the input, builds one replacement per unit in unit order (using the
 * source text when the translation is empty), and swaps run texts matched by ID. Restore and
 * PostProcess must run in that order, sharing the wrapper and mLivePreviewTifOutput. With an
 * alternate output URL, the presentation stays open and PostProcess saves it as TIFF there after
 * setting language and text direction. Otherwise Restore saves it and PostProcess reopens the
 * restored file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.MsPowerPointInteropKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.AppKit;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace TELTATRO.XliffKit
{
    public class PowerPointConverter : Converter
    {
        protected PptAspose mWrapper;
        /// <summary>
        /// Non-null only between a Restore given an alternate output and the following PostProcess,
        /// meaning the presentation is still open in the wrapper.
        /// </summary>
        protected IUrl mLivePreviewTifOutput;

        #region Properties

        #region Overrides

        public override bool IsLivePreviewCapable
        {
            get
            {
                return true;
            }
        }

        #endregion

        /// <summary>
        /// The getter creates a new PptAspose whenever the field is null, so clearing it, or
        /// assigning a non-PptAspose wrapper, makes the next use start fresh.
        /// </summary>
        protected PptAspose Wrapper
        {
            get
            {
                if (mWrapper == null)
                {
                    mWrapper = new PptAspose();
                }
                return mWrapper;
            }
            set { mWrapper = value; }
        }

        #endregion

        #region Construction/Destruction

        public PowerPointConverter(IUrl url, string sourceLanguage, XmlDocument filter) :
            base(url, sourceLanguage, filter)
        {
            Original = url;
            // The skeleton path is the original path with an "skl" extension added.
            Skeleton = Original.AddExtension("skl");
        }

        #endregion

        #region Operations

        #region Overrides

        protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
        {
            try
            {
                IEnumerable<KeyValuePair<string, ITokenizedString>> results;

                // Make a copy of the documents we're going to modify
                if (!Skeleton.DoesExist())
                {
                    // An existing skeleton is not recopied; CloseAndSave below overwrites it
                    // either way.
                    FileSystem.Shared.Copy(Original, Skeleton);
                }
                // ...and ensure it's not read-only
                if (FileSystem.Shared.IsReadOnly(Skeleton))
                {
                    FileSystem.Shared.TrySetReadOnly(Skeleton, false);
                }

                // now get the strings to translate
                Wrapper.OpenPresentation(Original);
                // Runs are wrapped in LINGOPPT delimiters, which the ID pattern built in Restore
                // also accepts.
                results = Wrapper.GetFormattedRuns("LINGOPPT{0}LINGOPPT");
                Wrapper.CloseAndSave(Skeleton);
                return results;
            }
            finally
            {
                // Runs even when extraction throws, so a later call never reuses a half-used
                // wrapper.
                if (Wrapper != null)
                {
                    Wrapper = null;
                }
            }
        }

        #endregion

        #endregion

        #region Restore

        public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
        {
            // Defaults: scramble in trial mode, no alternate output, no externally supplied
            // wrapper.
            Restore(xliff, inFile, outFile, true, null, null);
        }

        public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile, bool scrambleIfTrial, IUrl altFormatOutFile, object docWrapper)
        {
            if (docWrapper != null)
            {
                Wrapper = docWrapper as PptAspose;
            }
            var strings = new List<string>();
            Wrapper.OpenPresentation(inFile);

            var tokenMap = new Dictionary<int, List<ITagToken>>();
            foreach (var unit in xliff.TranslationUnits)
            {
                var str = GetReplacementString(xliff, unit, scrambleIfTrial);
                // Unit IDs must be unique integers, since int.Parse and Dictionary.Add throw
                // otherwise.
                tokenMap.Add(int.Parse(unit.ID), unit.Source.TokenizedString.Tags.Where(tag => !tag.IsIllegalCharTag()).ToList());
                // An empty translation temporarily switches to source mode so the original text is
                // used, then switches back.
                if (string.IsNullOrEmpty(str))
                {
                    SourceRestorationMode = true;
                    str = GetReplacementString(xliff, unit, scrambleIfTrial);
                    SourceRestorationMode = false;
                }
                strings.Add(str);

            }
            // Splits kIDFormatString around "{0}" into a prefix and suffix; both must be non-empty
            // or formats[1] is out of range. Group 2 of the pattern captures the numeric ID.
            var formats = XliffFile.kIDFormatString.Split(new[] { "{0}" }, StringSplitOptions.RemoveEmptyEntries);

            string pattern = "(" + formats[0] + "|LINGOPPT)(\\d+)(LINGOPPT|" + formats[1] + ")";
            var idFinder = new Regex(pattern);

            Wrapper.ReplaceRunTexts(strings, idFinder, tokenMap);

            mLivePreviewTifOutput = null;

            if (!outFile.ToFolder().DoesExist())
            {
                Directory.CreateDirectory(outFile.ToFolder().ToFileSystemPath());
            }
            // Without an alternate output the file is saved now; otherwise the presentation stays
            // open for PostProcess to write the TIFF.
            if (altFormatOutFile == null)
            {
                Wrapper.CloseAndSave(outFile);
            }
            else
            {
                mLivePreviewTifOutput = altFormatOutFile;
            }
        }

        internal override IUrl PostProcess(IUrl restoredFile, string targetLanguage)
        {
            if (mLivePreviewTifOutput == null)
            {
                // Restore already closed and saved the file in this case, so it is reopened.
                Wrapper.OpenPresentation(restoredFile);
            }
            
            Wrapper.DefaultLanguage = new CultureInfo(targetLanguage);

            // Direction is switched only when it differs; e.g. English to Arabic switches to
            // right-to-left.
            if (XmlLanguageManager.Shared[targetLanguage].IsRightToLeft != XmlLanguageManager.Shared[SourceLanguage].IsRightToLeft)
            {
                Wrapper.SwitchRTL(XmlLanguageManager.Shared[targetLanguage].IsRightToLeft);
            }

            if (mLivePreviewTifOutput == null)
            {
                Wrapper.CloseAndSave();
            }
            else
            {
                Wrapper.SaveCurrentPresentationAsTiff(mLivePreviewTifOutput);
            }

            // Reset so a later PostProcess without live preview reopens the file instead of
            // assuming it is open.
            mLivePreviewTifOutput = null;

            return restoredFile;
        }

        #endregion
    }
}
