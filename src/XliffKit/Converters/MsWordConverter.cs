/*
 * Converts Word documents into translation units and back through a document wrapper, normally an
 * AsposeWrapper built from the filter settings. Extraction copies the original to a skeleton path,
 * opens the original, joins runs, collects the formatted runs as units and saves the changed
 * document over the skeleton. If opening fails with a pre-Word97 error, MsWordWrapper first
 * converts the file to docx. Restoration builds one text per translation unit in unit order, moves
 * the text of excluded hidden-text units into hidden-text placeholders, and passes the texts and
 * each unit's tag lists to the wrapper to rewrite the runs. The softBreak and tab settings read by
 * ProcessFilter control both segment splitting and spacing cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.CoreKit.Localization;
using TELTATRO.XmlKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.MsWordInteropKit;

namespace TELTATRO.XliffKit
{
    public class MsWordConverter : Converter
    {
        /// <summary>
        /// Null until Wrapper or ProcessFilter creates one. It is replaced by an MsWordWrapper only
        /// during the pre-Word97 fallback, and is reset to null when GetSkeletonStrings ends.
        /// </summary>
        MsWordWrapper mWordWrapper;
        /// <summary>
        /// Stays null until a filter with a settings element is processed. Once built it always
        /// holds softBreak and tab, so the indexers that read those two keys cannot miss. The other
        /// keys exist only when their filter elements did.
        /// </summary>
        IDictionary<string, string> mFilterSettings;

        public override bool IsLivePreviewCapable
        {
            get { return true; }
        }

        /// <summary>
        /// Creates an AsposeWrapper from the settings current at first access. An existing wrapper
        /// gets later settings only through ProcessFilter's SetFilter call.
        /// </summary>
        protected MsWordWrapper Wrapper
        {
            [SuppressMessage("Microsoft.Contracts", "Ensures(Result<MsWordWrapper>() != null)")]
            get
            {
                if (mWordWrapper != null)
                    return mWordWrapper;

                mWordWrapper = new AsposeWrapper(mFilterSettings);
                return mWordWrapper;
            }
        }

        [SuppressMessage("Microsoft.Contracts", "Requires(url != null)")]
        [SuppressMessage("Microsoft.Contracts", "Requires(!String.IsNullOrEmpty(sourceLanguage))")]
        public MsWordConverter(IUrl url, string sourceLanguage, XmlDocument filter)
            : base(url, sourceLanguage, filter)
        {
            // The skeleton path is the original path with an skl extension added. ProcessFilter
            // runs last and may create the wrapper from the parsed settings.
            this.Original = url;
            this.Skeleton = Original.AddExtension("skl");
            ProcessFilter(filter);
        }

        protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
        {
            try
            {
                
                // The copy is made only when no skeleton exists yet. A read-only flag is cleared
                // because the save at the end of this method overwrites the skeleton.
                if (!FileSystem.Shared.DoesFileExist(Skeleton))
                {
                    FileSystem.Shared.Copy(Original, Skeleton);
                }
                if (FileSystem.Shared.IsReadOnly(Skeleton))
                {
                    FileSystem.Shared.TrySetReadOnly(Skeleton, false);
                }                

                try
                {
                    // The original is opened, not the skeleton.
                    Wrapper.OpenCurrentDocument(Original, false);
                }
                catch (Exception ex)
                {
                    // Only an error whose message mentions pre-Word97 is recovered from. If a
                    // sufficient Word version is installed, the interop wrapper opens the original
                    // and saves it back to the same url as docx, and a new AsposeWrapper reopens
                    // it. Otherwise a new exception with only the message is thrown. Any other
                    // error is rethrown unchanged.
                    if (ex.Message.Contains("pre-Word97"))
                    {
                        mWordWrapper = new MsWordWrapper();
                        if (Wrapper.IsMinimumWordMLVersionInstalled(null))
                        {
                            Wrapper.OpenCurrentDocument(Original, false);
                            Wrapper.SaveCurrentDocumentAs(Original, MsWordWrapper.FileFormat.Docx);
                            mWordWrapper = new AsposeWrapper(mFilterSettings);
                            mWordWrapper.OpenCurrentDocument(Original, false);
                        }
                        else
                            throw new Exception(ex.Message);
                    }                   
                    else
                        throw;
                }
                // Runs are joined before GetFormattedRuns reads them, so both the units and the
                // skeleton saved below reflect the joined runs.
                Wrapper.JoinRunsWithSameFormatting();
                IEnumerable<KeyValuePair<string, ITokenizedString>> result = Wrapper.GetFormattedRuns(XliffFile.kIDFormatString, D2hLinksText);
                // The format comes from the original's extension, parsed case-insensitively
                // against the FileFormat names: "DOCX" and "docx" both give FileFormat.Docx. An
                // extension that matches no member makes Enum.Parse throw.
                Wrapper.SaveCurrentDocumentAs(Skeleton, (MsWordWrapper.FileFormat)Enum.Parse(typeof(MsWordWrapper.FileFormat), Original.Extension, true));
                return result;
            }
            finally
            {
                // Runs on success and on failure alike, so any later Wrapper access starts with a
                // new AsposeWrapper.
                if (mWordWrapper != null)
                    mWordWrapper = null;
            }
        }

        /// <summary>
        /// Places one split piece into the unit at index mrkId. The append flag carries across
        /// calls so that blank pieces are attached to a neighbouring segment. Returns true only
        /// when a new segment is made from a piece with visible text. Example with pieces " ",
        /// "Hello", "World" from mrkId 0: the blank piece becomes segment 0 (id 1) and sets append.
        /// "Hello" is appended to segment 0 and moves mrkId to 1. "World" becomes segment 1 (id 2),
        /// and mrkId ends at 2.
        /// </summary>
        protected override bool ExtractIndividual(ref TranslationUnit unit, ITokenizedString sourceSegment, ITokenizedString targetSegment, ref bool append, ref int mrkId, string type)
        {
            var sourceTrim = sourceSegment.TrimWhitespace();
            var targetTrim = targetSegment.TrimWhitespace();
            // While appending, pieces are added untrimmed. The first visible piece ends appending
            // and advances mrkId, but still returns false because no segment was created.
            if (append == true)
            {
                unit.SegSource[mrkId].TokenizedString.Append(sourceSegment);
                unit.Target[mrkId].TokenizedString.Append(targetSegment);

                if (sourceTrim.DisplayString.Trim().Length > 0)
                {
                    mrkId++;
                    append = false;
                }
                return false;
            }
            else
            {
                // A blank piece at the very start opens segment 0 and switches to appending. A
                // blank piece that comes later is joined to the previous segment at mrkId - 1.
                if (sourceTrim.DisplayString.Trim().Length == 0)
                {
                    if (mrkId < 1 && !append)
                    {
                        unit.SegSource[mrkId] = new Segment(mrkId + 1, sourceSegment, type);
                        unit.Target[mrkId] = new Segment(mrkId + 1, targetSegment, type);
                        append = true;
                        return false;
                    }
                    else
                    {
                        unit.SegSource[mrkId-1].TokenizedString.Append(sourceSegment);
                        unit.Target[mrkId-1].TokenizedString.Append(targetSegment);
                        return false;
                    }
                }
                else
                {
                    unit.SegSource[mrkId] = new Segment(mrkId + 1, sourceTrim, type);
                    unit.Target[mrkId] = new Segment(mrkId + 1, targetTrim, type);
                    ++mrkId;
                    return true;
                }
            }
        }

        /// <summary>
        /// Splits at soft breaks first, then splits every resulting piece at tabs, each only when
        /// its setting asks for a new segment. Without settings both default to Insert tag, so the
        /// unit comes back whole.
        /// </summary>
        protected override IEnumerable<ITokenizedString> SplitWithFilterSettings(ITokenizedString unit)
        {
            IEnumerable<ITokenizedString> ret = new List<ITokenizedString>() { unit };
            
            if ((mFilterSettings != null ? mFilterSettings["softBreak"] : "Insert tag") == "Insert tag and create new segment")
            {
                ret = SplitAtTag(ret, "<softbreak />");
            }
            if ((mFilterSettings != null ? mFilterSettings["tab"] : "Insert tag") == "Insert tag and create new segment")
            {
                ret = SplitAtTag(ret, "<tab />");
            }
            return ret;
        }

        /// <summary>
        /// Lazily cuts each unit after every subtag whose content equals the given tag, so the tag
        /// stays at the end of its piece. Example: in a unit of length 10 with the tag at location
        /// 5, the pieces are positions 0-5 and 6-9. A tag in the last position produces no empty
        /// trailing piece.
        /// </summary>
        IEnumerable<ITokenizedString> SplitAtTag(IEnumerable<ITokenizedString> units, string tag)
        {
            foreach (var unit in units)
            {
                int latestPosition = 0;
                
                foreach (ISubTagToken token in unit.Tags)
                {
                    if (token.Content == tag)
                    {
                        var sub = unit.Substring(latestPosition, token.Location + 1 - latestPosition);
                        yield return sub;
                        latestPosition = token.Location + 1;
                    }
                }

                if (latestPosition < unit.Length)
                {
                    yield return unit.Substring(latestPosition);
                }
            }
        }

        [SuppressMessage("Microsoft.Contracts", "Requires(icxFile != null)")]
        [SuppressMessage("Microsoft.Contracts", "Requires(originalFile != null)")]
        [SuppressMessage("Microsoft.Contracts", "Requires(restoredFile != null)")]
        public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
        {
            Restore(xliff, inFile, outFile, true, null, null);
        }

        /// <summary>
        /// Works in three passes over the units in their stored order. The first pass finds
        /// hidden-text units that no placeholder can take. The second queues the remaining excluded
        /// hidden-text units. The third builds each unit's output and fills placeholders from the
        /// queue.
        /// </summary>
        public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile, bool scrambleIfTrial, IUrl altFormatOutFile, object docWrapper)
        {
            List<String> allText = new List<String>();
            // The document is opened before ProcessFilter runs, so the filter from the existing
            // xliff updates this same wrapper. If that filter has no settings element, the wrapper
            // keeps its earlier settings.
            Wrapper.OpenCurrentDocument(inFile, false);
            var restoringIndividual = new Dictionary<int, List<ITagToken>>();
            // Matches self-closing placeholders with numeric attributes, such as <hiddentext
            // rid="3" hiddentextId="7"/>.
            var hiddenTextRidsToHiddentextIds = new Regex("<hiddentext rid=\"(\\d*)\" hiddentextId=\"(\\d*)\"/>");
            ProcessFilter(FilterController.GetFilterForExistingXliff(xliff.SourceUrl, xliff.TargetLanguage));

            var excludedHiddentextAndToks = new List<Tuple<String, List<ITagToken>>>();
            int exportingCount = 0;
            int hiddentextCount = 0;
            var toHandleLaterExcludedHiddentexts = new List<TranslationUnit>();
            // hiddentextCount is capped at the number of placeholders counted so far, and a
            // hidden-text unit past that cap is deferred. Example: unit A holds one placeholder
            // and is followed by hidden units H1 and H2. H1 fits under the count of 1. H2 pushes
            // the count to 2, is clamped back to 1 and is deferred, so the main pass restores it
            // as an ordinary unit.
            foreach (var trans in xliff.TranslationUnits)
            {
                if (!trans.IsHiddentext)
                {
                    string exporting = GetReplacementString(xliff, trans, scrambleIfTrial);
                    
                    // work around for bug where after patching: xliff.GetSourceText gets the wrong text for the xliff one out (though 
                    // everything else seems right)
                    if (String.IsNullOrEmpty(exporting))
                    {
                        SourceRestorationMode = true;
                        exporting = GetReplacementString(xliff, trans, scrambleIfTrial);
                        SourceRestorationMode = false;
                    }
                    exportingCount += hiddenTextRidsToHiddentextIds.Matches(exporting).Count;
                }
                else
                {
                    hiddentextCount++;
                    if (hiddentextCount > exportingCount)
                    {
                        hiddentextCount = exportingCount;
                        toHandleLaterExcludedHiddentexts.Add(trans);
                    }
                }
            }

            // Builds a first-in, first-out queue, in unit order, of excluded hidden-text units
            // that were not deferred. Each entry pairs the exported text with the source tags,
            // minus illegal-character tags.
            foreach (var trans in xliff.TranslationUnits)
            {
                if (trans.IsHiddentext && trans.IsExcluded && !toHandleLaterExcludedHiddentexts.Contains(trans))
                {
                    string exporting = GetReplacementString(xliff, trans, scrambleIfTrial);

                    // work around for bug where after patching: xliff.GetSourceText gets the wrong text for the xliff one out (though 
                    // everything else seems right)
                    if (String.IsNullOrEmpty(exporting))
                    {
                        SourceRestorationMode = true;
                        exporting = GetReplacementString(xliff, trans, scrambleIfTrial);
                        SourceRestorationMode = false;
                    }

                    excludedHiddentextAndToks.Add(new Tuple<String, List<ITagToken>>(exporting, trans.Source.TokenizedString.Tags.Where(tag => !WordIllegalCharacters.IsIllegalCharTag(tag)).ToList()));
                }
            }

            // Numbers the output units from 1, so restoringIndividual keys line up with allText
            // entries.
            int i = 1;
            foreach (var trans in xliff.TranslationUnits) // for word, we must go through the translation units in order, to use the current runs and toks.
            {
                // Queued units are skipped because their text goes into another unit's
                // placeholder.
                if (trans.IsHiddentext && trans.IsExcluded && !toHandleLaterExcludedHiddentexts.Contains(trans))
                {
                    // skip this that will be replaced later. 
                    continue;
                }

                string exporting = GetReplacementString(xliff, trans, scrambleIfTrial);
                

                // work around for bug where after patching: xliff.GetSourceText gets the wrong text for the xliff one out (though 
                // everything else seems right)
                if (String.IsNullOrEmpty(exporting))
                {
                    SourceRestorationMode = true;
                    exporting = GetReplacementString(xliff, trans, scrambleIfTrial);
                    SourceRestorationMode = false;
                }
                exporting = ApplyFilterToSpacing(exporting);

                
                var excludedHiddentextAndSpanToksBeforeThis = new List<ITagToken>();

                // Takes each segment's target tags, or the source segment's tags when that target
                // segment is empty, dropping illegal-character tags.
                for (int startOfParagraphRunIndex = 0; startOfParagraphRunIndex < trans.SegmentCount; startOfParagraphRunIndex += 1)
                {
                    if(trans.Target.Segments[startOfParagraphRunIndex].IsEmpty)
                        excludedHiddentextAndSpanToksBeforeThis.AddRange(trans.SegSource.Segments[startOfParagraphRunIndex].TokenizedString.Tags.Where(tag => !WordIllegalCharacters.IsIllegalCharTag(tag)).ToList());
                    else
                        excludedHiddentextAndSpanToksBeforeThis.AddRange(trans.Target.Segments[startOfParagraphRunIndex].TokenizedString.Tags.Where(tag => !WordIllegalCharacters.IsIllegalCharTag(tag)).ToList());
                }

                restoringIndividual.Add(i++, excludedHiddentextAndSpanToksBeforeThis);

                // This is the same list object stored in restoringIndividual, so edits made during
                // placeholder replacement reach ReplaceRunTexts.
                var currentToks = excludedHiddentextAndSpanToksBeforeThis;

                // Each placeholder match takes the head of the queue. When the queue is empty, the
                // placeholder text is kept as matched.
                exporting = hiddenTextRidsToHiddentextIds.Replace(exporting, delegate(Match m)
                                                                                 {
                                                                                     if (excludedHiddentextAndToks.Count > 0)
                                                                                     {
                                                                                         string toRet = excludedHiddentextAndToks[0].Item1;
                                                                                         List<ITagToken> toksForRet = excludedHiddentextAndToks[0].Item2;
                                                                                         // pos is the index of the first hiddentext tag. The
                                                                                         // loop below treats a tag whose ID repeats a
                                                                                         // still-open span as that span's closer, so measure
                                                                                         // ends up holding the spans open at pos. Example:
                                                                                         // with span#1, span#2, span#2 before pos, only
                                                                                         // span#1 remains in measure.
                                                                                         var currentHiddenTxtTok = currentToks.Where(tok => tok.Name == "hiddentext").FirstOrDefault();
                                                                                         var pos = currentToks.IndexOf(currentHiddenTxtTok);

                                                                                         var measure = new List<ITagToken>();

                                                                                         for (int i2 = 0; i2 < pos; i2++)
                                                                                         {
                                                                                             var currentTok = currentToks[i2];
                                                                                             var openSpan = measure.Where(o => ((ISubTagToken)o).ID == ((ISubTagToken)currentTok).ID).FirstOrDefault();
                                                                                             if (openSpan != null)
                                                                                             {
                                                                                                 measure.Remove(openSpan);
                                                                                             }
                                                                                             else if (currentTok.Name == "span")
                                                                                             {
                                                                                                 measure.Add(currentTok);
                                                                                             }
                                                                                         }

                                                                                         currentToks.Remove(currentHiddenTxtTok);

                                                                                         // If the first queued tag is not an open span, the
                                                                                         // queued tags are inserted in order at the
                                                                                         // hiddentext tag's former index. Otherwise no tags
                                                                                         // are added, and the text is cut down to what lies
                                                                                         // between the contents of the first two queued tags.
                                                                                         if (toksForRet.Count > 0)
                                                                                         {
                                                                                             if (!measure.Contains(toksForRet[0]))
                                                                                             {
                                                                                                 foreach (var tok in toksForRet)
                                                                                                 {
                                                                                                     currentToks.Insert(pos++, tok);
                                                                                                 }
                                                                                             }
                                                                                             else
                                                                                             {
                                                                                                 var betweenTags = new Regex(Regex.Escape(((ISubTagToken)toksForRet[0]).Content) + "(.*?)" + Regex.Escape(((ISubTagToken)toksForRet[1]).Content));

                                                                                                 // If those contents are not found, the match fails
                                                                                                 // and Groups[1].Value is empty.
                                                                                                 toRet = betweenTags.Match(toRet).Groups[1].Value;

                                                                                             }
                                                                                         }

                                                                                         // Removing the head advances the queue for the next
                                                                                         // placeholder.
                                                                                         excludedHiddentextAndToks.RemoveAt(0);
                                                                                         return toRet;
                                                                                     }

                                                                                     return m.Value;
                                                                                 });
                allText.Add(exporting); //handles by order of trans unit

            }
            // Uses the same kIDFormatString given to GetFormattedRuns, with {0} replaced by a
            // capturing digit group.
            string idRegexStringWord = XliffFile.kIDFormatString.Replace("{0}", @"(\d+)");
            var idFinderWord = new Regex(idRegexStringWord);
            Wrapper.ReplaceRunTexts(allText, idFinderWord, restoringIndividual);
            Wrapper.UpdateFields(xliff.SourceLanguage); //Only after run texts replaced
            Wrapper.SetDocumentLanguage(xliff.TargetLanguage, this.ConvertingDocToHelpFile);
            Wrapper.SaveCurrentDocumentAs(outFile, (MsWordWrapper.FileFormat)Enum.Parse(typeof(MsWordWrapper.FileFormat), outFile.Extension, true));
        }

        /// <summary>
        /// Handles tab and soft break in that order, and only when the setting creates new
        /// segments. It deletes the one character right after each occurrence of the tag, unless
        /// another copy of the same tag starts there. Examples: "a&lt;tab /&gt; b" becomes
        /// "a&lt;tab /&gt;b", and in "&lt;tab /&gt;&lt;tab /&gt;x" only the x is removed.
        /// </summary>
        string ApplyFilterToSpacing(string exporting)
        {
            var toCheck = new List<KeyValuePair<string, string>>();
            toCheck.Add(new KeyValuePair<string, string>("<tab />", mFilterSettings != null ? mFilterSettings["tab"] : "Insert tag"));
            toCheck.Add(new KeyValuePair<string, string>("<softbreak />", mFilterSettings != null ? mFilterSettings["softBreak"] : "Insert tag"));
            foreach (KeyValuePair<string, string> toCheckIndividual in toCheck)
            {
                var tag = toCheckIndividual.Key;
                var selection = toCheckIndividual.Value;
                if (selection == "Insert tag and create new segment")
                {
                    var tagLength = tag.Length;
                    var index = 0;
                    var next = exporting.IndexOf(tag, index);
                    while (next > -1)
                    {
                        index = next + tagLength;
                        if (index < exporting.Length && exporting.IndexOf(tag, index) != index)
                        {
                            exporting = exporting.Remove(index, 1);
                        }
                        next = exporting.IndexOf(tag, index);
                    }
                }
            }
            return exporting;
        }

        [SuppressMessage("Microsoft.Contracts", "Assert(Microsoft.Contracts.Contract.ForAll<KeyValuePair<String,ITokenizedString>>(result, delegate(KeyValuePair<String,ITokenizedString> unit) { return (((unit.Key.Length > 0) && !String.IsNullOrEmpty(unit.Value.DisplayString))));}))")]
        void ProcessFilter(XmlDocument filter)
        {
            if (filter == null || filter.DocumentElement == null)
                return;
            var settingsNode = XmlNodeWrapper.LookupChild(filter.DocumentElement, "settings");
            if (settingsNode == null)
                return;
            // Replaces any earlier dictionary. segmenting elements overwrite the two defaults.
            // content and style elements use Add, so a repeated content or style element throws on
            // the duplicate key.
            mFilterSettings = new Dictionary<string, string>() { { "softBreak", "Insert tag" }, { "tab", "Insert tag" } };
            foreach (XmlNode childNode in settingsNode.ChildNodes)
            {
                if (childNode.Name.Equals("segmenting"))
                {
                    mFilterSettings["softBreak"] = XmlNodeWrapper.GetAttributeString(childNode, "softBreak", "Insert tag");
                    mFilterSettings["tab"] = XmlNodeWrapper.GetAttributeString(childNode, "tab", "Insert tag");
                }
                else if (childNode.Name.Equals("content"))
                {
                    // Booleans default to true and are stored as "True" or "False".
                    mFilterSettings.Add("comments", XmlNodeWrapper.GetAttributeBool(childNode, "comments", true).ToString());
                    mFilterSettings.Add("hiddenText", XmlNodeWrapper.GetAttributeBool(childNode, "hiddenText", true).ToString());
                    mFilterSettings.Add("index", XmlNodeWrapper.GetAttributeBool(childNode, "index", true).ToString());
                    mFilterSettings.Add("footnote", XmlNodeWrapper.GetAttributeBool(childNode, "footnote", true).ToString());
                }
                else if (childNode.Name.Equals("style"))
                {
                    mFilterSettings.Add("includeMinorFormatting", XmlNodeWrapper.GetAttributeBool(childNode, "includeMinorFormatting", true).ToString());
                }
            }
            if (mWordWrapper == null)
            {
                mWordWrapper = new AsposeWrapper(mFilterSettings);
            }
            else
            {
                mWordWrapper.SetFilter(mFilterSettings);
            }
        }

        internal override IUrl PostProcess(IUrl restoredFile, string targetLanguage)
        {
            return restoredFile;
        }
    }
}
