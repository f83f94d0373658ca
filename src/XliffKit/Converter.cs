/*
 * Base class for format converters that turn a source file into XLIFF translation units and later
 * write translations back into the file's own format. Extract walks the labelled strings a
 * subclass yields from GetSkeletonStrings. Marker entries flag the next string; each real string
 * becomes a numbered unit whose segments come from SplitWithFilterSettings, PerformSplit and
 * ExtractIndividual. Restore copies the skeleton line by line, replacing every ID placeholder
 * matched by GetIdFinder with the text from GetReplacementString; RestoreSource wraps it so
 * originals are written instead of translations. PostProcess then rewrites language, text
 * direction and charset settings in restored RTF, HTML and XML files, and GetConverterForFile
 * picks the concrete subclass for a path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.IO;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.HtmlKit;
using TELTATRO.XmlKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.CatapultProjectKit;

namespace TELTATRO.XliffKit
{
    /// <summary>
    /// Subclasses supply GetSkeletonStrings and may override the splitting, replacement and
    /// ID-matching hooks. Extract and Restore overwrite Original, Skeleton and
    /// TranslatabilityStartpoint, so an instance holds the state of whichever call ran last.
    /// </summary>
    public abstract class Converter
    {
        /// <summary>
        /// Units whose numeric ID is at or below this value are marked not translatable in Extract;
        /// Restore sets it from the XLIFF file's UntranslatableCount. With a value of 2, units 1
        /// and 2 get CanTranslate false and unit 3 stays translatable.
        /// </summary>
        protected int TranslatabilityStartpoint { get; set; }

        public string SourceLanguage
        {
            get { return mSourceLanguage; }
            protected set { mSourceLanguage = value; }
        }

        /// <summary>
        /// SourceRestorationMode is an internal property that is set within the context of calling RestoreSource below.
        /// It causes GetReplacementString calls (virtual overrides) to return substitution strings to use for restoring the OriginalFile.
        /// </summary>
        protected bool SourceRestorationMode { get; set; }

        /// <summary>
        /// Dictionary of unit comments for each unit, where the key is the unit's numeric ID
        /// </summary>
        protected Dictionary<int, string> UnitComments
        {
            // Created on first read, so subclasses can add entries without any setup.
            // ExtractIndividual looks up the entry at the unit's ID minus one, so unit "5" takes
            // the comment stored under key 4.
            get
            {
                if (mUnitComments == null)
                {
                    mUnitComments = new Dictionary<int, string>();
                }

                return mUnitComments;
            }
        }

        private Dictionary<int, string> mUnitComments = null;
        private string mSourceLanguage = null;
        /// <summary>
        /// Each pair's key is either a restype or one of the marker keys NEXT_IS_EXCLUDED,
        /// NEXT_IS_HIDDENTEXT and NEXT_IS_D2HLINKTAG. Marker pairs make no unit of their own; they
        /// only flag the next real pair. D2H_* keys become "string" units that carry a flag.
        /// </summary>
        protected abstract IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings();
        private IUrl mOriginal = null;
        private IUrl mSkeleton = null;
        private XmlDocument mFilter = null;

        /// <summary>
        /// Set by the constructor and again by each Extract call.
        /// </summary>
        internal virtual IUrl Original
        {
            get { return mOriginal; }
            set { mOriginal = value; }
        }

        protected IUrl Skeleton
        {
            get { return mSkeleton; }
            set { mSkeleton = value; }
        }

        /// <summary>
        /// When true, Restore calls the three-argument GetReplacementString with its own
        /// scrambleIfTrial value. Otherwise it calls the two-argument overload, which passes true.
        /// </summary>
        public virtual bool IsLivePreviewCapable { get { return false; } }

        /// <summary>
        /// The base yields no patterns; subclasses may override this to supply their own.
        /// </summary>
        protected virtual IEnumerable<Regex> Untranslatables
        {
            get { yield break; }
        }

        /// <summary>
        /// Extracts string and context properties from an original source file for populating an XLIFF file.
        /// </summary>
        /// <param name="original">original (typically in the project)</param>
        /// <param name="skeleton">generated skeleton (in the xliff temp folder)</param>
        public virtual IEnumerable<TranslationUnit> Extract(IUrl original, IUrl skeleton)
        {
            // Stored before enumeration starts, so hooks that run while skeleton strings are
            // produced see this call's files. CleanupEntities, for one, builds a path from
            // Skeleton.
            Original = original;
            Skeleton = skeleton;

            IList<TranslationUnit> unitList = new List<TranslationUnit>();
            // Each flag is set by a marker pair and consumed by the next content pair, even if
            // other markers come in between. A flag set by a trailing marker with no following
            // content is simply dropped.
            bool nextIsExcluded = false;
            bool nextIsHiddentext = false;
            bool nextIsDocToHelpLinkTag = false;

            // Counts the hidden-text markers seen so far. It is subtracted from the list size so
            // that visible unit numbers stay contiguous even though hidden units are added to the
            // same list.
            int hiddenCount = 0;

            // GetSkeletonStrings is enumerated lazily here, so the subclass can produce pairs one
            // at a time as they are consumed.
            foreach (KeyValuePair<string, ITokenizedString> kvp in GetSkeletonStrings())
            {
                string type = kvp.Key;
                ITokenizedString str = kvp.Value;

                bool isVariable = false, isKeyword = false, isGroup = false, isTopicTitle = false;

                if (type == "NEXT_IS_EXCLUDED")
                {
                    nextIsExcluded = true;
                    continue;
                }
                else if (type == "NEXT_IS_HIDDENTEXT")
                {
                    nextIsHiddentext = true;
                    // The count grows when the marker is seen, and the hidden unit that follows is
                    // still added to unitList. Subtracting hiddenCount in the ID formula cancels
                    // out that extra list entry.
                    hiddenCount = hiddenCount + 1;
                    continue;
                }
                else if (type == "NEXT_IS_D2HLINKTAG")
                {
                    nextIsDocToHelpLinkTag = true;
                    continue;
                }

                // The special D2H types record a flag and then collapse to "string", so the
                // restype and the splitting below treat them as plain strings.
                if ( type == "D2H_VARIABLE")
                {
                    isVariable = true;
                    type = "string";
                }
                else if( type == "D2H_KEYWORD")
                {
                    isKeyword = true;
                    type = "string"; 
                }
                else if (type == "D2H_GROUP")
                {
                    isGroup = true;
                    type = "string";
                }
                else if (type == "D2H_TOPIC_TITLE")
                {
                    isTopicTitle = true;
                    type = "string";
                }

                // Hidden units all get ID 0. Trace: visible A gets 0-0+1=1; a hidden marker raises
                // hiddenCount to 1; hidden B gets 0 and the list becomes [A,B]; visible C gets
                // 2-1+1=2. Visible units keep the numbers 1, 2, and so on.
                int unitId = nextIsHiddentext ? 0 : unitList.Count - hiddenCount + 1;

                TranslationUnit unit = new TranslationUnit(unitId.ToString());
                unit.Restype = type;

                // An excluded unit still receives a normal ID and is still added to the list; only
                // its IsExcluded flag differs.
                if (nextIsExcluded)
                {
                    unit.IsExcluded = true;
                    nextIsExcluded = false;
                }
                // Hidden text always implies exclusion as well.
                if (nextIsHiddentext)
                {
                    unit.IsHiddentext = true;
                    unit.IsExcluded = true;
                    nextIsHiddentext = false;
                }
                if (nextIsDocToHelpLinkTag)
                {
                    unit.IsDocToHelpLinkTag = true;
                    nextIsDocToHelpLinkTag = false;
                }

                unit.IsDocToHelpVariable = isVariable;
                unit.IsDocToHelpKeyword = isKeyword;
                unit.IsDocToHelpGroup = isGroup;
                unit.IsDocToHelpTopicTitle = isTopicTitle;

                // Hidden units are kept out of this test. Their ID 0 would otherwise fall at or
                // below any non-negative startpoint and make them untranslatable.
                if (unit.ID.GetIntValue(int.MaxValue) <= TranslatabilityStartpoint && !unit.IsHiddentext)
                {
                    unit.CanTranslate = false;
                }

                // Source keeps the whole string. SegSource and Target start empty and are filled
                // segment by segment below, with Target marked Untranslated until a translation
                // arrives.
                unit.Source = new SourceTranslatableContent(str);
                unit.SegSource = new TranslatableContent(ContentElementType.SegSource);
                unit.Target = new TranslatableContent(ContentElementType.Target);
                unit.Target.Status = SegmentStatus.Untranslated;

                // Both values are passed by ref through every ExtractIndividual call for this
                // unit, across all of its subflows. segCount is the index of the next segment;
                // appendsegment records that pieces should join the current segment. Both start
                // fresh for each unit.
                int segCount = 0;
                bool appendsegment = false;

                // Splitting has two levels: filter-driven subflows first, then sentence-style
                // segmentation of each subflow. The target piece starts from a clone of the source
                // piece rather than the same instance.
                foreach (ITokenizedString subFlow in SplitWithFilterSettings(str))
                {
                    foreach (ITokenizedString xlfsegment in PerformSplit(type, subFlow))
                    {
                        ExtractIndividual(ref unit, xlfsegment, xlfsegment.Clone() as ITokenizedString, ref appendsegment, ref segCount, type);
                    }
                }
                unitList.Add(unit);
            }

            return unitList;
        }

        /// <summary>
        /// Adds one split piece to the unit and returns true only when it opens a new non-blank
        /// segment. Trace for pieces " ", "Hello.", "World.": the blank first piece becomes segment
        /// 0 with append set; "Hello." is appended to it and, being non-blank, moves mrkId to 1 and
        /// clears append; "World." becomes segment 1, numbered 2, trimmed.
        /// </summary>
        protected virtual bool ExtractIndividual(ref TranslationUnit unit, ITokenizedString sourceSegment, ITokenizedString targetSegment,
                                                 ref Boolean append, ref int mrkId, String type)
        {
            // The trimmed copies are used for the blank test and for new segments. Appends use the
            // untrimmed pieces, so whitespace between pieces is kept.
            ITokenizedString trimmedSource = sourceSegment.Trim();
            ITokenizedString trimmedTarget = targetSegment.Trim();

            if (append)
            {
                unit.SegSource[mrkId].TokenizedString.Append(sourceSegment);
                unit.Target[mrkId].TokenizedString.Append(targetSegment);

                // The blank test uses the display text. Only a piece with visible text ends the
                // leading-whitespace append run.
                if (trimmedSource.DisplayString.Trim().Length > 0)
                {
                    mrkId++;
                    append = false;
                }

                return false;
            }

            if (trimmedSource.DisplayString.Trim().Length == 0)
            {
                // Reached only while no segment exists yet. A leading blank piece then becomes the
                // first segment instead of being attached to a missing predecessor.
                if (mrkId < 1 && !append)
                {
                    unit.SegSource[mrkId] = new Segment(mrkId + 1, sourceSegment, type);
                    unit.Target[mrkId] = new Segment(mrkId + 1, targetSegment, type);
                    append = true;
                    return false;
                }

                // A later blank piece joins the previous segment, so whitespace between sentences
                // stays inside segments rather than forming empty ones.
                unit.SegSource[mrkId - 1].TokenizedString.Append(sourceSegment);
                unit.Target[mrkId - 1].TokenizedString.Append(targetSegment);

                return false;
            }

            // The segment indexer is zero-based while the number stored in each Segment is
            // one-based, which is why mrkId+1 is passed.
            unit.SegSource[mrkId] = new Segment(mrkId + 1, trimmedSource, type);
            unit.Target[mrkId] = new Segment(mrkId + 1, trimmedTarget, type);

            // int.Parse throws on a non-numeric ID; IDs built in Extract are always numeric. A
            // hidden unit with ID 0 looks up key -1.
            if (UnitComments.ContainsKey(int.Parse(unit.ID) - 1))
            {
                unit.SegSource[mrkId].Comment = UnitComments[int.Parse(unit.ID) - 1];
            }

            mrkId++;

            return true;
        }

        /// <summary>
        /// By default the whole string is a single subflow; subclasses split it according to their
        /// filter settings.
        /// </summary>
        protected virtual IEnumerable<ITokenizedString> SplitWithFilterSettings(ITokenizedString unit)
        {
            yield return unit;
        }

        #region Restore xliff to skeleton
        /// <summary>
        /// The finally block clears the mode even when Restore throws, so later Restore calls
        /// return translations again.
        /// </summary>
        internal void RestoreSource(XliffFile xliffFile, IUrl skeleton, IUrl restoredFile)
        {
            try
            {
                this.SourceRestorationMode = true;
                Restore(xliffFile, skeleton, restoredFile);
            }
            finally
            {
                this.SourceRestorationMode = false;
            }
        }

        /// <summary>
        /// Restores a translated xliff document back into format of the original document
        /// using the file in the temp folder as a skeleton.
        /// </summary>
        /// <param name="xliff">Contains translations to restore back into the original format.</param>
        /// <param name="inFile">Skeleton file that contains replaceable strings.</param>
        /// <param name="outFile">Restored file.</param>
        public virtual void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
        {
            // Uses the defaults: scramble in trial mode, no alternate-format output and no
            // document wrapper.
            Restore(xliff, inFile, outFile, true, null, null);
        }

        public virtual void Restore(
            XliffFile xliff, IUrl inFile, IUrl outFile, bool scrambleIfTrial,
            IUrl altFormatOutFile, object docWrapper)
        {
            // Units are looked up from the XLIFF file, and the startpoint is refreshed from it so
            // that subclass replacement code sees the count stored with this file.
            Regex restoreRegex = GetIdFinder();
            IList<TranslationUnit> units = xliff.TranslationUnits;
            TranslatabilityStartpoint = xliff.UntranslatableCount;

            // The skeleton is opened read-only. The output folder is created and the output file's
            // read-only flag is cleared first, because FileMode.Create truncates or overwrites it.
            using (StreamReader reader = new StreamReader(File.Open(inFile.ToFileSystemPath(), FileMode.Open, FileAccess.Read)))
            {
                FileSystem.Shared.CreateDirectory(outFile.ToFolder());

                if (FileSystem.Shared.IsReadOnly(outFile))
                {
                    FileSystem.Shared.TrySetReadOnly(outFile, false);
                }

                using (StreamWriter writer = new StreamWriter(File.Open(outFile.ToFileSystemPath(), FileMode.Create, FileAccess.Write)))
                {
                    string line;

                    // Replacement works one line at a time, so a placeholder must not span lines.
                    // ReadLine drops each line ending and WriteLine writes the platform newline,
                    // so the output uses that newline throughout.
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Replacement repeats while any placeholder remains. Inserted text can
                        // itself contain placeholders, which are resolved on the next pass.
                        while (restoreRegex.IsMatch(line))
                        {
                            line = restoreRegex.Replace(line,
                                delegate(Match m)
                                {
                                    /* Find the TranslationUnit by its 'id' */
                                    string id = m.Groups["id"].Value;
                                    // The default pattern's id group always matches digits; this
                                    // check applies to overrides of GetIdFinder whose id group can
                                    // match empty.
                                    if (String.IsNullOrEmpty(id)) { throw new Exception("Invalid replacement string found in the skeleton file"); }
                                    // Translatable units are searched first, then untranslatable
                                    // ones; the first unit whose ID string matches exactly wins.
                                    // Each placeholder costs a linear scan.
                                    TranslationUnit unit = units.Where(u => u.ID == id).FirstOrDefault();

                                    if (unit == null)
                                    {
                                        unit = xliff.UntranslatableUnits.Where(u => u.ID == id).FirstOrDefault();
                                    }

                                    String data = IsLivePreviewCapable ? 
                                        GetReplacementString(xliff, unit, scrambleIfTrial) :
                                        GetReplacementString(xliff, unit);

                                    // An empty replacement falls back to the unit's original text.
                                    if (String.IsNullOrEmpty(data))
                                    {
                                        data = unit.Original;
                                    }

                                    // A non-empty attributeChecker group means the placeholder was
                                    // wrapped in quotes. The result keeps that quote on both sides
                                    // and escapes the data as attribute text, so "placeholder"
                                    // becomes "escaped text".
                                    if (m.Groups["attributeChecker"].Length > 0)
                                    {
                                        return String.Format("{0}{1}{0}", m.Groups["attributeChecker"].Value, data.ToXmlAttributeText());
                                    }
                                    // The default pattern defines no rtf group; asking for a
                                    // missing group name gives an unsuccessful group. Only
                                    // overrides that define one get RTF escaping.
                                    if (m.Groups["rtf"].Success)
                                    {
                                        return RtfTokenizer.Escape(data);
                                    }
                                    return data;
                                }
                                );
                        }

                        writer.WriteLine(line);
                    }
                }
            }
        }

        /// <summary>
        /// Defaults scrambleIfTrial to true for converters that are not live-preview capable.
        /// </summary>
        protected virtual string GetReplacementString(XliffFile xlf, TranslationUnit unit)
        {
            return GetReplacementString(xlf, unit, true);
        }

        /// <summary>
        /// Restore and RestoreSource share this method; the mode flag decides whether the original
        /// or the translation is written.
        /// </summary>
        protected virtual string GetReplacementString(XliffFile xlf, TranslationUnit unit, bool scrambleIfTrial)
        {
            return this.SourceRestorationMode ? unit.GetOriginal(scrambleIfTrial) : unit.GetTranslation(scrambleIfTrial);
        }

        protected virtual Regex GetIdFinder()
        {
            // The {0} slot in the ID format becomes a named digit group. The template is inserted
            // as regex text, so any regex metacharacters in it act as regex syntax.
            string template = XliffFile.kIDFormatString.Replace("{0}", "(?<id>\\d+)");
            // The \1 backreference refers to the optional leading quote when the template adds no
            // unnamed groups, so a quoted placeholder must also close with the same quote and an
            // unquoted one matches bare.
            return new Regex(String.Format("(?<attributeChecker>\"?){0}\\1", template));
        }

        /// <summary>
        /// Base hook returns the content unchanged for subclasses to refine.
        /// </summary>
        protected virtual string GetSubflowContent(TranslatableContent translatableContent)
        {
            return translatableContent.Content;
        }
        #endregion

        #region Post Process
        /// <summary>
        /// Only files whose extension appears in this semicolon-joined list are rewritten by
        /// PostProcess.
        /// </summary>
        private string UpdateLanguageExtensions
        {
            get
            {
                return String.Join(";", new string[] {
                    CatapultProject.AllExtensionList,
                    CatapultTopicFile.ExtensionList,
                    CatapultSnippetFile.ExtensionList,
                    CatapultMasterPageFile.ExtensionList,
                    "miprj;mimov",
                    "props;liseg;rtf;xml",
                    "dita;ditamap;xml" });
            }
        }

        /// <summary>
        /// Always returns the same URL it was given. Files with other extensions pass through
        /// untouched.
        /// </summary>
        internal virtual IUrl PostProcess(IUrl restoredFile, string targetLanguage)
        {
            if (restoredFile.HasExtensionIn(UpdateLanguageExtensions))
            {
                UpdateLanguageAndWhitespaceSettings(restoredFile, targetLanguage);
            }

            return restoredFile;
        }

        /// <summary>
        /// Files whose names end in .flprj are skipped, but only on the non-XML path below.
        /// </summary>
        private static Regex smIgnoreMalformed = new Regex(@"(\.flprj$)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Names containing ConditionTagExpressions.xml or .folder.props, or ending in
        /// .ppt/.pptx/.doc/.docx/.rtf followed by .xml, are left without any language update.
        /// </summary>
        private static Regex smIgnoreLanguageSettings = new Regex(@"(ConditionTagExpressions\.xml|\.folder\.props|\.(pptx?|docx?|rtf)\.xml$)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Tries the file kinds in order: RTF text, the ignore list, Word or PowerPoint XML, XML,
        /// then the HTML family. Anything else is returned unchanged. Parse failures return
        /// silently and leave the restored file as written.
        /// </summary>
        private void UpdateLanguageAndWhitespaceSettings(IUrl u, string targetLanguage)
        {
            string HTML_EXTENSION_LIST = CatapultTopicFile.ExtensionList + ";xml;" + CatapultSnippetFile.ExtensionList + ";" + CatapultMasterPageFile.ExtensionList;

            // A .rtf file, or a .skl whose inner extension is rtf, is handled as plain RTF text
            // before the ignore list is checked.
            if (u.HasExtensionIn("rtf") || (u.HasExtensionIn("skl") && u.RemoveExtension().HasExtensionIn("rtf")))
            {
                String contents = FileSystem.Shared.ReadStringFromDisk(u);
                contents = UpdateRtfLanguageSettings(contents, targetLanguage);
                FileSystem.Shared.WriteToDisk(contents, u);
                return;
            }
            else if (smIgnoreLanguageSettings.IsMatch(u.Name))
            {
                return;
            }

            KnownXmlFileType type = XmlDocumentWrapper.GetFileType(u);

            if (type == KnownXmlFileType.WordXml ||
                type == KnownXmlFileType.PowerPoint2007Xml)
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            XDocument newDocument = null;

            // In DocToHelp mode even XML files take the HTML parsing route.
            if (XmlDocumentWrapper.IsXmlFile(u) && !ConvertingDocToHelpFile)
            {
                try
                {
                    newDocument = new XDocument().Load(u);
                }
                catch (XmlException)
                {
                    return;
                }
            }
            else
            {
                // Non-XML files with an HTML-family extension, possibly hidden behind a .skl
                // extension, are parsed with the HTML parser and converted to an XmlDocument.
                if (smIgnoreMalformed.IsMatch(u.Name))
                {
                    return;
                }

                if (u.HasExtensionIn(HTML_EXTENSION_LIST) ||
                    (u.HasExtensionIn("skl") && u.RemoveExtension().HasExtensionIn(HTML_EXTENSION_LIST)))
                {
                    HtmlDocument hdoc = new HtmlDocument();

                    try
                    {
                        hdoc.Load(u, Encoding.UTF8);
                        doc = hdoc.ToXmlDocument();
                    }
                    catch (HtmlException)
                    {
                        return;
                    }
                    catch (NullReferenceException)
                    {
                        FileSystem.TryGetChecksumFromFile(u);
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // On the HTML route the converted document is reparsed with whitespace preserved, so
            // both routes end in one XDocument.
            if (newDocument == null)
            {
                newDocument = XDocument.Parse(doc.InnerXml, LoadOptions.PreserveWhitespace);
            }

            // The meta charset fix is applied only when the file's folder path ends in the exact,
            // case-sensitive text "Source/".
            bool addHtmlEncoding = u.ToFolderPath().EndsWith("Source/");

            UpdateLanguageAndWhitespace(newDocument, addHtmlEncoding, targetLanguage);

            // The hidden and read-only attributes are cleared so that Save can overwrite the file.
            if (FileSystem.Shared.IsHidden(u))
            {
                FileSystem.Shared.SetHidden(u, false);
            }

            FileSystem.Shared.TrySetReadOnly(u, false);

            newDocument.Save(u);
        }

        /// <summary>
        /// Makes three passes. The first adds or removes \fbidis after the {\rtf1 header to match
        /// the target direction. The second rewrites every \ansicpg number to the language's code
        /// page. If neither pass matched anything, the original text is returned, and the
        /// font-direction pass runs only after a change.
        /// </summary>
        private string UpdateRtfLanguageSettings(String rtfText, String targetLanguage)
        {
            XmlLanguage xl = XmlLanguageManager.Shared[targetLanguage];

            // Without the Multiline option, ^ anchors at the very start of the text, so only the
            // document header is examined.
            Regex dirRegex = new Regex(@"^(?<preamble>{\\rtf1)(?<bidi>\\fbidis)?");
            Boolean changed = false;

            string replaced = dirRegex.Replace(rtfText,
                    delegate(Match m) {
                        if (m.Groups["bidi"].Success) {
                            if (xl.IsRightToLeft) {
                                return m.Value;
                            }
                            changed = true;
                            return m.Groups["preamble"].Value;
                        }
                        else if (xl.IsRightToLeft) {
                            changed = true;
                            return m.Value + @"\fbidis";
                        }
                        return m.Value;
                    });

            // This pass sets changed whenever any \ansicpg exists, even when the number is already
            // the target code page, so most RTF with a code page declaration goes on to the font
            // pass.
            Regex cpgRegex = new Regex(@"\\ansicpg(?<codepage>\d+)");
            replaced = cpgRegex.Replace(replaced, delegate(Match m) {
                changed = true;
                return String.Format(@"\ansicpg{0}", xl.CodePage);
            });

            if (!changed)
            {
                return rtfText;
            }
            
            // Matches lines starting with \f and a number that does not begin with 0, plus an
            // optional \rtlch or \ltrch followed by a space or backslash. For an RTL target,
            // "\f2\ltrch " becomes "\f2\rtlch " and a bare "\f2" gains \rtlch; for an LTR target
            // the direction word is dropped.
            Regex fontRegex = new Regex(@"^(?<fontuse>\\f[1-9][0-9]*)(?<dirch>\\(rtl|ltr)ch(?=[ \\]))?", RegexOptions.Multiline);
            replaced = fontRegex.Replace(replaced, delegate(Match m) {
                return (!m.Groups["dirch"].Success) ? (xl.IsRightToLeft ? m.Value + @"\rtlch" : m.Value) : (!xl.IsRightToLeft ? m.Groups["fontuse"].Value : m.Groups["fontuse"].Value + @"\rtlch");
            });

            return replaced;
        }

        /// <summary>
        /// Sets xml:lang on the root and, for html roots, the dir attribute and an optional UTF-8
        /// meta declaration. For fileProperties and MimicMovie roots it rewrites the RTF embedded
        /// in Shape elements. Finally every element's xml:lang is forced to the target.
        /// </summary>
        private void UpdateLanguageAndWhitespace(XDocument doc, bool addHtmlEncoding, string targetLanguage)
        {
            XName langAttrName = XNamespace.Xml + "lang";
            XName xmlSpace = XNamespace.Xml + "space";
            doc.Root.SetAttributeValue(langAttrName, targetLanguage);

            XmlLanguage xl = XmlLanguageManager.Shared[targetLanguage];
            if (doc.Root.Name.LocalName.Equals("html"))
            {
                string dir = null;
                if (xl.IsRightToLeft)
                {
                    dir = "rtl";
                }

                // Passing null removes the attribute, so an earlier rtl value is cleared for
                // left-to-right languages.
                doc.Root.SetAttributeValue("dir", dir);

                if (doc.Root.Element("head") != null)
                {
                    // Element("head") finds only a head with no namespace. Three cases: no meta
                    // and some content, so the meta is inserted first; no meta and an empty head,
                    // so it is added; otherwise the existing meta elements are normalised.
                    if (addHtmlEncoding && (doc.Root.Element("head").Elements("meta")).Count() == 0 && doc.Root.Element("head").FirstNode != null)
                    {
                        doc.Root.Element("head").FirstNode.AddBeforeSelf(new XElement("meta", new XAttribute("http-equiv", "Content-Type"), new XAttribute("content", "text/html;charset=utf-8")));
                    }
                    else if (addHtmlEncoding && (doc.Root.Element("head").Elements("meta")).Count() == 0)
                    {
                        doc.Root.Element("head").Add(new XElement("meta", new XAttribute("http-equiv", "Content-Type"), new XAttribute("content", "text/html;charset=utf-8"))); 
                    }
                    else if (addHtmlEncoding)
                    {
                        // Any meta with a charset or content attribute counts as the declaration,
                        // whatever its other attributes. The contains test is case-sensitive, so
                        // "UTF-8" is also rewritten.
                        bool metaExists = false;
                        foreach (XElement el in doc.Root.Element("head").Elements("meta"))
                        {
                            foreach (var attr in el.Attributes())
                            {
                                if (attr.Name == "charset")
                                {
                                    if (attr.Value != "utf-8")
                                    {
                                        attr.Value = "utf-8";
                                    }
                                    metaExists = true;
                                }
                                else if (attr.Name == "content")
                                {
                                    if (!attr.Value.Contains("utf-8"))
                                    {
                                        attr.Value = "text/html;charset=utf-8;";
                                    }
                                    metaExists = true;
                                }
                            }
                        }
                        // If no meta carried a charset or content attribute, one is inserted. The
                        // head holds meta elements here, so FirstNode exists.
                        if (!metaExists)
                        {
                            doc.Root.Element("head").FirstNode.AddBeforeSelf(new XElement("meta", new XAttribute("http-equiv", "Content-Type"), new XAttribute("content", "text/html;charset=utf-8")));
                        }
                    }
                }
                else if (addHtmlEncoding && doc.Root.Elements().FirstOrDefault() != null && doc.Root.Elements().First().Name.LocalName == "head")
                {
                    // Only element children are counted, so a head holding just text still gets
                    // the meta added as its first node.
                    if (doc.Root.Elements().First().Elements().Count() == 0)
                    {
                        doc.Root.Elements().First().AddFirst(new XElement("meta", new XAttribute("http-equiv", "Content-Type"), new XAttribute("content", "text/html;charset=utf-8")));
                    }
                    else
                    {
                        bool metaExists = false;
                        foreach (XElement el in doc.Root.Elements().First().Elements().Where(el => el.Name.LocalName == "meta"))
                        {
                            foreach (var attr in el.Attributes())
                            {
                                if (attr.Name == "charset")
                                {
                                    if (attr.Value != "utf-8")
                                    {
                                        attr.Value = "utf-8";
                                    }
                                    metaExists = true;
                                }
                                else if (attr.Name == "content")
                                {
                                    if (!attr.Value.Contains("utf-8"))
                                    {
                                        attr.Value = "text/html;charset=utf-8;";
                                    }
                                    metaExists = true;
                                }
                            }
                        }
                        if (!metaExists)
                        {
                            doc.Root.Elements().First().FirstNode.AddBeforeSelf(new XElement("meta", new XAttribute("http-equiv", "Content-Type"), new XAttribute("content", "text/html;charset=utf-8")));
                        }
                    }
                }
            }
            else if (doc.Root.Name.LocalName == "fileProperties" || doc.Root.Name.LocalName == "MimicMovie")
            {
                // Only Shape elements with no namespace whose first child is a text node beginning
                // with {\rtf1 are picked; any later text nodes are ignored.
                List<XText> l = (from a in (from xn in doc.Descendants("Shape") where (xn.FirstNode != null && (xn.FirstNode.NodeType == XmlNodeType.Text)) select new { p = xn, t = (XText)xn.FirstNode } )
                                 where a.t.Value.StartsWith(@"{\rtf1")
                                 select a.t).ToList(); // Need a list, as enumeration changes

                foreach (XText t in l)
                {
                    t.ReplaceWith(UpdateRtfLanguageSettings(t.Value, targetLanguage));
                }
            }

            // Every element whose xml:lang differs from the target, compared exactly and
            // case-sensitively, is set to the target, including nested language overrides.
            doc.Descendants().Where(node => node.HasAttributes).Select(node => new { node, attr = node.Attribute(langAttrName) }).
              Where(a => (a.attr != null) && !a.attr.Value.Equals(targetLanguage)).Where(a => a.attr != null).Select(a => a.attr)
              .ToList().ForEach(attr => attr.Value = targetLanguage);
        }
        #endregion

        #region Extract from skeleton

        /// <summary>
        /// Runs only when something shaped like a named entity (&amp; then non-# characters then ;)
        /// appears. The fragment is wrapped in html/body, parsed by the HTML parser using a path
        /// derived from Skeleton, and the body's inner XML is returned, so Skeleton must already be
        /// set.
        /// </summary>
        private string CleanupEntities(string html)
        {
            Regex entities = new Regex("&[^#]+;", RegexOptions.Compiled);
            if (!entities.IsMatch(html))
            {
                return html;
            }

            string wrapped = String.Format("<html><body>{0}</body></html>", html);
            HtmlDocument hdoc = new HtmlDocument();
            hdoc.Load(Skeleton.ToExtension("BOGUS"), wrapped);
            XmlDocument xdoc = hdoc.ToXmlDocument();
            XmlNode body = XmlNodeWrapper.LookupChild(xdoc.DocumentElement, "body");
            return body.InnerXml;
        }

        /// <summary>
        /// Identity hook for subclasses that need to adjust the document before extraction.
        /// </summary>
        protected virtual XmlDocument PreProcess(XmlDocument doc)
        {
            return doc;
        }

        /// <summary>
        /// Tokenizes the content elements into subflows of translatable content.
        /// </summary>
        protected virtual IEnumerable<ITokenizedString> PerformSplit(string type, ITokenizedString input)
        {
            // The base ignores type and segments with the shared splitter for the source language.
            SegmentSplitter splitter = SegmentSplitter.GetShared(SourceLanguage);
            return splitter.Split(input);
        }

        /// <summary>
        /// Turns line breaks into spaces, then collapses each run of two or more whitespace
        /// characters into one space. Tags after a run move left by the characters lost: in "ab
        /// cd" a tag at 5 (before c) moves to 3 in "ab cd". The same token list goes into the new
        /// string.
        /// </summary>
        protected virtual ITokenizedString ReduceWhitespace(ITokenizedString str)
        {
            Regex crlf = new Regex("\\r?\\n", RegexOptions.Singleline);
            string temp = crlf.Replace(str.ComparisonString, " ");

            Regex whitespaces = new Regex("\\s{2,}");

            IList<ITagToken> tokens = str.Tags;
            int removed = 0;

            string result = whitespaces.Replace(temp,
                delegate(Match m)
                {
                    int delta = m.Value.Length - 1;

                    // m.Index is measured in the uncollapsed text; subtracting the characters
                    // already removed converts it to result positions, which match the tags that
                    // were already shifted.
                    if (tokens.Count > 0)
                    {
                        var search = from tag in tokens
                                     where tag.Location > m.Index - removed select tag;

                        foreach (ITagToken tag in search) {
                            tag.Location -= delta;
                        }
                    }
                    removed += delta;

                    return " ";
                });

            return new TokenizedString(result, tokens);
        }

        /// <summary>
        /// Turns an underscore between two lowercase letters into a space and capitalises the
        /// second letter, so "my_item" becomes "my Item".
        /// </summary>
        protected virtual string CapitalizeForDisplay(String str)
        {
            Regex extraUpper = new Regex(@"([a-z])_([a-z])", RegexOptions.Compiled);
            return extraUpper.Replace(str, delegate(Match m) {
                return String.Format("{0} {1}", m.Groups[1].Value, m.Groups[2].Value.ToUpper());
            });
        }

        /// <summary>
        /// Calculates a descriptive type for the supplied node.
        /// </summary>
        /// <param name="node">Node to describe.</param>
        /// <returns>A descriptive type for the specified node.</returns>
        protected virtual string RestypeForNode(XmlNode node)
        {
            // Attributes produce "x-" plus the owner element and the attribute name; other nodes
            // produce "x-" plus the node name, with a Type attribute value appended. For example,
            // <Span Type="Note"> yields "x-span-note".
            StringBuilder restype = new StringBuilder("x-");

            switch (node.NodeType)
            {
                case XmlNodeType.Attribute:
                    restype.Append(((XmlAttribute)node).OwnerElement.Name.ToLower());
                    restype.Append("-");
                    restype.Append(node.Name.ToLower());
                    break;
                default:
                    restype.Append(node.Name.ToLower());
                    if (node.Attributes["Type"] != null)
                    {
                        restype.Append("-");
                        restype.Append(node.Attributes["Type"].Value.ToLower());
                    }
                    break;
            }

            return restype.ToString();
        }

        internal string RestypeToDisplayType(string restype)
        {
            // Each match is one word with an optional leading hyphen. "x-span-note" gives the
            // words "X", "Span" and "Note"; "X" and "Html" are left out, so the result is "Span -
            // Note". \w includes underscore, so "x-my_item" gives "My Item".
            Regex restypeMatch = new Regex(@"-?(\w)(\w*)", RegexOptions.Compiled);
            MatchCollection matches = restypeMatch.Matches(restype);

            if (matches == null || matches.Count == 0)
            {
                return restype;
            }

            StringBuilder restypeBuilder = new StringBuilder();
            foreach (Match m in matches)
            {
                if (restypeBuilder.Length > 0) { restypeBuilder.Append(" - "); }
                string word = String.Format("{0}{1}", m.Groups[1].Value.ToUpper(), m.Groups[2].Value);
                switch (word)
                {
                    case "X":
                    case "Html":
                        break;
                    default:
                        restypeBuilder.Append(CapitalizeForDisplay(word));
                        break;
                }
            }

            return restypeBuilder.ToString();
        }

        internal virtual string GetRelevantText(XmlNode node)
        {
            // In DocToHelp mode, widget-property nodes other than the tabs one yield no text.
            // Plain xmlns declarations are stripped from the inner XML, and input elements return
            // their value attribute when they have one.
            if (ConvertingDocToHelpFile)
            {
                /* Skip non-printable widget tabs */
                var roleAttr = node.GetAttribute("data-role");
                if (roleAttr != null && roleAttr.Value == "c1-widget-property")
                {
                    var nameAttr = node.GetAttribute("data-name");
                    if (nameAttr == null || nameAttr.Value != "tabs")
                    {
                        return String.Empty;
                    }
                }
                var txt = node.InnerXml.Trim();
                Regex namespaceDeclaration = new Regex(" xmlns=\".*?\"");
                txt = namespaceDeclaration.Replace(txt, String.Empty);
                if (node.Name == "input")
                {
                    var attrVal = node.GetAttribute("value");
                    if (attrVal != null)
                    {
                        return attrVal.Value;
                    }
                }
                return txt;
            }
            else
            {
                // Outside DocToHelp mode the trimmed inner XML is returned as it stands.
                return node.InnerXml.Trim();
            }
        }

        /// <summary>
        /// Only direct text children are examined: returns true when at least one has
        /// non-whitespace text. Element children are not checked.
        /// </summary>
        protected bool HasTextAndChildElements(XmlNode n)
        {
            return (null != (from XmlNode child in n.ChildNodes where (child.NodeType == XmlNodeType.Text) where (!String.IsNullOrEmpty(child.InnerText.Trim()))
                             select child).FirstOrDefault());
        }
        #endregion

        #region DocToHelp
        public int SubflowCount { get; set; }

        public virtual bool IsBilingual { get { return false; } }
        public virtual List<string> SourceCommentEntries { get { return null; } }

        /// <summary>
        /// The constructor assigns the backing field directly, so overrides of this setter are not
        /// called during construction.
        /// </summary>
        public virtual XmlDocument Filter { get { return mFilter; } set { mFilter = value; } }

        /// <summary>
        /// Changes how GetRelevantText reads nodes and sends XML files down the HTML parsing route
        /// during post-processing.
        /// </summary>
        public bool ConvertingDocToHelpFile { get; set; }
        public List<string> D2hLinksText { get; set; }

        /// <summary>
        /// For converters built from a language alone, with no original file and no filter.
        /// </summary>
        public Converter(string sourceLanguage)
            : this(null, sourceLanguage, null)
        {
        }

        public Converter(IUrl url, String sourceLanguage, XmlDocument filter)
        {
            this.Original = url;
            this.SourceLanguage = sourceLanguage;
            this.mFilter = filter;
        }
        #endregion

        #region Getters - Converter subclass instantiators

        /// <summary>
        /// A known language counts as complex if it defines a Font or is right-to-left. Unknown
        /// codes are judged by their first two letters, lowercased, against el, be, ru and uk; a
        /// code shorter than two characters makes Substring throw.
        /// </summary>
        protected bool IsComplexScript(String languageCode)
        {
            XmlLanguage l = XmlLanguageManager.Shared[languageCode];
            if (l != null)
            {
                return (l.Font != null) || l.IsRightToLeft;
            }
            else
            {
                String lc = languageCode.Substring(0, 2).ToLower();
                switch (lc)
                {
                    case "el":
                    case "be":
                    case "ru":
                    case "uk":
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The order of checks matters: the first matching rule decides. Returns null for a null
        /// URL, a missing non-XML file, .folder.props, an image without a property file, or any
        /// unknown extension.
        /// </summary>
        public static Converter GetConverterForFile(IUrl url, String lang, String targetLanguage, XmlDocument filter)
        {
            if (url == null)
            {
                return null;
            }

            // A URL carrying an XLIFF extension is looked up by the name before that extension.
            if (url.HasExtensionIn(XliffFile.ExtensionList))
            {
                url = url.RemoveExtension();
            }

            IUrl alternative;

            // For .xml, OpenAs hints win even if the file is missing. A missing file is retried
            // with its last extension removed, so a missing "a.docx.xml" is looked up as "a.docx".
            // For an existing file, a non-empty filter forces AnyXmlConverter before the content
            // is sniffed.
            if (url.HasExtensionIn("xml"))
            {
                if (url.OpenAs == "dita")
                {
                    return new DitaConverter(url, lang, filter);
                }

                if (url.OpenAs == "word")
                {
                    return new MsWordConverter(url, lang, filter);
                }

                if (!url.DoesFileExist())
                {
                    alternative = url.RemoveExtension();
                    if (alternative.Extension.Length > 0)
                    {
                        return GetConverterForFile(alternative, lang, targetLanguage, filter);
                    }
                }
                else
                {
                    if (filter != null && filter.DocumentElement != null)
                    {
                        return new AnyXmlConverter(url, lang, filter);
                    }

                    KnownXmlFileType fileType = XmlDocumentWrapper.GetFileType(url);
                    switch (fileType)
                    {
                        case KnownXmlFileType.WordXml:
                            return new MsWordConverter(url, lang, filter);
                        case KnownXmlFileType.PowerPoint2007Xml:
                            return new PPTConverter(url, lang, filter);
                        case KnownXmlFileType.DitaTopicOrMap:
                            return new DitaConverter(url, lang, filter);
                        case KnownXmlFileType.XHtmlDoc:
                            return new XhtmlConverter(url, lang, filter);
                        case KnownXmlFileType.InDesignInx:
                            return new InDesignConverter(url, lang, filter);
                        case KnownXmlFileType.eMadBookFixedLayout:
                            return null; // Not yet supported
                        default:
                            return new AnyXmlConverter(url, lang, filter);
                    }
                }
                // Reached when the .xml file is missing and no further extension remains to try.
                return null;
            }

            // Every non-XML converter below requires the file to exist.
            if (!url.DoesFileExist())
            {
                return null;
            }

            /* Non-Xml based file types with one per extension regardless of filter and lang */

            if (url.HasExtensionIn("miprj"))
            {
                return new MimicProjectConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultAutoIndexFile.ExtensionList))
            {
                return new AutoIndexConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultIndexLinkFile.ExtensionList))
            {
                return new IndexLinkConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultSynonymFile.ExtensionList))
            {
                return new SynonymConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultSkinFile.ExtensionList))
            {
                return new SkinConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultTargetFile.ExtensionList))
            {
                return new TargetConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultVariableSetFile.ExtensionList))
            {
                return new VariableSetConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultSearchFilterSetFile.ExtensionList))
            {
                return new SearchFilterSetConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultGlossaryFile.ExtensionList))
            {
                return new GlossaryConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultTocFile.ExtensionList))
            {
                return new TOCConverter(url, lang, filter);
            }
            // Browse sequences share the TOC converter.
            if (url.HasExtensionIn(CatapultBrowseSequenceFile.ExtensionList))
            {
                return new TOCConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("d2h"))
            {
                return new DocToHelpConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("mimov;mcdraw;props"))
            {
                // The name is compared exactly and case-sensitively.
                if (url.Name.Equals(".folder.props"))
                {
                    return null;
                }

                return new PropsConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("bmp;tif;tiff;jpg;jpeg;gif;wdp;hdp;png"))
            {
                // Images are converted only when a property file exists alongside them.
                IUrl propertyUrl = FileSystem.Shared.GetFilePropertyFile(url);
                if (propertyUrl == null || !propertyUrl.DoesFileExist())
                {
                    return null;
                }

                return new PropsConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("mcnews"))
            {
                return new TorbeTraNewsConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("doc;rtf;docx"))
            {
                return new MsWordConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("properties"))
            {
                return new JavaPropertiesConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("sql"))
            {
                return new SqlConverter(url, lang, filter);
            }

            if (url.HasExtensionIn("pptx"))
            {
                return new PowerPointConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("ppt"))
            {
                return new PPTConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("xlsx;xls"))
            {
                return new MsExcelConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("resx"))
            {
                return new ResxConverter(url, lang, filter);
            }

            if (url.HasExtensionIn("txt") || 
                url.HasExtensionIn("strings"))
            {
                return new PlainTextConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultCssFile.ExtensionList))
            {
                return new CssConverter(url, lang, filter);
            }
            if (url.HasExtensionIn("mif;fm;book"))
            {
                return new MifConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultPageLayoutFile.ExtensionList))
            {
                return new PageLayoutConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultTopicFile.DitaExtensionList))
            {
                return new DitaConverter(url, lang, filter);
            }
            if (url.HasExtensionIn(CatapultTopicFile.HtmlExtensionList) || url.HasExtensionIn(CatapultMasterPageFile.ExtensionList) || url.HasExtensionIn(CatapultSnippetFile.ExtensionList))
            {
                return new XhtmlConverter(url, lang, filter);
            }

            if (url.HasExtensionIn("liconceptmap") || url.HasExtensionIn("liindexmap"))
            {
                return new StringListConverter(url, lang, filter);
            }

            if (url.HasExtensionIn("mcstrings"))
            {
                // This lookup also sets the static bilingual flag on XliffFile; nothing in this
                // method clears it again. The target language is passed here in place of the
                // filter.
                XliffFile.BilingualXliff = true;
                return new TorbeTraStringsConverter(url, lang, targetLanguage);
            }

            // These bilingual formats also receive the target language.
            if (url.HasExtensionIn("txml"))
            {
                return new TXMLConverter(url, lang, targetLanguage, filter);
            }

            if (url.HasExtensionIn("ttx"))
            {
                return new TTXConverter(url, lang, targetLanguage, filter);
            }

            if (url.HasExtensionIn("sdlxliff"))
            {
                return new SDLXliffConverter(url, lang, targetLanguage, filter);
            }

            return null;
        }
        #endregion
    }
}
