/*
 * Extracts translatable text from a MIF document into XLIFF units and writes translations back
 * into it. GetSkeletonStrings parses the original document. It first registers each distinct
 * marker text as a keyword unit. It then walks paragraphs, frame text lines, variable and
 * cross-reference definitions and paragraph numbering formats, tokenizes each into text plus
 * inline tags, and replaces it with an ID placeholder in the saved skeleton. Restore parses that
 * skeleton, finds the nodes whose values match the placeholder pattern and substitutes the
 * replacement text of the unit with that ID. PostProcess can reparse the restored file to set a
 * font family for complex-script targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.MifKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;
namespace TELTATRO.XliffKit
{
    /// <summary>
    /// Holds per-instance state that extraction fills and the tokenizers read: marker keywords,
    /// tables by ID and the formatter regex. The constructor creates both dictionaries and the code
    /// here only adds to them, never clears them.
    /// </summary>
    public class MifConverter : Converter
    {
        public MifConverter(IUrl url, string sourceLanguage, XmlDocument filter)
            : base(url, sourceLanguage, filter)
        {
            this.Keywords = new Dictionary<string, SubTagToken>();
            this.Tables = new Dictionary<int, MifNode>();
        }
        public override bool IsLivePreviewCapable
        {
            get { return true; }
        }
        /// <summary>
        /// Built by ComputeFormatterRegex in GetSkeletonStrings before any tokenizing. TokenizeDef,
        /// TokenizeMif and TokenizePgfNumFormat all read it, so it must be set before they run.
        /// </summary>
        public Regex FormatterRegex { get; protected set; }
        /// <summary>
        /// Pairs each untranslatable unit's ID text with its segments joined by ';' (see
        /// GetSubflowContent). It is assigned in Restore and passed to GetSpacedString when
        /// replacement strings are built.
        /// </summary>
        protected IEnumerable<KeyValuePair<string, string>> SubflowLookup
        {
            get;
            set;
        }
        /// <summary>
        /// Maps each distinct marker text, converted to Unicode, to the SubTagToken made for it. It
        /// is filled in GetSkeletonStrings before any paragraph is tokenized, so ParseSubflows can
        /// recognise markers. PerformSplit reads it too.
        /// </summary>
        private Dictionary<string, SubTagToken> Keywords
        {
            get;
            set;
        }
        /// <summary>
        /// Tbl nodes by TblID, recorded as CollectTranslatables walks the tree. A Tbl without a
        /// TblID is stored under -1, and a later Tbl with the same ID replaces the earlier one.
        /// </summary>
        private Dictionary<int, MifNode> Tables
        {
            get;
            set;
        }
        private List<string> mTranslatableTFTags = null;
        /// <summary>
        /// Text-flow tags whose paragraphs are extracted: "A" and the empty string, built once per
        /// instance. The empty string matters because GetChildStringValue is given it as the
        /// default, so paragraphs in a flow without a TFTag are extracted too.
        /// </summary>
        protected IList<string> TranslatableTFTags
        {
            get
            {
                if (mTranslatableTFTags == null)
                {
                    mTranslatableTFTags = new List<string>();
                    mTranslatableTFTags.Add("A");
                    mTranslatableTFTags.Add(string.Empty);
                }
                return mTranslatableTFTags;
            }
        }
        /// <summary>
        /// Unfiltered form. A Para whose first ParaLine has no children is skipped, and every
        /// VariableDef and XRefDef is taken.
        /// </summary>
        private IEnumerable<MifNode> CollectTranslatables(MifNode root)
        {
            return CollectTranslatables(root, null);
        }
        /// <summary>
        /// Recursively gathers the nodes to tokenize in document order, except that tables anchored
        /// from paragraphs are appended after everything found under root. A Pgf contributes its
        /// translatable PgfNumFormat descendants, a Frame's TextLine its String, and a Para in an
        /// extracted flow is taken whole. Tbl nodes are only recorded here and not searched, so
        /// their contents are reached only through an ATbl reference.
        /// </summary>
        private IEnumerable<MifNode> CollectTranslatables(MifNode root, Regex r)
        {
            List<MifNode> hits = new List<MifNode>();
            // Table IDs referenced by extracted paragraphs. They are resolved after the loop, so a
            // Tbl that is a later child of the same root is already in Tables.
            List<int> tblIDRefs = new List<int>();
            foreach (MifNode child in root.ChildNodes)
            {
                if (child.EqualNoCase("Pgf"))
                {
                    List<MifNode> numberFormats = new List<MifNode>();
                    child.CollectChildNodesByTagName("PgfNumFormat", numberFormats);
                    if (numberFormats.Count > 0)
                    {
                        hits.AddRange(numberFormats.Where(p => IsTranslatable(p)));
                    }
                }
                else if (child.EqualNoCase("TextLine") && child.Parent.Name == "Frame")
                {
                    MifNode s = child.GetChildByTagName("String");
                    if (s != null && IsTranslatable(s))
                    {
                        hits.Add(s);
                    }
                }
                else if (child.EqualNoCase("Tbl"))
                {
                    int tblID = child.GetChildIntValue("TblID", -1);
                    this.Tables[tblID] = child;
                }
                else if(child.Name == "Para")
                {
                    // child.Parent is the text flow. If its TFTag is not listed, the paragraph and
                    // any tables it anchors are skipped.
                    if (TranslatableTFTags.Contains(child.Parent.GetChildStringValue("TFTag", string.Empty)))
                    {
                        // Each ATbl names a table to pull in once this level is done.
                        tblIDRefs.AddRange(CollectATbls(child));

                        List<MifNode> subs = new List<MifNode>();
                        child.CollectChildNodesByTagName("ParaLine", subs);

                        if (subs.Count != 0)
                        {
                            // First ParaLine has no children. Without a filter the paragraph is
                            // skipped. With one, the paragraph is taken if the line's own value
                            // matches; otherwise the String test below decides.
                            if (subs[0].ChildNodes.Count == 0)
                            {
                                if (r == null)
                                {
                                    continue;
                                }
                                if (r.IsMatch(subs[0].ValueInUnicode))
                                {
                                    hits.Add(child);
                                    continue;
                                }
                            }
                            // Otherwise the paragraph is taken when at least one String it
                            // contains passes IsTranslatable.
                            List<MifNode> strings = child.CollectStrings();
                            List<MifNode> validStrings = strings.Where(s => this.IsTranslatable(s)).ToList();
                            if (validStrings.Count != 0)
                            {
                                hits.Add(child);
                            }
                        }
                    }
                }
                else if (child.Name == "VariableDef" || child.Name == "XRefDef")
                {
                    if (r == null || r.IsMatch(child.ValueInUnicode))
                    {
                        hits.Add(child);
                    }
                }
                else
                {
                    // Any other node is treated as a container and searched with the same filter.
                    hits.AddRange(CollectTranslatables(child, r));
                }
            }
            // Table contents come last in the result, after everything found under root.
            foreach (int tblID in tblIDRefs)
            {
                hits.AddRange(CollectTranslatables(this.Tables[tblID], r));
            }

            return hits;
        }
        /// <summary>
        /// Lazily yields the table ID from each ATbl descendant, with 0 passed to Value.GetIntValue
        /// as the fallback.
        /// </summary>
        private IEnumerable<int> CollectATbls(MifNode mnode)
        {
            IList<MifNode> atbls = mnode.CollectDescendantsByTagName("ATbl");
            foreach (MifNode atbl in atbls)
            {
                yield return Value.GetIntValue(atbl.ValueInUnicode, 0);
            }
        }
        /// <summary>
        /// Returns the node's full MIF text for use as an isolated tag. For a Marker of MType 2
        /// whose non-empty MText value is a registered keyword, the MText part is replaced by
        /// &lt;MText `marker'&gt; built from the token's marker string. The token's Location is set
        /// to where the MText text began inside the marker's MIF, and the token is returned in
        /// subs. Every other node comes back as its plain MIF text with an empty list.
        /// </summary>
        private string ParseSubflows(MifNode mifnode, out List<ISubTagToken> subs)
        {
            string processedInnerMif = mifnode.ToRealOuterMif();
            subs = new List<ISubTagToken>();
            if (!mifnode.EqualNoCase("Marker"))
            {
                return processedInnerMif;
            }
            int markerType = mifnode.GetChildIntValue("MType", 0);
            if (markerType != 2)
            {
                return processedInnerMif;
            }
            MifNode mtext = mifnode.GetChildByTagName("MText");
            //note: whitespace is ignored as a marker, so we need to ensure that the marker value
            // is valid.
            if (mtext == null || string.IsNullOrEmpty(mtext.ValueInUnicode))
            {
                return processedInnerMif;
            }
            string comparisonMif = mtext.ToRealOuterMif();
            int comparisonIndex = processedInnerMif.IndexOf(comparisonMif);
            SubTagToken marker;
            // Marker text that GetSkeletonStrings did not register stays inline as plain MIF.
            if (!Keywords.TryGetValue(mtext.ValueInUnicode, out marker))
            {
                return processedInnerMif;
            }
            marker.Location = comparisonIndex;
            // String.Replace swaps every occurrence of the MText text in the marker's MIF.
            processedInnerMif = processedInnerMif.Replace(comparisonMif, "<MText `" + marker.Marker + "'>");
            subs.Add(marker);

            return processedInnerMif;
        }
        /// <summary>
        /// Restores with trial scrambling enabled and with no alternate output or wrapper.
        /// </summary>
        public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
        {
            this.Restore(xliff, inFile, outFile, true, null, null);
        }
        /// <summary>
        /// Parses the skeleton, overwrites the inner MIF of each placeholder node with its unit's
        /// replacement string, and saves the result to outFile.
        /// </summary>
        public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile, bool scrambleIfTrial, IUrl altFormatOutFile, object docWrapper)
        {
            StringBuilder mifSource = new StringBuilder(FileSystem.Shared.TryReadStringFromDisk(inFile));
            TELTATRO.MifKit.Parser mifParser = new TELTATRO.MifKit.Parser();
            mifParser.Settings.ExtractImportObjects = false;
            SeekableTextReader markupReader = new SeekableTextReader(mifSource.ToString());
            MifDocument mif = new MifDocument();
            mifParser.Parse(markupReader, mif);

            // A deferred LINQ query: it runs each time it is enumerated, not here.
            this.SubflowLookup = from unt in xliff.UntranslatableUnits
                                 let entry = new
                                 {
                                     untranslatable = unt,
                                     subflowContent = this.GetSubflowContent(unt.TranslationContent)
                                 }
                                 select new KeyValuePair<string, string>(entry.untranslatable.ID.ToString(), entry.subflowContent);
            // For Unicode-enabled documents the pattern is the XliffFile ID format with its {0}
            // slot turned into a digit capture group; otherwise it is the fixed question-mark
            // pattern. In both cases group 1 is the unit ID.
            string idfinder = mif.IsUnicodeEnabled ? XliffFile.kIDFormatString.Replace("{0}", @"(\d+)") : @"\?\?\?\?(\d+)\?\?\?";
            Regex idfinderExp = new Regex(idfinder);
            // Only the first placeholder in each node's value is matched.
            var hits = from mn in this.GetNodesToRestore(mif.RootNode, idfinderExp)
                       let m = idfinderExp.Match(mn.ValueInUnicode)
                       let x = new
                       {
                           Node = mn,
                           Match = m
                       }
                       select new { x.Node, x.Match };
            foreach (var hit in hits)
            {
                string id = hit.Match.Groups[1].Value;
                // Empty only when the value no longer matches, because \d+ always captures at
                // least one digit.
                if (string.IsNullOrEmpty(id))
                {
                    throw new Exception("Invalid replacement string found in the skeleton file");
                }
                // Units are found by comparing their string ID with the captured digits.
                TranslationUnit unit = xliff.TranslationUnits.Where(u => u.ID == id).FirstOrDefault();
                hit.Node.InnerMif = this.GetReplacementString(xliff, unit, scrambleIfTrial);
            }
            mif.SaveToDisk(outFile, inFile.RemoveExtension());
        }
        /// <summary>
        /// For a complex-script target whose font differs from the source's, reparses the restored
        /// file, sets the target font family on each ParaLine of the extracted paragraphs and saves
        /// it in place. Every other case goes to the base implementation.
        /// </summary>
        internal override IUrl PostProcess(IUrl restoredFile, string targetLanguage)
        {
            if (IsComplexScript(targetLanguage))
            {
                string targetFontName;
                if (!GraphicsHelper.TryGetAsianFontName(out targetFontName, targetLanguage))
                {
                    // A complex-script target with no known font stops processing with an
                    // exception.
                    throw new ApplicationException();
                }
                string sourceFontName;
                // The source font counts only when the source language is complex-script too;
                // otherwise it is null, so any target font differs from it.
                if (!IsComplexScript(this.SourceLanguage) || !GraphicsHelper.TryGetAsianFontName(out sourceFontName, this.SourceLanguage))
                {
                    sourceFontName = null;
                }

                // If both sides use the same font, nothing is rewritten.
                if (!targetFontName.Equals(sourceFontName))
                {
                    MifDocument mif = new MifDocument();
                    TELTATRO.MifKit.Parser parser = new TELTATRO.MifKit.Parser();
                    parser.Settings.ExtractImportObjects = false;
                    parser.Parse(restoredFile, mif);
                    // Only the direct ParaLine children of each collected node are kept.
                    // CollectTranslatables also records tables into Tables again.
                    IEnumerable<MifNode> paraLines = from a in from para in CollectTranslatables(mif.RootNode)
                                                                                      from pline in para.ChildNodes
                                                                                      select new
                                                                                      {
                                                                                          para,
                                                                                          pline
                                                                                      }
                                                                                  where a.pline.EqualNoCase("ParaLine")
                                                                                  select a.pline;
                    foreach (MifNode paraLine in paraLines)
                    {
                        this.PostProcessParaLine(paraLine, targetFontName);
                    }
                    mif.Save(restoredFile);
                    return restoredFile;
                }
            }
            return base.PostProcess(restoredFile, targetLanguage);
        }

        /// <summary>
        /// Builds the ordered list of (restype, text) units and saves the placeholder-filled
        /// skeleton. Marker keywords come first, then the regular units. Each placeholder ID is
        /// result.Count + 1 at the moment of tokenizing, which is the 1-based position the unit
        /// takes once added.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
        {
            IList<KeyValuePair<string, ITokenizedString>> result = new List<KeyValuePair<string, ITokenizedString>>();
            MifDocument mif = new MifDocument();
            TELTATRO.MifKit.Parser mifParser = new TELTATRO.MifKit.Parser();
            mifParser.Settings.ExtractImportObjects = false;
            mifParser.Parse(this.Original, mif);

            // Must come before any tokenizer call, since they all read FormatterRegex.
            this.FormatterRegex = this.ComputeFormatterRegex(mif);

            {
                // ctype comes from the lowercased names of the node's parent and the node itself.
                // For a parent named Marker and a node named MText this gives x-mif-marker-mtext.
                var hits = from str in mif.Markers()
                           let y = new
                           {
                               mtext = str,
                               marker = str.Parent
                           }
                           let x = new
                           {
                               mtext = str,
                               marker = str.Parent,
                               ctype = string.Format("x-mif-{0}-{1}", y.marker.Name.ToLower(), y.mtext.Name.ToLower())
                           }
                           select new
                            {
                                Keyword = MifCharCodeConverter.ToUnicodeString(x.mtext.ValueInUnicode, MifCharSet.Unicode),
                                MText = x.mtext,
                                Marker = x.marker,
                                Ctype = x.ctype
                            };
                foreach (var hit in hits)
                {
                    // Repeated marker texts produce a single unit; the first occurrence creates
                    // the token.
                    if (!this.Keywords.ContainsKey(hit.Keyword))
                    {
                        string markerMif = hit.Marker.ToRealOuterMif();
                        string mtextMif = hit.MText.ToRealOuterMif();
                        int markerIndex = markerMif.IndexOf(mtextMif);
                        // Location is where the MText text starts inside the marker's MIF text.
                        // The numeric ID is the keyword's 1-based order among registered keywords.
                        SubTagToken marker = new SubTagToken(markerIndex, hit.Keyword, hit.Ctype, "mif", hit.MText.Name, this.Keywords.Count + 1);
                        // Xid ties the token to the 1-based position of its unit in result.
                        marker.Xid = (result.Count + 1).ToString();
                        TokenizedString ts = new TokenizedString(hit.Keyword);
                        result.Add(new KeyValuePair<string, ITokenizedString>(hit.Ctype, ts));
                        this.Keywords[hit.Keyword] = marker;
                    }
                }
            }
            // Records how many leading units are marker keywords, ahead of the translatable text
            // units.
            this.TranslatabilityStartpoint = result.Count;
            {
                IEnumerable<MifNode> translatables = this.CollectTranslatables(mif.RootNode);
                string type = string.Empty;
                // Maps a Para to the aggregated ParaLine after which its remaining children are
                // detached once all units exist.
                Dictionary<MifNode, MifNode> trash = new Dictionary<MifNode, MifNode>();
                foreach (MifNode el in translatables)
                {
                    ITokenizedString tok = TokenizedString.Empty;
                    // If this element is skipped, its ID is reused by the next element.
                    int id = (result.Count + 1);
                    // Para hits may give several units, one per group of lines ended by a hard
                    // return.
                    if (el.Name.StartsWith("Para"))
                    {
                        foreach (KeyValuePair<string, ITokenizedString> r in ExtractPara(el, result, trash))
                        {
                            // Empty tokens are dropped. ExtractPara is lazy and reads result.Count
                            // after each add, so its IDs stay in step with positions.
                            if (!r.Value.IsEmpty)
                            {
                                result.Add(r);
                            }
                        }
                        continue;// no postprocess, no redundant adding
                    }
                    else if (el.Name == "VariableDef")
                    {
                        tok = this.TokenizeDef(id, el, out type);
                        if (tok.IsEmpty)
                        {
                            continue;
                        }
                        if (this.IsIgnorable(tok))
                        {
                            continue;
                        }
                    }
                    else if (el.Name == "String")
                    {
                        tok = this.TokenizeMif(id, el, out type);
                        if (tok.IsEmpty)
                        {
                            continue;
                        }
                        if (this.IsIgnorable(tok))
                        {
                            continue;
                        }
                    }
                    else if (el.Name == "XRefDef")
                    {
                        tok = this.TokenizeDef(id, el, out type);
                        if (tok.IsEmpty)
                        {
                            continue;
                        }
                        if (this.IsIgnorable(tok))
                        {
                            continue;
                        }
                    }
                    else if (el.Name == "PgfNumFormat")
                    {
                        // Number formats that tokenize empty or have no word character yield no
                        // unit.
                        tok = this.TokenizePgfNumFormat(id, el, out type);
                        if (tok.IsEmpty || this.IsIgnorable(tok))
                        {
                            continue;
                        }
                    }
                    // type was set by the tokenizer from its MifTokenizedString.
                    result.Add(new KeyValuePair<string, ITokenizedString>(type, tok));
                }
                // This is here, and not in the foreach(el in translatables), because of a bug
                // where each paraline would be detached after the first pass. Don't move unless you want heisenbugs.
                foreach (KeyValuePair<MifNode, MifNode> pair in trash)
                {
                    pair.Key.DetachChildrenAfter(pair.Value);
                }

                // Saved only after the detaching, so the skeleton holds placeholders and not the
                // lines merged into aggregators.
                mif.Save(base.Skeleton);
                return result;
            }
        }
        /// <summary>
        /// Builds the inline tag pattern: &lt;, a tag name, anything up to &gt;. Names are $, /, a
        /// letter followed by + or =, any escaped FTag from the font catalog, or a fixed list of
        /// names. The name only has to start the tag: &lt;Boldface&gt; matches with tagName Bold
        /// and tagContent Boldface when no catalog tag matches first, and &lt;$paranum&gt; gives
        /// tagName $.
        /// </summary>
        private Regex ComputeFormatterRegex(MifDocument mif)
        {
            StringBuilder pattern = new StringBuilder(@"<(?<tagContent>(?<tagName>\$|/|[A-Za-z][+=]");
            MifNode fontCatalog = mif.AquireFontCatalog();
            IList<MifNode> fTags = fontCatalog.CollectDescendantsByTagName("FTag");
            foreach (MifNode fTag in fTags)
            {
                pattern.AppendFormat("|{0}", Regex.Escape(fTag.ValueInUnicode));
            }
            pattern.Append(@"|Default|[hH]ypertext|HeaderBold|XREF|URL|[sS]u(per|b)script|"
                + @"[dD]ingbat|z\w+|[sS]ymbol|[jJ]ump x-ref|[uU]nderline|[sS]mall [cC]aps|[bB]old|DC-Red)[^>]*)>");
            return new Regex(pattern.ToString());
        }

        /// <summary>
        /// Tokenizes a VariableDef or XRefDef value. Whitespace between two tags becomes an
        /// isolated tag shown as a no-break space, and each formatter tag becomes a start tag. The
        /// text is then converted from ASCII MIF encoding and escaped for XML. On success the
        /// node's inner MIF becomes the placeholder for id; an empty or word-less result returns
        /// Empty and leaves the node unchanged.
        /// </summary>
        private ITokenizedString TokenizeDef(int id, MifNode node, out string type)
        {
            StringBuilder inner = new StringBuilder();
            List<ITagToken> tags = new List<ITagToken>();
            // The lookbehind and lookahead limit the whitespace case to runs sitting exactly
            // between two tags, such as the space in '<$a> <$b>'. Tag indexes are positions in the
            // node's original value.
            Regex separator = new Regex(string.Format(@"(?<whitespace>(?<=\>)\s+(?=\<))|{0}", this.FormatterRegex.ToString()));
            string srcStr = separator.Replace(node.ValueInUnicode, m =>
            {
                string whitespace = m.Groups["whitespace"].Value;

                if (!string.IsNullOrEmpty(whitespace))
                {
                    TagToken plainWs = new TagToken(
                        m.Index,
                        "\u00a0",
                        string.Format("x-mif-{0}-whitespace", node.Name.ToLower()),
                        "Whitespace",
                        TagType.Isolated,
                        tags.Count + 1);

                    tags.Add(plainWs);
                    return plainWs.Marker;
                }

                string markType = m.Groups["tagName"].Value;
                string csstype;
                if (markType == "$")
                {
                    markType = "Variable";
                }
                else if (markType == "/")
                {
                    markType = "End";
                }
                // For example, tagName $ gives x-mif-variable, / gives x-mif-end and Bold gives
                // x-mif-bold.
                csstype = string.Format("x-mif-{0}", markType.ToLower());

                TagToken x = new TagToken(
                    m.Index,
                    m.Value,
                    csstype,
                    markType,
                    TagType.Start,
                    tags.Count + 1);

                tags.Add(x);
                return x.Marker;
            });

            inner.Append(MifCharCodeConverter.ToUnicodeString(srcStr, MifCharSet.ASCII));

            string nodeName = node.Name;
            string xmlText = XmlNodeCreator.ToXmlText(inner.ToString());
            MifTokenizedString result = new MifTokenizedString(nodeName, xmlText, tags);
            type = result.XliffType;

            if (result.IsEmpty || this.IsIgnorable(result))
            {
                return TokenizedString.Empty;
            }
            node.InnerMif = TranslationUnit.StringFromID(id);

            return result;
        }
        private bool IsIgnorable(ITokenizedString ts)
        {
            return IsIgnorableString(ts.ComparisonString);
        }
        /// <summary>
        /// Ignorable means no word character is left once token markers are stripped. '--' is
        /// ignorable, but '12' is not, since digits match \w.
        /// </summary>
        private bool IsIgnorableString(string s)
        {
            Regex rxWords = new Regex(@"\w");
            string cleanString = TagHelpers.StripTokenMarkers(s);
            return !rxWords.IsMatch(cleanString);
        }
        /// <summary>
        /// Two-stage test: the node name must be a text-bearing kind, then its parent must be a
        /// text or format container. PgfNumFormat skips the parent test and is translatable when
        /// its unescaped value has a word character outside a building block. 'Step &lt;n+&gt;'
        /// qualifies through S, but 'A:&lt;n+&gt;' does not, since A is followed by ':' and n
        /// follows '&lt;'.
        /// </summary>
        protected bool IsTranslatable(MifNode node)
        {
            if (string.IsNullOrEmpty(node.ValueInUnicode))
            {
                return false;
            }
            Regex rxWords;
            string stringWithoutEscapeChars;
            switch (node.Name)
            {
                case "String":
                case "VariableDef":
                case "XRefDef":
                case "PgfNumString":
                    break;
                case "PgfNumFormat":
                    rxWords = new Regex(@"(?<![<])\w(?![>:])"); // if there's a word char, with no preceeding as well as immediately preceeding '<', and no following chars of '>' or ':'
                    stringWithoutEscapeChars = Regex.Unescape(node.ValueInUnicode);
                    return rxWords.IsMatch(stringWithoutEscapeChars);
                default:
                    return false;
            }
            // A String, a definition or a PgfNumString counts only under one of these parents, for
            // example a VariableDef under VariableFormat.
            switch (node.Parent.Name)
            {
                case "VariableFormat":
                case "XRefFormat":
                case "BookXRef":
                case "Para":
                case "TextLine":
                case "ParaLine":
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Lines without a String are left alone. Otherwise the String and every later child are
        /// detached, a font entry with FFamily set to fontname is appended, the detached children
        /// are added back after it, and two more AppendFont("") calls follow. When the String is
        /// the first child, null is the detach anchor.
        /// </summary>
        private void PostProcessParaLine(MifNode paraline, string fontname)
        {
            MifNode mifString = paraline.GetChildByTagName("String");
            if (mifString == null)
            {
                return;
            }
            int beginIndex = mifString.ComputeChildIndex();
            MifNode lastPreviousChild = beginIndex == 0 ? null : paraline.ChildNodes[beginIndex - 1];
            IEnumerable<MifNode> children = paraline.DetachChildrenAfter(lastPreviousChild);
            MifNode fontStart = paraline.AppendFont("");
            fontStart.AddChild("FFamily", fontname);
            foreach (MifNode child in children)
            {
                paraline.AddChild(child);
            }
            paraline.AppendFont("");
            paraline.AppendFont("");
        }
        /// <summary>
        /// Tokenizes an aggregated ParaLine. When that produces text, it is recorded in trash under
        /// its Para, so the lines whose children it absorbed are detached later. A later aggregator
        /// in the same Para replaces the entry.
        /// </summary>
        private ITokenizedString CutOffAggregator(int id, MifNode aggregator, IDictionary<MifNode, MifNode> trash, out string type)
        {
            ITokenizedString tok = this.TokenizeMif(id, aggregator, out type);
            if (tok.IsEmpty)
            {
                return TokenizedString.Empty;
            }
            trash[aggregator.Parent] = aggregator;
            return tok;
        }

        /// <summary>
        /// Lazily groups a paragraph's ParaLines into units split at hard returns. A line ending in
        /// HardReturn with no open group is tokenized alone. Otherwise a line opens a group, and
        /// each following line's children are appended to it until a line ending in HardReturn
        /// closes it; a group still open at the end is the last unit. Example: L1, L2 ending in
        /// HardReturn, then L3 yields L1+L2 and then L3.
        /// </summary>
        private IEnumerable<KeyValuePair<string, ITokenizedString>> ExtractPara(MifNode para, ICollection<KeyValuePair<string, ITokenizedString>> holder, IDictionary<MifNode, MifNode> trash)
        {
            MifNode aggregator = null;
            foreach (MifNode child in para.ChildNodes)
            {
                if (child.EqualNoCase("ParaLine"))
                {
                    if (aggregator == null)
                    {
                        if (this.HasHardReturn(child))
                        {
                            string type;
                            // Because of deferred execution, holder.Count already includes the
                            // caller's earlier adds.
                            ITokenizedString hardCase = this.TokenizeMif(holder.Count + 1, child, out type);
                            yield return new KeyValuePair<string, ITokenizedString>(type, hardCase);
                            continue;
                        }
                        else
                        {
                            aggregator = child;
                            continue;
                        }
                    }
                    else
                    {
                        // The absorbed ParaLine stays in place until the trash pass detaches lines
                        // after the aggregator.
                        foreach (MifNode grandchild in child.ChildNodes)
                        {
                            aggregator.AddChild(grandchild);
                        }
                        if (this.HasHardReturn(child))
                        {
                            string type;
                            ITokenizedString miftok = this.CutOffAggregator(holder.Count + 1, aggregator, trash, out type);
                            yield return new KeyValuePair<string, ITokenizedString>(type, miftok);
                            aggregator = null;
                        }
                    }
                }
            }
            if (aggregator != null)
            {
                string type2;
                ITokenizedString tok = this.CutOffAggregator(holder.Count + 1, aggregator, trash, out type2);
                yield return new KeyValuePair<string, ITokenizedString>(type2, tok);
            }
        }

        /// <summary>
        /// True only when the node's last child is a Char whose value is HardReturn. A node with no
        /// children gives false.
        /// </summary>
        private bool HasHardReturn(MifNode node)
        {
            MifNode lastChild = node.ChildNodes.LastNode;
            if (lastChild == null)
            {
                return false;
            }
            return lastChild.EqualNoCase("Char") && lastChild.ValueInUnicode == "HardReturn";
        }
        /// <summary>
        /// Depth-first search for nodes whose value matches the placeholder pattern. A matching
        /// node is returned without searching its children.
        /// </summary>
        private IEnumerable<MifNode> GetNodesToRestore(MifNode root, Regex idfinder)
        {
            List<MifNode> result = new List<MifNode>();
            if (root.ValueInUnicode != null && idfinder.IsMatch(root.ValueInUnicode))
            {
                result.Add(root);
            }
            else if (root.ChildNodes.Count > 0)
            {
                foreach (MifNode child in root.ChildNodes)
                {
                    result.AddRange(this.GetNodesToRestore(child, idfinder));
                }
            }
            return result;
        }
        /// <summary>
        /// Chooses the nodes TokenizeMif walks. A leaf is scanned as itself. Otherwise each run of
        /// adjacent Strings is merged first. With two or more runs every child of parent is
        /// scanned, with one run only that String, and with none the list is empty. Example:
        /// String, Font, String gives all three children, while 'Hel', 'lo' merges into 'Hello' and
        /// is scanned alone.
        /// </summary>
        private IEnumerable<MifNode> DetermineNodesToScan(MifNode parent)
        {
            List<MifNode> scanNodes = new List<MifNode>();
            if (parent.ChildNodes.Count == 0)
            {
                scanNodes.Add(parent);
            }
            else
            {
                List<MifNode> allStrings = parent.CollectStrings();
                List<MifNode> strings = (from str in allStrings
                                                                    let previous = str.GetPreviousSibling()
                                                                    where previous == null || !previous.EqualNoCase("String")
                                                                    select str).ToList<MifNode>();
                if (strings.Count > 0)
                {
                    this.ConsolidateStrings(parent, strings);
                    if (strings.Count > 1)
                    {
                        scanNodes.AddRange(parent.ChildNodes);
                    }
                    else
                    {
                        scanNodes.Add(strings[0]);
                    }
                }
            }
            return scanNodes;
        }
        /// <summary>
        /// Merges each run of adjacent String siblings into its first String by appending values
        /// and removing the followers from parent. For example, 'Hel', 'lo', Font becomes 'Hello',
        /// Font.
        /// </summary>
        private void ConsolidateStrings(MifNode parent, IList<MifNode> firstStrings)
        {
            MifNode nextSibling;
            foreach (MifNode str in firstStrings)
            {
                nextSibling = str.GetNextSibling();
                while (nextSibling != null && nextSibling.EqualNoCase("String"))
                {
                    str.ValueInUnicode += nextSibling.ValueInUnicode;
                    parent.RemoveChild(nextSibling);
                    nextSibling = str.GetNextSibling();
                }
            }
        }
        /// <summary>
        /// Turns a ParaLine, String, MText or PgfNumString into text with inline tags. String
        /// values have their formatter tags replaced by start tags. Char nodes become text, are
        /// dropped or become tags. Any other node, including a Tab Char, becomes an isolated tag
        /// holding its MIF text. Afterwards the inner MIF is replaced by the placeholder unless the
        /// result is empty, word-less or an MText.
        /// </summary>
        private ITokenizedString TokenizeMif(int id, MifNode node, out string type)
        {
            MatchEvaluator subflowHandler = null;
            StringBuilder sb = new StringBuilder();
            bool sawText = false;
            List<ITagToken> tags = new List<ITagToken>();
            List<MifNode> scanNodes = this.DetermineNodesToScan(node).ToList();
            // With a single scan node, the result type and the placeholder belong to that String,
            // not to the line.
            if (scanNodes.Count == 1)
            {
                node = scanNodes[0];
            }
            for (int i = 0; i < scanNodes.Count; ++i)
            {
                MifNode cur = scanNodes[i];
                if (i > 0 && i < scanNodes.Count - 1)
                { // if it ain't first or last
                    if (sb.Length > 0 && TagHelpers.TokenRegex.IsMatch(sb[sb.Length - 1].ToString())// AND the previous character was window dressing
                        && cur.EqualNoCase("String") // AND the current node is a joe mif string
                        && string.IsNullOrEmpty(cur.ValueInUnicode.Trim()))// AND it CONSISTS solely of whitespace
                    {
                        MifNode previous = scanNodes[i - 1];
                        MifNode next = scanNodes[i + 1];
                        // The whitespace String is kept as an isolated tag, so it is restored as
                        // its original MIF.
                        ITagToken marker = this.GenerateInedibleWhitespace(sb.Length, tags.Count + 1, previous, cur, next);
                        if (marker != null)
                        {
                            sb.Append(marker.Marker);
                            tags.Add(marker);
                            continue;
                        }
                    }
                }
                // A Tab Char fails this test and falls to the last branch as an isolated tag.
                if (cur.EqualNoCase("Char") && cur.Value != "Tab")
                {
                    if (cur.Value == "SoftHyphen")
                    {
                        continue;
                    }
                    else if (cur.Value == "HardReturn")
                    {
                        // Nothing after a hard return in the scan is tokenized.
                        break;
                    }
                    string lookup = MifCharCodeConverter.LookupMifChar(cur.Value);
                    // A Char name that LookupMifChar does not know adds nothing.
                    if (lookup != null)
                    {
                        string unicodeish = MifCharCodeConverter.ToUnicodeString(lookup, MifCharSet.ASCII);
                        if (string.IsNullOrEmpty(unicodeish.Trim()))
                        {
                            // Whitespace characters with no visible text since the start or the
                            // last tag are kept as isolated tags; after visible text they are
                            // plain text.
                            if (!sawText)
                            {
                                TagToken x = new TagToken(
                                    sb.Length,
                                    cur.ToRealOuterMif(),
                                    "x-mif-char",
                                    cur.Name,
                                    TagType.Isolated,
                                    tags.Count + 1);

                                tags.Add(x);
                                sb.Append(x.Marker);
                                continue;
                            }
                        }
                        else //it's real-world visible text
                        {
                            sawText = true;
                        }
                        sb.Append(unicodeish);
                    }
                }
                else if (cur.Name.EndsWith("String") || cur.EqualNoCase("MText"))//typically a mif string, but a marker mtext can be recursive in rather surprising ways...i.e. naked xref markers
                {
                    Regex rxTags = this.FormatterRegex;
                    string processedInnerMif = cur.ValueInUnicode;
                    // Created once per call and reused for every String. It captures sb and tags,
                    // so each tag's position is the current length of sb plus the match index.
                    if (subflowHandler == null)
                    {
                        subflowHandler = (m =>
                        {
                            string markType = m.Groups["tagName"].Value;
                            string csstype;
                            if (markType == "$")
                            {
                                markType = "Variable";
                            }
                            else if (markType == "/")
                            {
                                markType = "End";
                            }
                            csstype = string.Format("x-mif-{0}", markType.ToLower());

                            TagToken x = new TagToken(
                                sb.Length + m.Index,
                                m.Value,
                                csstype,
                                markType,
                                TagType.Start,
                                tags.Count + 1);
                            tags.Add(x);
                            return x.Marker;
                        });
                    }

                    string clean = rxTags.Replace(processedInnerMif, subflowHandler);
                    if (!this.IsIgnorableString(clean))
                    {
                        sawText = true;
                    }
                    // PgfNumString values are converted from ASCII MIF encoding; other values are
                    // appended as ValueInUnicode.
                    if (cur.EqualNoCase("PgfNumString"))
                    {
                        sb.Append(MifCharCodeConverter.ToUnicodeString(clean, MifCharSet.ASCII));
                    }
                    else
                    {
                        sb.Append(clean);
                    }
                }
                else
                {
                    List<ISubTagToken> subflows;
                    string subStr = this.ParseSubflows(cur, out subflows);
                    subStr = MifCharCodeConverter.ToUnicodeString(subStr, MifCharSet.ASCII, true);
                    TagToken x = new TagToken(
                        sb.Length,
                        subStr,
                        string.Format("x-mif-{0}", cur.Name.ToLower()),
                        cur.Name,
                        TagType.Isolated,
                        tags.Count + 1);
                    x.Subflows = subflows;
                    tags.Add(x);
                    sb.Append(x.Marker);
                    // Whitespace Chars after this tag count as leading again.
                    sawText = false;
                }
            }
            string nodeName = node.Name;
            string xmlText = XmlNodeCreator.ToXmlText(sb.ToString());
            MifTokenizedString result = new MifTokenizedString(nodeName, xmlText, tags);
            type = result.XliffType;

            if (result.IsEmpty || this.IsIgnorable(result))
            {
                return TokenizedString.Empty;
            }
            // MText keeps its content in the skeleton; only the token is returned.
            if (nodeName == "MText")
            {
                return result;
            }
            node.InnerMif = TranslationUnit.StringFromID(id);
            return result;
        }
        /// <summary>
        /// Wraps a whitespace-only String as an isolated Whitespace tag that holds its full MIF
        /// text.
        /// </summary>
        private ITagToken GenerateInedibleWhitespace(int loc, int id, MifNode previous, MifNode relevantNode, MifNode next)
        {
            return new TagToken(
                loc,
                relevantNode.ToRealOuterMif(),
                "x-mif-whitespace", "Whitespace",
                TagType.Isolated,
                id);
        }
        /// <summary>
        /// Tokenizes a paragraph number format, after Regex.Unescape, into text plus prefix,
        /// counter, whitespace, tab and formatter tags. Example: 'Step &lt;n+&gt;' keeps 'Step ' as
        /// text and turns '&lt;n+&gt;' at index 5 into a Counter tag. The node's inner MIF becomes
        /// the placeholder unless the result is empty.
        /// </summary>
        private ITokenizedString TokenizePgfNumFormat(int id, MifNode mn, out string type)
        {
            // At the same position, earlier alternatives win, so '<n+>' is taken as a counter
            // building block before the formatter pattern's letter-plus-sign case can match it.
            Regex rxTags = new Regex(string.Format(@"(?<tab>\t)|(?<goofy>^[A-Z]:|\<[a-z\s](=[0-9]*)?\+?\>)|(?<whitespace>(?<=\>)\s+(?=\<))|{0}", this.FormatterRegex.ToString()));
            List<ITagToken> tags = new List<ITagToken>();
            string clean = rxTags.Replace(Regex.Unescape(mn.ValueInUnicode), m =>
            {
                string goofy = m.Groups["goofy"].Value;
                if (!string.IsNullOrEmpty(goofy))
                {
                    // A building block matched at index 0 is a prefix, such as 'A:'; anywhere else
                    // it is a counter.
                    string markType = m.Index == 0 ? "Prefix" : "Counter";
                    string csstype = string.Format("x-mif-{0}-{1}", mn.Name.ToLower(), markType.ToLower());
                    TagToken counterTag = new TagToken(
                    m.Index,
                    m.Value,
                    csstype,
                    markType,
                    TagType.Start,
                    tags.Count + 1);
                    tags.Add(counterTag);
                    return counterTag.Marker;
                }
                string whitespace = m.Groups["whitespace"].Value;
                if (!string.IsNullOrEmpty(whitespace))
                {
                    TagToken plainWs = new TagToken(
                        m.Index,
                        "\u00a0",
                        "x-mif-whitespace",
                        "Whitespace",
                        TagType.Isolated,
                        tags.Count + 1);

                    tags.Add(plainWs);
                    return plainWs.Marker;
                }
                string tab = m.Groups["tab"].Value;
                if (!string.IsNullOrEmpty(tab))
                {
                    TagToken plainWs = new TagToken(
                        m.Index,
                        "\u00a0",
                        "x-mif-tab",
                        "Tab",
                        TagType.Isolated,
                        tags.Count + 1);

                    tags.Add(plainWs);
                    return plainWs.Marker;
                }

                string markType2 = m.Groups["tagName"].Value;
                string csstype2;
                if (markType2 == "$")
                {
                    markType2 = "Variable";
                }
                else if (markType2 == "/")
                {
                    markType2 = "End";
                }
                csstype2 = string.Format("x-mif-{0}", markType2.ToLower());

                TagToken x = new TagToken(
                    m.Index,
                    m.Value,
                    csstype2,
                    markType2,
                    TagType.Start,
                    tags.Count + 1);

                tags.Add(x);
                return x.Marker;
            });
            // The caller applies the IsIgnorable test.
            MifTokenizedString result = new MifTokenizedString(mn.Name, MifCharCodeConverter.ToUnicodeString(clean, MifCharSet.ASCII), tags);
            type = result.XliffType;
            if (result.IsEmpty)
            {
                return TokenizedString.Empty;
            }
            mn.InnerMif = TranslationUnit.StringFromID(id);
            return result;
        }

        /// <summary>
        /// A unit whose display string is a registered marker keyword is split on ';' into one
        /// tokenized string per entry, so 'alpha;beta' gives 'alpha' and 'beta'. Other units use
        /// the base split.
        /// </summary>
        protected override IEnumerable<ITokenizedString> PerformSplit(string type, ITokenizedString input)
        {
            if (this.Keywords.ContainsKey(input.DisplayString))
            {
                StringList list = new StringList(input.DisplayString, ';');
                foreach (string content in list)
                {
                    yield return new TokenizedString(content);
                }
            }
            else
            {
                foreach (ITokenizedString tok in base.PerformSplit(type, input))
                {
                    yield return tok;
                }
            }
        }
        /// <summary>
        /// Defaults to scrambling in trial mode.
        /// </summary>
        protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
        {
            return this.GetReplacementString(xlf, unit, true);
        }
        /// <summary>
        /// Uses source content in source restoration mode or when the target output is empty,
        /// preferring SegSource over Source; otherwise uses the translation. x-mif-string units are
        /// parsed as an XML fragment and reduced to inner text, so markup is stripped and entities
        /// decoded. Other types go through GetSpacedString with SubflowLookup. In trial mode, when
        /// not restoring source, output is scrambled if scrambleIfTrial is set.
        /// </summary>
        protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit, bool scrambleIfTrial)
        {
            string value;
            TranslatableContent tc;
            if (this.SourceRestorationMode || unit.Target.OutputContent == string.Empty)
            {
                tc = unit.SegSource ?? unit.Source;
            }
            else
            {
                tc = unit.TranslationContent;
            }

            switch (unit.Restype)
            {
                case "x-mif-string":
                    value = tc.Content;
                    // The temporary element is only a parent for the fragment; its name never
                    // reaches the output.
                    XmlNodeCreator xnc = XmlNodeCreator.SafeCreate("bob");
                    xnc.AppendInnerXml(value);
                    value = xnc.Node.InnerText;

                    if (GlobalVariables.InTrial && !this.SourceRestorationMode && scrambleIfTrial)
                    {
                        value = TagHelpers.Scramble(value, 0, 4);
                    }
                    break;
                default:
                    value = tc.GetSpacedString(this.SubflowLookup, GlobalVariables.InTrial && !this.SourceRestorationMode && scrambleIfTrial);
                    break;
            }
            return value;
        }
        /// <summary>
        /// Joins each segment's display string with ';', the same separator PerformSplit splits
        /// marker keywords on.
        /// </summary>
        protected override string GetSubflowContent(TranslatableContent translatableContent)
        {
            StringList content = new StringList(';');
            content.AddRange(translatableContent.Select(seg => seg.DisplayString));
            return content.ToString();
        }
    }
}
