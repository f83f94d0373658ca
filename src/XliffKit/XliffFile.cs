/*
 * Wraps one XLIFF 1.2 document around a source file. It can build a new document from a template
 * by running the source through a Converter, or load an existing document. The trans-units are
 * kept in an observable cache that acts as the working copy. Uncache rebuilds the body XML from
 * that cache on every SaveToMemory, so edits to units reach disk only through Save, SaveCopyTo or
 * SaveTo. Restore hands the cache and the skeleton back to the converter to write a translated
 * source file. ApplyOldXliff carries translations over from an earlier version, first by exact
 * source matches and then through fuzzy alternates. Language, filter, datatype and original path
 * are stored as attributes on the file element.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CatapultD2HImportKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;
#endregion
namespace TELTATRO.XliffKit
{
  public class XliffFile : INotifyPropertyChanged
  {
    #region Private vars

    /// <summary>
    /// Resolved lazily by the Original getter, either from the file element's original attribute or
    /// from the document base URI, and then reused.
    /// </summary>
    IUrl mOriginal;
    /// <summary>
    /// The working set of trans-units, including untranslatable ones. Uncache writes it back into
    /// the body when saving. Its CollectionChanged handler keeps the segment-count cache in step.
    /// </summary>
    private ObservableCollection<TranslationUnit> mTransUnitCache;
    private Converter mConverter;
    /// <summary>
    /// Cached result of Count. A value of zero or less makes the getter recompute it. A unit that
    /// reports a SegmentCount change resets it to 0.
    /// </summary>
    private int mSegmentCount;
    /// <summary>
    /// Cached result of UntranslatableCount, where -1 means it has not been computed yet. Nothing
    /// in this class resets it after the first computation.
    /// </summary>
    private int mUntranslatableCount;
    private bool mIsDocToHelpFile;
    private List<string> mD2hLinksText;

    public static readonly string kIDFormatString = "\u783B\u05E7\u0E22\u0E14{0}\u0E15\u0E27\u878D";

    #endregion
    #region Public methods

    /// <summary>
    /// Writes the translated source by way of the converter's RestoreSource. If no skeleton exists,
    /// even beside the original, the file cannot be rebuilt. In that case it either saves this
    /// XLIFF itself (scrambled if trial) to restoredFile when the original is gone, or copies the
    /// original unchanged. That early return skips PostProcess.
    /// </summary>
    public IUrl RestoreSource(IUrl restoredFile)
    {
      if (!Skeleton.DoesFileExist())
      {
        // Falls back to a skeleton named after the original plus ".skl", and adopts it for the
        // rest of the restore.
        var skeletonBesideOriginal = Original.AddExtension(SkeletonExtension);
        if (skeletonBesideOriginal.DoesFileExist())
          Skeleton = skeletonBesideOriginal;
        else
        {
          if (!Original.DoesFileExist())
            SaveCopyTo(restoredFile, false, true);
          else if (!Original.Equals(restoredFile))
            FileSystem.Shared.CopyFile(Original, restoredFile);

          return restoredFile;
        }
      }

      // Makes the output carry the original's extension. For example, "out" with an original
      // "topic.htm" becomes "out.htm", and "out.xml" becomes "out.xml.htm".
      if (restoredFile.Extension != Original.Extension)
        restoredFile = restoredFile.AddExtension(Original.Extension);

      Converter.RestoreSource(this, Skeleton, restoredFile);
      // With no countable segments, post-processing is skipped and the path is returned as it is,
      // except for props files.
      return (Count == 0 && !(Converter is PropsConverter)) ? restoredFile : Converter.PostProcess(restoredFile, TargetLanguage);
    }

    /// <summary>
    /// Restore all trans-units in this XLIFF used per
    /// the conventions defined in TELTATRO XliffConverter and convert back to original source(s)
    /// </summary>
    public void Restore()
    {
      Restore(Original);
    }

    /// <summary>
    /// Restores over the original file. In live-preview mode no interactive version is built.
    /// </summary>
    public void Restore(bool isLivePreview)
    {
      Restore(Original, isLivePreview);
    }

    /// <summary>
    /// Restore all trans-units in this XLIFF as defined above and convert back to a source file type
    /// with the specified file
    /// </summary>
    /// <param name="restoredFile"></param>
    public IUrl Restore(IUrl restoredFile)
    {
      return Restore(restoredFile, false);
    }

    /// <summary>
    /// Restore all trans-units in this XLIFF as defined above and convert back to a source file type
    /// with the specified file
    /// </summary>
    /// <param name="restoredFile"></param>
    public IUrl Restore(IUrl restoredFile, bool isLivePreview)
    {
      return Restore(restoredFile, isLivePreview, null, null);
    }

    /// <summary>
    /// The full restore path. An existing output file that cannot be made writable raises
    /// ApplicationException before any work starts. The skeleton fallback matches RestoreSource,
    /// except that d2h outputs skip it and go straight to the converter. Converters that can do
    /// live preview get the extra arguments; all others use the three-argument overload.
    /// </summary>
    public IUrl Restore(IUrl restoredFile, bool isLivePreview, IUrl altFormatRestoredFile, object docWrapper)
    {
      var createInteractiveVersion = !isLivePreview;
      if (restoredFile.DoesFileExist() && !FileSystem.Shared.TrySetReadOnly(restoredFile, false))
        throw new ApplicationException();

      if (!Skeleton.DoesFileExist() && !restoredFile.HasExtensionIn("d2h"))
      {
        var skeletonBesideOriginal = Original.AddExtension(SkeletonExtension);
        if (skeletonBesideOriginal.DoesFileExist())
          Skeleton = skeletonBesideOriginal;
        else
        {
          if (!Original.DoesFileExist())
          {

            SaveCopyTo(restoredFile, false, createInteractiveVersion);
          }
          else if (!Original.Equals(restoredFile))
            FileSystem.Shared.CopyFile(Original, restoredFile);

          return restoredFile;
        }
      }

      if (restoredFile.Extension != Original.Extension)
        restoredFile = restoredFile.AddExtension(Original.Extension);

      if (Converter.IsLivePreviewCapable)
      {
        Converter.Restore(this, Skeleton, restoredFile, createInteractiveVersion, altFormatRestoredFile, docWrapper);
      }
      else
      {
        Converter.Restore(this, Skeleton, restoredFile);
      }

      return (Count == 0 && !(Converter is PropsConverter)) ? restoredFile : Converter.PostProcess(restoredFile, TargetLanguage);
    }
    /// <summary>
    /// Merges an older version's translations into this file and returns a count. First, segments
    /// whose tokenized source is identical are matched, and the old target, status, match percent
    /// and comments are copied across. Every current segment that stays unmatched then gets scored
    /// against the old segments, and scores above the threshold become alternates. If every current
    /// segment matched exactly, only the merged count is returned. Otherwise the count of new
    /// segments is added to it.
    /// </summary>
    public int ApplyOldXliff(XliffFile oldXliff, int threshold, bool isBundleMerge)
    {
      if (TranslationUnits.Count == 0 && oldXliff.TranslationUnits.Count == 0)
        return 0;

      var newTransUnitCount = 0;
      var totalMerged = 0;

      // Flattens each unit into one record per source segment, using the segmented source when
      // present. Each record pairs the segment with the target segment at the same index, as found
      // by IndexOf.
      var currentSegments = (from unit in mTransUnitCache
                             let src = unit.SegSource ?? unit.Source
                             from seg in src
                             let i = src.IndexOf(seg)
                             select new { Parent = unit, Index = i, Source = seg, Target = unit.Target[i] }).ToList();
      var oldSegments = (from unit in oldXliff.mTransUnitCache
                         let src = unit.SegSource ?? unit.Source
                         from seg in src
                         let i = src.IndexOf(seg)
                         select new { Parent = unit, Index = i, Source = seg, Target = unit.Target[i] }).ToList();

      // Joins the two versions on tokenized source text. The final stable OrderBy puts pairs from
      // units with the same ID ahead of moved or duplicated ones, and keeps the index order within
      // each group.
      var matchedSegments = (from current in currentSegments
                             join old in oldSegments on current.Source.TokenizedString equals old.Source.TokenizedString
                             orderby current.Index, old.Index
                             select new { Current = current, Old = old, MatchesTags = current.Source.TokenizedString.MatchesTagsWith(old.Target.TokenizedString), MovedOrDuplicate = !current.Parent.ID.Equals(old.Parent.ID) })
                            .OrderBy(a => a.MovedOrDuplicate).ToList();

      // Except compares the anonymous records property by property. Both queries are lazy, so they
      // are evaluated only when enumerated below, after the exact-match loop has removed entries
      // from currentSegments.
      var diffs = oldSegments.Except(currentSegments);
      var curSplitJoinedSegs = currentSegments.Except(oldSegments);

      //It is used to keep track of the old segments already applied to the Xliff
      var applied = new List<Segment>();

      // TakeWhile stops the loop once every current segment has been removed. A current segment
      // that pairs with several old segments is processed once per pair, and the last pair wins.
      foreach (var seg in matchedSegments.TakeWhile(t => currentSegments.Count != 0))
      {
        //New string length is different from the old string length, tags don't match
        if (!seg.MatchesTags && !seg.Old.Target.TokenizedString.Equals(TokenizedString.Empty))
        {
          // Tags differ, so the old translation's tokens are rewritten to match the current
          // source's tags before it is reused.
          var updatedTok = seg.Current.Source.TokenizedString.ApplyTokensTo(seg.Old.Target.TokenizedString);
          seg.Old.Target.TokenizedString = updatedTok;
          totalMerged++;
        }
        if (seg.MovedOrDuplicate)
          totalMerged++;

        if (seg.Current.Parent.IsExcluded != seg.Old.Parent.IsExcluded)
        {
          totalMerged++;
        }

        // Bilingual converters keep the current target object and take only the old metadata. All
        // others adopt the old target segment.
        seg.Current.Parent.Target[seg.Current.Index] = (Converter != null && Converter.IsBilingual) ? seg.Current.Target : seg.Old.Target;
        seg.Current.Parent.Target[seg.Current.Index].Status = seg.Old.Target.Status;

        //do the same seg twice
        if (!applied.Contains(seg.Old.Target))
          seg.Current.Parent.Target[seg.Current.Index].MatchPercent = seg.Old.Target.MatchPercent;
        else if (!TokenizedString.Empty.Equals(seg.Current.Parent.Target[seg.Current.Index].TokenizedString))
          seg.Current.Parent.Target[seg.Current.Index].MatchPercent = 100;

        if (seg.Current.Parent.SegSource != null )
          seg.Current.Parent.Target[seg.Current.Index].ID = seg.Current.Parent.SegSource[seg.Current.Index].ID;

        seg.Current.Parent.Target[seg.Current.Index].Comment = seg.Old.Target.Comment;
        if (seg.Current.Parent.SegSource != null && seg.Current.Parent.SegSource.Count > seg.Current.Index && seg.Old.Source != null)
          seg.Current.Parent.SegSource[seg.Current.Index].Comment = seg.Old.Source.Comment;

        applied.Add(seg.Old.Target);
        // no more work might have to be done with this segment since there is an exact match
        currentSegments.Remove(seg.Current);
      }

      

      // For bundle merges, any current segment that has no equal old record takes its segmented
      // source and target wholesale from the first differing old record whose unit has the same
      // ID.
      if (isBundleMerge)
      {
        for (int i = 0; i < curSplitJoinedSegs.Count(); i++)
        {
          if (diffs.Where(sj => sj.Parent.ID == curSplitJoinedSegs.ElementAt(i).Parent.ID).Count() > 0)
          {
            var sameIDSeg = diffs.Where(sj => sj.Parent.ID == curSplitJoinedSegs.ElementAt(i).Parent.ID).First();
            curSplitJoinedSegs.ElementAt(i).Parent.SegSource = sameIDSeg.Parent.SegSource;
            curSplitJoinedSegs.ElementAt(i).Parent.Target = sameIDSeg.Parent.Target;
          }
        }
      }


      if (currentSegments.Count == 0)
        return (totalMerged);

      // Candidates are old segments that carry a real translation (non-empty and different from
      // their source) and whose source differs from the current one. Only similarities strictly
      // above the threshold become alternates. Their ID is the one-based segment index.
      foreach (var current in currentSegments)
      {
        var compSegs = from old in oldSegments
                       where !old.Source.TokenizedString.Equals(old.Target.TokenizedString) && !current.Source.TokenizedString.Equals(old.Source.TokenizedString) && !old.Target.TokenizedString.Equals(TokenizedString.Empty)
                       select new { old, segSim = ComputeSegmentSimilarity(current.Source, old.Source) };

        var alternates = from a in compSegs
                         where a.segSim > threshold
                         orderby a.segSim descending
                         select new AlternateTranslationUnit((current.Index + 1).ToString(CultureInfo.InvariantCulture), a.old.Source.TokenizedString, a.old.Target.TokenizedString, a.segSim);

        var bestMatchQuality = 0;
        foreach (var alt in alternates)
        {
          if (alt.MatchQuality > bestMatchQuality)
            bestMatchQuality = alt.MatchQuality;

          alt.Origin = "previous-version";
          current.Parent.Alternates.Add(alt);
        }

        // match alternate from previous version
        var state = SegmentStatus.Untranslated;
        // The best quality decides the status. For example, with threshold 70 and a best
        // similarity of 85, the default branch sets FuzzyMatch, Added and MatchPercent 85. A value
        // of 0 means no candidate passed the threshold, so the segment counts as new rather than
        // merged.
        switch (bestMatchQuality)
        {
          case 0:
            current.Target.DiffStatus = XmlDiffStatus.Modified;
            newTransUnitCount++;
            break;
          case 100:
            current.Target.DiffStatus = XmlDiffStatus.Unchanged;
            state = SegmentStatus.ExactMatch;
            totalMerged++;
            break;
          case 101:
            current.Target.DiffStatus = XmlDiffStatus.Unchanged;
            state = SegmentStatus.ContextMatch;
            totalMerged++;
            break;
          default:
            current.Target.DiffStatus = XmlDiffStatus.Added;
            state = SegmentStatus.FuzzyMatch;
            totalMerged++;
            break;
        }
        current.Target.Status = state;
        current.Target.MatchPercent = bestMatchQuality;
      }

      return (newTransUnitCount + totalMerged);
    }

    /// <summary>
    /// Applies stored alternates to the targets. Alternates are visited in ascending quality, so
    /// when several point at the same segment, the best one is applied last and wins. Status and
    /// percent are always set. Text is copied only at or above the threshold. Alternates are then
    /// dropped for units whose target is fully translated.
    /// </summary>
    public void UseAlternatesWithThreshold(int threshold)
    {
      var translationUnits = (from unit in TranslationUnits where unit.Alternates != null && unit.Alternates.Count != 0 select unit);
      foreach (var tu in translationUnits)
      {
        foreach (var alt in tu.Alternates.OrderBy(a => a.MatchQuality))
        {
          // The alternate ID is a one-based segment index. For example, "3" maps to index 2, and
          // an unparsable or zero ID maps to index 0.
          int index = Math.Max(Value.GetIntValue(alt.ID, 0) - 1, 0);
          var seg = tu.Target[index];
          if (alt.MatchQuality == 100)
          {
            seg.DiffStatus = XmlDiffStatus.None;
          }
          else
          {
            seg.Status = SegmentStatus.FuzzyMatch;
            seg.DiffStatus = XmlDiffStatus.Added;
          }
          seg.MatchPercent = alt.MatchQuality;

          if (alt.MatchQuality >= threshold)
          {
            seg.TokenizedString = alt.Target.TokenizedString;
          }
        }

        //remove alternates if the Trans Unit is translated, gets rid of the right alternates 
        if (tu.Target.State == TargetState.Translated)
        {
          tu.ClearAlternates();
        }
      }
    }

    public static XliffFile GetXliff(IUrl url, string sourceLanguage, string targetLanguage, XmlDocument filter)
    {
      return GetXliff(url, sourceLanguage, targetLanguage, filter, false, null);
    }

    /// <summary>
    /// Main entry point for the XLIFF beside a source file. An existing file is loaded. If its
    /// skeleton is gone, it is returned with languages overwritten in memory only. If its languages
    /// match, where null means any, it is returned unchanged. Otherwise the filter, languages and
    /// datatype are re-stamped and the file is saved. Without an existing file, the converter
    /// extracts a new one. The result is null when there is no converter or extraction fails.
    /// </summary>
    public static XliffFile GetXliff(IUrl url, string sourceLanguage, string targetLanguage, XmlDocument filter, bool isDocToHelpProject, List<string> d2hLinksText)
    {
      var xliff = new XliffFile();
      // The converter is set before the two flags, because the IsDocToHelpFile and D2hLinksText
      // setters pass their values on to it.
      xliff.Converter = Converter.GetConverterForFile(url, sourceLanguage, targetLanguage, filter);
      xliff.IsDocToHelpFile = isDocToHelpProject;
      xliff.D2hLinksText = d2hLinksText;
      var xliffUrl = GetXliffUrl(url, targetLanguage, true);

      if (xliffUrl.DoesFileExist())
      {
        xliff.Load(xliffUrl);
        if (!xliff.Skeleton.DoesFileExist())
        {
          xliff.SourceLanguage = sourceLanguage;
          xliff.TargetLanguage = targetLanguage;
          return xliff;
        }

        if ((sourceLanguage == null || xliff.SourceLanguage.Equals(sourceLanguage, StringComparison.InvariantCultureIgnoreCase)) && (targetLanguage == null || xliff.TargetLanguage.Equals(targetLanguage, StringComparison.InvariantCultureIgnoreCase)))
          return xliff;
      }
      else if (xliff.Converter == null || !xliff.Extract(xliff.Converter.Original, xliffUrl))
      {
        return null;
      }


      xliff.Filter = (filter != null && (filter.DocumentElement != null) ? filter.DocumentElement.GetTorbeTraAttributeString("file-filter", String.Empty) : String.Empty);
      xliff.SourceLanguage = sourceLanguage;
      xliff.TargetLanguage = targetLanguage;

      // Datatype follows the source extension. For example, html-type topics give "xhtml", and
      // anything unlisted gives "x-" plus the extension.
      if (url.HasExtensionIn(CatapultTopicFile.HtmlExtensionList))
        xliff.Datatype = "xhtml";
      else if (url.HasExtensionIn("xml"))
        xliff.Datatype = "xml";
      else if (url.HasExtensionIn("txt") || url.HasExtensionIn("strings"))
        xliff.Datatype = "plaintext";
      else if (xliff.Original.HasExtensionIn("fm;book;mif"))
        xliff.Datatype = "x-mif";
      else
        xliff.Datatype = String.Format("x-{0}", url.Extension);
      // Writes to SourceUrl, which Load or Extract has just set to xliffUrl.
      xliff.Save();
      return xliff;
    }

    /// <summary>
    /// A URL already ending in .xlf is used as it is, and otherwise ".xlf" is appended. If that
    /// file does not exist, or checkExisting is false, a target language switches the name to
    /// GetLanguageUrl's form of the base name plus ".xlf", in the same folder.
    /// </summary>
    public static IUrl GetXliffUrl(IUrl url, string targetLanguage, bool checkExisting)
    {
      var xliffUrl = url.HasExtensionIn(Extension) ? url : url.AddExtension(Extension);

      if (!xliffUrl.DoesExist() || !checkExisting)
      {
        if (!String.IsNullOrEmpty(targetLanguage))
          xliffUrl = xliffUrl.ToFolder().AddFile(xliffUrl.RemoveExtension().GetLanguageUrl(targetLanguage).AddExtension(Extension).Name);
      }
      return xliffUrl;
    }

    public static XliffFile GetXliff(IUrl url)
    {
      return GetXliff(url, null);
    }

    /// <summary>
    /// Loads an XLIFF that already exists and never creates one. It returns null when the file is
    /// missing or when loading throws for any reason, including an unsupported namespace.
    /// </summary>
    public static XliffFile GetXliff(IUrl url, string targetLanguage)
    {
      var xliffUrl = GetXliffUrl(url, targetLanguage, true);

      if (!xliffUrl.DoesFileExist())
        return null;

      var xliff = new XliffFile();
      try
      {
        xliff.Load(xliffUrl);
      }
      catch
      {
        return null;
      }

      return xliff;
    }

    /// <summary>
    /// Changes only the attributes. A converter that was already created keeps the languages it was
    /// built with, because the Converter getter creates one only while none is cached.
    /// </summary>
    public void UpdateLanguagePair(string source, string target)
    {
      SourceLanguage = source;
      TargetLanguage = target;
    }

    /// <summary>
    /// Points the skeleton at a language-specific copy. For example, with NameWithoutAnyExtensions
    /// "topic", "topic.htm.skl" and "fr" give "topic_fr.htm.skl". Save runs first, so the saved skl
    /// reference names the new file, and the old skeleton is then copied to that name.
    /// </summary>
    public void CreateLocalizedSkeleton()
    {
      var skeletonFolderUrl = Skeleton.ToFolder();
      var nameWithoutExtensions = Skeleton.NameWithoutAnyExtensions();
      var restOfName = Skeleton.Name.Substring(nameWithoutExtensions.Length);

      var oldSkeleton = Skeleton;
      Skeleton = skeletonFolderUrl.AddFile(nameWithoutExtensions + "_" + TargetLanguage + restOfName);
      Save();
      FileSystem.Shared.CopyFile(oldSkeleton, Skeleton);
    }

    #endregion
    #region Private methods

    /// <summary>
    /// Builds a fresh document from the template resource and stamps the tool attributes. It then
    /// fills the cache from the converter. The document must be loaded before Original is set,
    /// because the Original setter writes into the file element. The method returns false only when
    /// the source file does not exist, and throws if the template is missing.
    /// </summary>
    private bool Extract(IUrl original, IUrl xliff)
    {
      if (!original.DoesFileExist())
        return false;

      if (mTransUnitCache == null)
      {
        mTransUnitCache = new ObservableCollection<TranslationUnit>();
        mTransUnitCache.CollectionChanged += mTransUnitCache_CollectionChanged;
      }

      var xliffTemplate = new Url("resources:Templates/Template.xlf");
      if (!xliffTemplate.DoesFileExist())
        throw new ApplicationException("Missing XLIFF template file");
      Document.Load(xliffTemplate);

      // set tool information
      var toolNode = Root.LookupDescendantWithAttribute("tool", "tool-id");
      toolNode.SetAttributeString("tool-id", GlobalVariables.ProgramTitle);
      toolNode.SetAttributeString("tool-name", Branding.Name);
      toolNode.SetAttributeString("tool-version", System.Windows.Forms.Application.ProductVersion);
      toolNode.SetAttributeString("tool-company", GlobalVariables.Company);

      Original = original;
      Skeleton = Original.AddExtension(SkeletonExtension);
      SourceUrl = xliff;

      var wrapper = new XmlNodeWrapper(Root);
      NamespaceManager = wrapper.NamespaceManager;
      NamespaceManager.AddNamespace("", "urn:oasis:names:tc:original:document:1.2");
      mTransUnitCache.AddRange(Converter.Extract(Original, Skeleton));

      // For monolingual output, target segments that merely repeat their source are emptied,
      // unless the segment is Accepted or the unit is Translated. When the converter supplies
      // comments, the entry at the unit's index is attached to the source segment.
      if (!BilingualXliff)
      {
        for (var i = 0; i < mTransUnitCache.Count(); i++)
        {
          var unit = mTransUnitCache[i];
          for (var j = 0; j < unit.Target.Segments.Count(); j++)
          {
            if (unit.SegSource.Segments[j].TokenizedString.ComparisonString == unit.Target.Segments[j].TokenizedString.ComparisonString  
              && unit.Target.Segments[j].Status != SegmentStatus.Accepted && unit.Target.State != TargetState.Translated)
            {
              unit.Target.Segments[j].TokenizedString = TokenizedString.Empty;
              unit.Target.Segments[j].Content = "";
              if (Converter.SourceCommentEntries != null && Converter.SourceCommentEntries.Count > i)
                unit.SegSource.Segments[j].Comment = Converter.SourceCommentEntries[i];
            }
          }
        }
      }

      // Records the total segment count and the converter's subflow count in the header statistics
      // group.
      var countElement = CountGroup.AquireChildWithAttribute("count", "count-type", "total");
      countElement.SetAttributeString("unit", "segment");
      countElement.InnerText = Count.ToString(CultureInfo.InvariantCulture);
      SubflowCountNode.InnerText = Converter.SubflowCount.ToString(CultureInfo.InvariantCulture);
      return true;
    }

    private void unit_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Subscribes every translatable unit added to the cache, so that a SegmentCount change clears
    /// the cached total and raises Count. Other actions, including the Reset raised by Clear, leave
    /// subscriptions unchanged.
    /// </summary>
    void mTransUnitCache_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      // track changes to the trans-unit's segment counts
      PropertyChangedEventHandler tuChangeHandler = (o, eventArgs) =>
      {
        switch (eventArgs.PropertyName)
        {
          case "SegmentCount":
            mSegmentCount = 0;
            RaisePropertyChanged("Count");
            break;
        }
      };
      Action<IEnumerable<TranslationUnit>> hookTrackingEvent = (units) =>
      {
        foreach (var unit in units.Where(tu => tu.CanTranslate))
        {
          unit.PropertyChanged += tuChangeHandler;
        }
      };
      Action<IEnumerable<TranslationUnit>> unhookTrackingEvent = (units) =>
      {
        foreach (var unit in units.Where(tu => tu.CanTranslate))
        {
          unit.PropertyChanged -= tuChangeHandler;
        }
      };

      switch (e.Action)
      {
        case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
          hookTrackingEvent(e.NewItems.Cast<TranslationUnit>());
          break;
        case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
          unhookTrackingEvent(e.OldItems.Cast<TranslationUnit>());
          break;
        case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
          hookTrackingEvent(e.NewItems.Cast<TranslationUnit>());
          unhookTrackingEvent(e.OldItems.Cast<TranslationUnit>());
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Writes the skeleton reference as skl/external-file with an XML-escaped href holding only the
    /// file name, so it is resolved relative to the XLIFF's folder. It does nothing when the file
    /// element has no header. An unqualified lookup is tried before the namespaced XPath.
    /// </summary>
    private void UpdateSkeleton()
    {
      var header = FileElement.LookupChild("header");

      var skelFilename = Skeleton.Name.ToXmlText();
      if (header == null)
        return;

      var sklNode = header.LookupChild("skl") ?? header.SelectSingleNode("./skl", NamespaceManager);
      if (sklNode == null)
      {
        var skeleton = Document.CreateElement("skl");
        skeleton.InnerXml = String.Format("<external-file href=\"{0}\" />", skelFilename);
        header.InsertChildAt(0, skeleton);
      }
      else
      {
        sklNode.InnerXml = String.Format("<external-file href=\"{0}\" />", skelFilename);
      }
    }

    /// <summary>
    /// Turns edit distance into a percentage of the longer string. For example, lengths 10 and 8
    /// with distance 3 give 100*(10-3)/10 = 70. Integer division truncates the result.
    /// </summary>
    private static int ComputeSegmentSimilarity(Segment currentSegment, Segment oldSegment)
    {
      var curSegString = currentSegment.TokenizedString.ComparisonString;
      var oldSegString = oldSegment.TokenizedString.ComparisonString;
      var distance = BerghelDistance.Shared.Compute(curSegString, oldSegString);

      var maxStrLength = Math.Max(curSegString.Length, oldSegString.Length);
      var relativeDistance = 100 * (maxStrLength - distance) / maxStrLength;

      return relativeDistance;
    }

    #endregion
    #region Public properties

    public IUrl SourceUrl { get; private set; }

    private XmlDocument Document { get; set; }
    public string Contents
    {
      get
      {
        return Document.InnerXml;
      }
    }
    /// <summary>
    /// Sums SegmentCount over translatable, non-excluded units, and caches the result while it is
    /// positive. A zero total is recomputed on every call.
    /// </summary>
    public int Count
    {
      get
      {
        if (mTransUnitCache == null)
          return 0;

        if (mSegmentCount <= 0)
        {
          mSegmentCount = 0;

          foreach (var unit in mTransUnitCache.Where(tu => tu.CanTranslate && !tu.IsExcluded))
          {
            mSegmentCount += unit.SegmentCount;
          }
        }

        return mSegmentCount;
      }
    }

    /// <summary>
    /// Statistics group under the header that holds the total and subflow counts. It is null when
    /// there is no header element.
    /// </summary>
    protected XmlNode CountGroup
    {
      get
      {
        return HeaderElement == null ? null : HeaderElement.AquireChildWithAttribute("count-group", "name", "TorbeTra Statistics");
      }
    }

    public IEnumerable<TranslationUnit> UntranslatableUnits
    {
      get
      {
        // Filters the cache lazily on every enumeration.
        return mTransUnitCache.Where(tu => !tu.CanTranslate);
      }
    }
    public int UntranslatableCount
    {
      get
      {
        if (mTransUnitCache == null)
          return 0;

        if (mUntranslatableCount < 0)
          mUntranslatableCount = UntranslatableUnits.Count();

        return mUntranslatableCount;
      }
    }

    /// <summary>
    /// Created lazily once Original and both languages are known. Loading a stored filter that
    /// yields no document element clears Filter. Both the getter and the setter load the subflow
    /// count from the header when a document root exists.
    /// </summary>
    protected Converter Converter
    {
      get
      {
        if (mConverter == null && Original != null && SourceLanguage != null && TargetLanguage != null)
        {
          mConverter = Converter.GetConverterForFile(Original, SourceLanguage, TargetLanguage, null);
          if (mConverter != null)
          {
            mConverter.Filter = new XmlDocument();
            if (!String.IsNullOrEmpty(Filter))
            {
              var filterController = new FilterController(String.Empty);
              filterController.LoadFilter(mConverter.Filter, Filter, false);
              if (mConverter.Filter.DocumentElement == null)
                Filter = String.Empty;
            }
            if (Root != null)
            {
              mConverter.SubflowCount = ParseSubflowCount();
            }
          }
        }
        return mConverter;
      }
      set
      {
        mConverter = value;
        if (value != null && Root != null)
        {
          mConverter.SubflowCount = ParseSubflowCount();
        }
      }
    }

    /// <summary>
    /// Forwarded to the converter. Reading Converter here may create one.
    /// </summary>
    public bool IsDocToHelpFile
    {
      get
      {
        return mIsDocToHelpFile;
      }
      set
      {
        mIsDocToHelpFile = value;
        if (Converter != null)
          Converter.ConvertingDocToHelpFile = value;
      }
    }

    public List<string> D2hLinksText
    {
      get
      {
        return mD2hLinksText;
      }
      set
      {
        mD2hLinksText = value;
        if (Converter != null)
          Converter.D2hLinksText = value;
      }
    }

    /// <summary>
    /// Kept in the tool-specific file-filter attribute. The setter throws when the document has no
    /// root.
    /// </summary>
    public string Filter
    {
      get
      {
        return FileElement == null ? null : FileElement.GetTorbeTraAttributeString("file-filter", String.Empty);
      }
      private set
      {
        if (FileElement == null)
          throw new ApplicationException();
        FileElement.SetTorbeTraAttributeString("file-filter", value);
      }
    }
    /// <summary>
    /// Missing attributes read as "en". Values are always returned lowercased, but the setter
    /// stores whatever case it is given.
    /// </summary>
    public string SourceLanguage
    {
      get
      {
        return FileElement == null ? null : FileElement.GetAttributeString("source-language", "en").ToLowerInvariant();
      }
      private set
      {
        if (FileElement == null)
          throw new ApplicationException();
        FileElement.SetAttributeString("source-language", value);
      }
    }

    public string TargetLanguage
    {
      get
      {
        return FileElement == null ? null : FileElement.GetAttributeString("target-language", "en").ToLowerInvariant();
      }
      set
      {
        if (FileElement == null)
          throw new ApplicationException();
        FileElement.SetAttributeString("target-language", value);
      }
    }
    private XmlElement Root
    {
      get
      {
        return Document == null ? null : Document.DocumentElement;
      }
    }

    private XmlElement FileElement
    {
      get
      {
        return Root == null ? null : Root.AcquireChild("file") as XmlElement;
      }
    }

    private XmlElement BodyElement
    {
      get
      {
        return FileElement == null ? null : FileElement.AcquireChild("body") as XmlElement;
      }
    }

    private XmlElement HeaderElement
    {
      get
      {
        return FileElement == null ? null : FileElement.AcquireChild("header") as XmlElement;
      }
    }

    /// <summary>
    /// Prefers the original attribute, resolved against the XLIFF's folder with "#" escaped as %23.
    /// Otherwise it uses the document base URI and drops the last extension when another one
    /// remains, so "topic.htm.xlf" becomes "topic.htm".
    /// </summary>
    public IUrl Original
    {
      get
      {
        if (mOriginal == null && FileElement != null)
        {
          var path = FileElement.GetAttributeString("original", null);
          if (!String.IsNullOrEmpty(path))
          {
            mOriginal = new Url(SourceUrl.ToFolder(), path.Replace("#", "%23"));
            return mOriginal;
          }

          var orgStr = Document.BaseURI;
          mOriginal = new Url(orgStr);

          var baseUrl = mOriginal.RemoveExtension();
          if (baseUrl.Extension.Length > 0)
            mOriginal = baseUrl;
        }
        return mOriginal;
      }
      private set
      {
        // Image sources map to their property file through GetFilePropertyFile. Only the file name
        // is stored in the attribute.
        mOriginal = (value.HasExtensionIn("png;bmp;tif;tiff;jpg;jpeg;gif;wdp;hdp") ? FileSystem.Shared.GetFilePropertyFile(value) : value);

        if (FileElement == null)
          return;

        FileElement.SetAttributeString("original", mOriginal.Name);
      }
    }
    public IUrl Skeleton { get; set; }
    public string Datatype
    {
      get
      {
        if (FileElement == null)
          return String.Empty;

        // When the attribute is missing, it falls back to "x-" plus the original's extension.
        return FileElement.GetAttributeString("datatype", String.Format("x-{0}", Original.Extension));
      }
      private set
      {
        if (FileElement == null)
          return;
        FileElement.SetAttributeString("datatype", value);
      }
    }

    /// <summary>
    /// Creates the x-subflow count entry with unit "trans-unit" on first access if it is missing.
    /// </summary>
    protected XmlNode SubflowCountNode
    {
      get
      {
        if (CountGroup == null)
          return null;

        var subflowCount = CountGroup.LookupChildWithAttribute("count", "count-type", "x-subflow");
        if (subflowCount == null)
        {
          subflowCount = CountGroup.AquireChildWithAttribute("count", "count-type", "x-subflow");
          subflowCount.SetAttributeString("unit", "trans-unit");
        }
        return subflowCount;
      }
    }

    public IList<TranslationUnit> TranslationUnits
    {
      get
      {
        // Returns a new list of the translatable units on every call, so adding to or removing
        // from it does not change the cache.
        return (from u in mTransUnitCache where u.CanTranslate select u).ToList();
      }
    }

    protected XmlNamespaceManager NamespaceManager { get; set; }

    public string FileTranslationStatus
    {
      get
      {
        return Root.GetTorbeTraAttributeString("translationStatus");
      }

      set
      {
        Root.SetTorbeTraAttributeString("translationStatus", value);
      }
    }

    #endregion
    #region Public static properties

    public static string Extension
    {
      get
      {
        return ("xlf");
      }
    }

    public static string SkeletonExtension
    {
      get
      {
        return ("skl");
      }
    }

    public static string ExtensionList
    {
      get
      {
        return Extension;
      }
    }

    /// <summary>
    /// Static, so it applies to every instance. When false, Extract empties copied-source targets.
    /// </summary>
    public static bool BilingualXliff { get; set; }
    #endregion
    #region Construction

    /// <summary>
    /// The -1 sentinels make the first reads of Count and UntranslatableCount compute their values.
    /// </summary>
    public XliffFile()
    {
      Document = new XmlDocument();
      mTransUnitCache = new ObservableCollection<TranslationUnit>();
      mTransUnitCache.CollectionChanged += mTransUnitCache_CollectionChanged;

      mSegmentCount = -1;
      mUntranslatableCount = -1;
    }

    private int ParseSubflowCount()
    {
      // Unparsable or empty text gives 0.
      return (Root == null ? 0 : Value.GetIntValue(SubflowCountNode.InnerText, 0));
    }

    #endregion
    #region Additional files

    public bool SaveCopyTo(IUrl url)
    {
      return SaveCopyTo(url, true);
    }

    public bool SaveCopyTo(IUrl url, bool includeSkeleton)
    {
      return SaveCopyTo(url, includeSkeleton, false);
    }

    /// <summary>
    /// When url lacks the XLIFF extension, it is taken as a source path. If it has the same name as
    /// this file's source and that source exists, the source is copied there first. SourceUrl's
    /// extension is then appended. For example, SourceUrl "a/topic.htm.xlf" and url "b/topic.htm"
    /// write "b/topic.htm.xlf". The skeleton is copied beside the copy unless it is already there.
    /// </summary>
    public bool SaveCopyTo(IUrl url, bool includeSkeleton, bool scrambleIfTrial)
    {
      if (!url.HasExtensionIn(ExtensionList))
      {
        var s = SourceUrl.RemoveExtension();
        if (s.Name == url.Name && s.DoesFileExist())
        {
          FileSystem.Shared.CopyFile(s, url);
        }
        url = url.AddExtension(SourceUrl.Extension);
      }
                
      bool success;
      using (var ms = SaveToMemory(url, scrambleIfTrial))
      {
        success = FileSystem.Shared.TryWriteToDisk(ms, url);
      }

      if (!success) return false;

      if (includeSkeleton)
      {
        var skelUrl = url.ToFolder().AddFileEscaped(Skeleton.Name);
        if (!skelUrl.Equals(Skeleton) && (Skeleton.DoesFileExist()))
          FileSystem.Shared.TryCopyFile(Skeleton, skelUrl);
      }

      return true;
    }

    /// <summary>
    /// Does nothing without SourceUrl. The read-only flag is cleared before writing, because
    /// WriteToDisk is not a Try variant.
    /// </summary>
    public virtual void Save()
    {
      if (SourceUrl == null)
        return;

      if (SourceUrl.DoesFileExist())
        FileSystem.Shared.SetReadOnly(SourceUrl, false);

      using (var ms = SaveToMemory(SourceUrl))
      {
        FileSystem.Shared.WriteToDisk(ms, SourceUrl);
      }
    }
    #endregion

    public MemoryStream SaveToMemory(IUrl url)
    {
      return SaveToMemory(url, false);
    }

    /// <summary>
    /// Rebuilds the body from the cache before serializing as UTF-8, so any edits are written.
    /// </summary>
    public virtual MemoryStream SaveToMemory(IUrl url, bool scrambleIfTrial)
    {
      Uncache(scrambleIfTrial);
      return Document.SaveToMemory(Encoding.UTF8);
    }

    /// <summary>
    /// Cleanup internal XML representation after modifying trans-units
    /// </summary>
    protected void Uncache()
    {
      Uncache(false);
    }

    /// <summary>
    /// Cleanup internal XML representation after modifying trans-units
    /// </summary>
    protected void Uncache(bool scrambleIfTrial)
    {
      BodyElement.InnerText = string.Empty;
      // apply changes to trans-units to XML before saving
      foreach (var transUnit in mTransUnitCache)
      {
        var transUnitNode = transUnit.ToXml(scrambleIfTrial);
        BodyElement.AppendChildWithClone(transUnitNode);
      }
      UpdateSkeleton();
    }

    public bool SaveTo(IUrl url, bool multiLingual)
    {
      return SaveTo(url, false, multiLingual);
    }

    /// <summary>
    /// Three cases. Saving to its own path just saves. When the original is missing and missing
    /// files are not ignored, it copies. Otherwise it moves: the XLIFF and the skeleton are renamed
    /// after the new original, and the old files are deleted only after the new XLIFF is written.
    /// </summary>
    public virtual bool SaveTo(IUrl url, bool ignoreMissing, bool multiLingual)
    {
      var save = true;
      if (url.Equals(SourceUrl))
      {
        Save();
      }
      else if (!ignoreMissing && !Original.DoesFileExist())
      {
        save = SaveCopyTo(url);
      }
      else
      {
        var oldSourceUrl = SourceUrl.Clone();
        var oldSkeleton = Skeleton.Clone();

        SourceUrl = url;
        Original = ComputeOriginal(url, multiLingual);
        // The new skeleton keeps the old name's extensions but swaps the old base name for the new
        // original's.
        var newSkeleton = Original.ToFolder().AddFileEscaped(Skeleton.Name.Replace(oldSkeleton.NameWithoutAnyExtensions(), Original.NameWithoutAnyExtensions()));

        if (oldSkeleton.DoesFileExist())
        {
          // Up to three copy attempts. On access denied it waits 2, 3 and then 4 seconds, and a
          // copy that returns false is also tried again.
          for (var i = 0; i < 3; i++)
          {
            try
            {
              if (FileSystem.Shared.CopyFile(oldSkeleton, newSkeleton))
                break;
            }
            catch (UnauthorizedAccessException)
            {
              System.Threading.Thread.Sleep(1000 * (i + 2));
            }
          }
        }
        Skeleton = newSkeleton;
        save = SaveCopyTo(url, false);
        if (save)
        {
          FileSystem.Shared.DeleteFile(oldSourceUrl);
          if (oldSkeleton.DoesFileExist())
            FileSystem.Shared.DeleteFile(oldSkeleton);
        }
      }

      return save;
    }

    /// <summary>
    /// For multilingual files, removes the language part from the last underscore up to the next
    /// dot. It then drops the final extension when another extension remains beneath it, and
    /// otherwise keeps the URL.
    /// </summary>
    private static IUrl ComputeOriginal(IUrl url, bool multiLingual)
    {
      if (multiLingual)
      {
        //remove the language designator from the Url.

        var lastIdxOfUnderscore = url.GetFileName().LastIndexOf("_");
        url = url.ToFolder().AddFile(url.GetFileNameAndExtension().Remove(lastIdxOfUnderscore, url.GetFileNameAndExtension().IndexOf('.', lastIdxOfUnderscore) - lastIdxOfUnderscore));
      }
      var implied = url.RemoveExtension();
      return (!String.IsNullOrEmpty(implied.Extension))
              ? implied
              : url;
    }

    private bool EnsureNamespace(IUrl updateXliff)
    {
      var lines = FileSystem.Shared.ReadStringFromDisk(updateXliff);
      //checking substring for the namespace in the <xliff> only

      var xliffFileString = lines.Substring(0, lines.IndexOf("<file"));
      if (!xliffFileString.Contains("xmlns="))
      {
        lines = lines.Replace("<xliff", "<xliff xmlns=\"urn:oasis:names:tc:xliff:document:1.2\"");
        if (updateXliff.DoesFileExist())
          FileSystem.Shared.SetReadOnly(updateXliff, false);
        FileSystem.Shared.WriteToDisk(lines, updateXliff);
      }
      // if the xliff file contains another file namespace, it is a different kind of file and we will crash
      else if (!xliffFileString.Contains("urn:oasis:names:tc:xliff:document:1.2"))
      {
        return false;
      }

      return true;
    }

    private void Load(IUrl xliff)
    {
      if (!EnsureNamespace(xliff))
        throw new Exception("Unsupported XLIFF file. Lingo supports the XLIFF 1.2 standard");

      // SourceUrl is set before parsing, so LoadDocument keeps it instead of taking the base URI.
      SourceUrl = xliff;
      var doc = new XmlDocument();      
      doc.Load(xliff);
      LoadDocument(doc);
    }

    private void LoadDocument(XmlDocument doc)
    {
      if (SourceUrl == null)
      {
        SourceUrl = new Url(doc.BaseURI);
      }

      Document = doc;
      Cache();
    }

    /// <summary>
    /// Sets the namespace manager only once. A "wrapper" namespace, if present, becomes the
    /// default; otherwise XLIFF 1.2 does. Units come from body children, with XPath used when the
    /// plain lookup finds none. Units with empty source are dropped, and grouped units are added
    /// after them. The skeleton is read from external-file, defaulting to the original plus ".skl".
    /// </summary>
    protected virtual void Cache()
    {
      if (NamespaceManager == null)
      {
        var wrapper = new XmlNodeWrapper(Root);
        NamespaceManager = wrapper.NamespaceManager;
        if (NamespaceManager.HasNamespace("wrapper"))
          NamespaceManager.AddNamespace("", NamespaceManager.LookupNamespace("wrapper"));
        else
          NamespaceManager.AddNamespace("", "urn:oasis:names:tc:xliff:document:1.2");
      }

      var nodes = BodyElement.LookupChildren("trans-unit");
      if (nodes.Count == 0)
        nodes = BodyElement.SelectNodes("./trans-unit", NamespaceManager);
      mTransUnitCache.Clear();
      mTransUnitCache.AddRange(nodes.Cast<XmlNode>().Select(node => new TranslationUnit(node as XmlElement)));

      for (var i = 0; i < mTransUnitCache.Count; i++)
      {
        if (TokenizedString.Empty.Equals(mTransUnitCache[i].Source.TokenizedString))
        {
          mTransUnitCache.RemoveAt(i);
          i--;
        }
      }
      GetGroupedUnits(BodyElement);

      var sklNode = FileElement.LookupDescendantWithAttribute("external-file", "href");
      Skeleton = sklNode.GetAttributeUrl("href", SourceUrl.ToFolder(), Original.AddExtension(SkeletonExtension));

      if (Converter != null)
      {
        Converter.SubflowCount = ParseSubflowCount();
      }
    }

    /// <summary>
    /// Adds trans-units from nested groups recursively, depth-first. After each group it rescans
    /// the whole cache to drop units with empty source.
    /// </summary>
    private void GetGroupedUnits(XmlElement lookupElement)
    {
      var groups = lookupElement.LookupChildren("group");

      foreach (XmlNode group in groups)
      {
        var nodes = group.LookupChildren("trans-unit");

        mTransUnitCache.AddRange(nodes.Cast<XmlNode>().Select(grpNode => new TranslationUnit(grpNode as XmlElement)));
        for (var i = 0; i < mTransUnitCache.Count; i++)
        {
          if (TokenizedString.Empty.Equals(mTransUnitCache[i].Source.TokenizedString))
          {
            mTransUnitCache.RemoveAt(i);
            i--;
          }
        }

        var subGroups = group.LookupChildren("group");
        foreach (var subGroup in subGroups)
          GetGroupedUnits(subGroup as XmlElement);
      }
    }

    /// <summary>
    /// Rebuilds the cache from disk, so unit edits made since the last save are lost.
    /// </summary>
    public void Reload()
    {
      Load(SourceUrl);
    }

    /// <summary>
    /// Remove generated files stored on disk
    /// </summary>
    public void Cleanup()
    {
      if (SourceUrl.DoesFileExist())
        FileSystem.Shared.DeleteFile(SourceUrl);
      if (Skeleton.DoesFileExist())
        FileSystem.Shared.DeleteFile(Skeleton);
    }

    public string DisplayTypeForTranslationUnit(TranslationUnit unit)
    {
      return Converter == null ? unit.Restype : Converter.RestypeToDisplayType(unit.Restype);
    }


    /// <summary>
    /// For example, "topic.htm 42 [en =&gt; fr]".
    /// </summary>
    public override string ToString()
    {
      return String.Format(
        "{0} {1} [{2} => {3}]",
        Original.Name, Count,
        SourceLanguage, TargetLanguage);
    }
    #region Properties that need to be bacward compatible with old XLIFF tool

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void RaisePropertyChanged(string propertyName)
    {
      // Copies the handler to a local before the null check, so an unsubscribe between the check
      // and the call cannot leave it null.
      var handler = PropertyChanged;
      if (handler != null)
        handler(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
  }
}
