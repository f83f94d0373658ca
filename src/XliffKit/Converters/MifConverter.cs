using System.Linq;
using TELTATRO.MifKit;
namespace TELTATRO.XliffKit
{
    public class MifConverter : Converter
    {
        public MifConverter(TELTATRO.CoreKit.IUrl url, string sourceLanguage, System.Xml.XmlDocument filter)
            : base(url, sourceLanguage, filter)
        {
            this.Keywords = new System.Collections.Generic.Dictionary<string, TELTATRO.TextUtilitiesKit.SubTagToken>();
            this.Tables = new System.Collections.Generic.Dictionary<int, TELTATRO.MifKit.MifNode>();
        }
        public override bool IsLivePreviewCapable
        {
            get { return true; }
        }
        public System.Text.RegularExpressions.Regex FormatterRegex { get; protected set; }
        protected System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> SubflowLookup
        {
            get;
            set;
        }
        private System.Collections.Generic.Dictionary<string, TELTATRO.TextUtilitiesKit.SubTagToken> Keywords
        {
            get;
            set;
        }
        private System.Collections.Generic.Dictionary<int, TELTATRO.MifKit.MifNode> Tables
        {
            get;
            set;
        }
        private System.Collections.Generic.List<string> mTranslatableTFTags = null;
        protected System.Collections.Generic.IList<string> TranslatableTFTags
        {
            get
            {
                if (mTranslatableTFTags == null)
                {
                    mTranslatableTFTags = new System.Collections.Generic.List<string>();
                    mTranslatableTFTags.Add("A");
                    mTranslatableTFTags.Add(string.Empty);
                }
                return mTranslatableTFTags;
            }
        }
        private System.Collections.Generic.IEnumerable<MifNode> CollectTranslatables(MifNode root)
        {
            return CollectTranslatables(root, null);
        }
        private System.Collections.Generic.IEnumerable<MifNode> CollectTranslatables(MifNode root, System.Text.RegularExpressions.Regex r)
        {
            System.Collections.Generic.List<MifNode> hits = new System.Collections.Generic.List<MifNode>();
            System.Collections.Generic.List<int> tblIDRefs = new System.Collections.Generic.List<int>();
            foreach (MifNode child in root.ChildNodes)
            {
                if (child.EqualNoCase("Pgf"))
                {
                    System.Collections.Generic.List<MifNode> stuff = new System.Collections.Generic.List<MifNode>();
                    child.CollectChildNodesByTagName("PgfNumFormat", stuff);
                    if (stuff.Count > 0)
                    {
                        hits.AddRange(stuff.Where(p => IsTranslatable(p)));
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
                    if (TranslatableTFTags.Contains(child.Parent.GetChildStringValue("TFTag", string.Empty)))
                    {
                        tblIDRefs.AddRange(CollectATbls(child));

                        System.Collections.Generic.List<MifNode> subs = new System.Collections.Generic.List<MifNode>();
                        child.CollectChildNodesByTagName("ParaLine", subs);

                        if (subs.Count != 0)
                        {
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
                            System.Collections.Generic.List<MifNode> strings = child.CollectStrings();
                            System.Collections.Generic.List<MifNode> validStrings = strings.Where(s => this.IsTranslatable(s)).ToList();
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
                    hits.AddRange(CollectTranslatables(child, r));
                }
            }
            foreach (int tblID in tblIDRefs)
            {
                hits.AddRange(CollectTranslatables(this.Tables[tblID], r));
            }

            return hits;
        }
        private System.Collections.Generic.IEnumerable<int> CollectATbls(MifNode mnode)
        {
            System.Collections.Generic.IList<MifNode> atbls = mnode.CollectDescendantsByTagName("ATbl");
            foreach (MifNode atbl in atbls)
            {
                int atblValue = TELTATRO.CoreKit.Value.GetIntValue(atbl.ValueInUnicode, 0);
                yield return atblValue;
            }
        }
        private string ParseSubflows(TELTATRO.MifKit.MifNode mifnode, out System.Collections.Generic.List<TELTATRO.AppKit.ISubTagToken> subs)
        {
            string processedInnerMif = mifnode.ToRealOuterMif();
            subs = new System.Collections.Generic.List<TELTATRO.AppKit.ISubTagToken>();
            if (!mifnode.EqualNoCase("Marker"))
            {
                return processedInnerMif;
            }
            int markerType = mifnode.GetChildIntValue("MType", 0);
            if (markerType != 2)
            {
                return processedInnerMif;
            }
            TELTATRO.MifKit.MifNode mtext = mifnode.GetChildByTagName("MText");
            //note: whitespace is ignored as a marker, so we need to ensure that the marker value
            // is valid.
            if (mtext == null || string.IsNullOrEmpty(mtext.ValueInUnicode))
            {
                return processedInnerMif;
            }
            string comparisonMif = mtext.ToRealOuterMif();
            int comparisonIndex = processedInnerMif.IndexOf(comparisonMif);
            TELTATRO.TextUtilitiesKit.SubTagToken marker;
            if (!Keywords.TryGetValue(mtext.ValueInUnicode, out marker))
            {
                return processedInnerMif;
            }
            marker.Location = comparisonIndex;
            processedInnerMif = processedInnerMif.Replace(comparisonMif, "<MText `" + marker.Marker + "'>");
            subs.Add(marker);

            return processedInnerMif;
        }
        public override void Restore(XliffFile xliff, TELTATRO.CoreKit.IUrl inFile, TELTATRO.CoreKit.IUrl outFile)
        {
            this.Restore(xliff, inFile, outFile, true, null, null);
        }
        public override void Restore(XliffFile xliff, TELTATRO.CoreKit.IUrl inFile, TELTATRO.CoreKit.IUrl outFile, bool scrambleIfTrial, TELTATRO.CoreKit.IUrl altFormatOutFile, object docWrapper)
        {
            System.Text.StringBuilder mifSource = new System.Text.StringBuilder(TELTATRO.CoreKit.FileSystem.Shared.TryReadStringFromDisk(inFile));
            TELTATRO.MifKit.Parser mifParser = new TELTATRO.MifKit.Parser();
            mifParser.Settings.ExtractImportObjects = false;
            TELTATRO.CoreKit.SeekableTextReader markupReader = new TELTATRO.CoreKit.SeekableTextReader(mifSource.ToString());
            TELTATRO.MifKit.MifDocument mif = new TELTATRO.MifKit.MifDocument();
            mifParser.Parse(markupReader, mif);

            this.SubflowLookup = from unt in xliff.UntranslatableUnits
                                 let stuff = new
                                 {
                                     untranslatable = unt,
                                     subflowContent = this.GetSubflowContent(unt.TranslationContent)
                                 }
                                 select new System.Collections.Generic.KeyValuePair<string, string>(stuff.untranslatable.ID.ToString(), stuff.subflowContent);
            string idfinder = mif.IsUnicodeEnabled ? XliffFile.kIDFormatString.Replace("{0}", @"(\d+)") : @"\?\?\?\?(\d+)\?\?\?";
            System.Text.RegularExpressions.Regex idfinderExp = new System.Text.RegularExpressions.Regex(idfinder);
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
                if (string.IsNullOrEmpty(id))
                {
                    throw new System.Exception("Invalid replacement string found in the skeleton file");
                }
                TranslationUnit unit = xliff.TranslationUnits.Where(u => u.ID == id).FirstOrDefault();
                hit.Node.InnerMif = this.GetReplacementString(xliff, unit, scrambleIfTrial);
            }
            mif.SaveToDisk(outFile, inFile.RemoveExtension());
        }
        internal override TELTATRO.CoreKit.IUrl PostProcess(TELTATRO.CoreKit.IUrl restoredFile, string targetLanguage)
        {
            if (IsComplexScript(targetLanguage))
            {
                string targetFontName;
                if (!TELTATRO.AppKit.GraphicsHelper.TryGetAsianFontName(out targetFontName, targetLanguage))
                {
                    throw new System.ApplicationException();
                }
                string sourceFontName;
                if (!IsComplexScript(this.SourceLanguage) || !TELTATRO.AppKit.GraphicsHelper.TryGetAsianFontName(out sourceFontName, this.SourceLanguage))
                {
                    sourceFontName = null;
                }

                if (!targetFontName.Equals(sourceFontName))
                {
                    TELTATRO.MifKit.MifDocument mif = new TELTATRO.MifKit.MifDocument();
                    TELTATRO.MifKit.Parser parser = new TELTATRO.MifKit.Parser();
                    parser.Settings.ExtractImportObjects = false;
                    parser.Parse(restoredFile, mif);
                    System.Collections.Generic.IEnumerable<MifNode> parralines = from a in from para in CollectTranslatables(mif.RootNode)
                                                                                      from pline in para.ChildNodes
                                                                                      select new
                                                                                      {
                                                                                          para,
                                                                                          pline
                                                                                      }
                                                                                  where a.pline.EqualNoCase("ParaLine")
                                                                                  select a.pline;
                    foreach (MifNode parraline in parralines)
                    {
                        this.PostProcessParaLine(parraline, targetFontName);
                    }
                    mif.Save(restoredFile);
                    return restoredFile;
                }
            }
            return base.PostProcess(restoredFile, targetLanguage);
        }

        protected override System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString>> GetSkeletonStrings()
        {
            System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString>> result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString>>();
            TELTATRO.MifKit.MifDocument mif = new TELTATRO.MifKit.MifDocument();
            TELTATRO.MifKit.Parser mifParser = new TELTATRO.MifKit.Parser();
            mifParser.Settings.ExtractImportObjects = false;
            mifParser.Parse(this.Original, mif);

            this.FormatterRegex = this.ComputeFormatterRegex(mif);

            {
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
                                Keyword = TELTATRO.MifKit.MifCharCodeConverter.ToUnicodeString(x.mtext.ValueInUnicode, TELTATRO.MifKit.MifCharSet.Unicode),
                                MText = x.mtext,
                                Marker = x.marker,
                                Ctype = x.ctype
                            };
                foreach (var hit in hits)
                {
                    if (!this.Keywords.ContainsKey(hit.Keyword))
                    {
                        string outergarb = hit.Marker.ToRealOuterMif();
                        string innergarb = hit.MText.ToRealOuterMif();
                        int markerIndex = outergarb.IndexOf(innergarb);
                        TELTATRO.TextUtilitiesKit.SubTagToken marker = new TELTATRO.TextUtilitiesKit.SubTagToken(markerIndex, hit.Keyword, hit.Ctype, "mif", hit.MText.Name, this.Keywords.Count + 1);
                        marker.Xid = (result.Count + 1).ToString();
                        TELTATRO.TextUtilitiesKit.TokenizedString ts = new TELTATRO.TextUtilitiesKit.TokenizedString(hit.Keyword);
                        result.Add(new System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString>(hit.Ctype, ts));
                        this.Keywords[hit.Keyword] = marker;
                    }
                }
            }
            this.TranslatabilityStartpoint = result.Count;
            {
                System.Collections.Generic.IEnumerable<TELTATRO.MifKit.MifNode> translatables = this.CollectTranslatables(mif.RootNode);
                string type = string.Empty;
                System.Collections.Generic.Dictionary<MifNode, MifNode> trash = new System.Collections.Generic.Dictionary<MifNode, MifNode>();
                foreach (MifNode el in translatables)
                {
                    TELTATRO.AppKit.ITokenizedString tok = TELTATRO.TextUtilitiesKit.TokenizedString.Empty;
                    int id = (result.Count + 1);
                    if (el.Name.StartsWith("Para"))
                    {
                        foreach (System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString> r in ExtractPara(el, result, trash))
                        {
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
                        tok = this.TokenizePgfNumFormat(id, el, out type);
                        if (tok.IsEmpty || this.IsIgnorable(tok))
                        {
                            continue;
                        }
                    }
                    result.Add(new System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString>(type, tok));
                }
                // This is here, and not in the foreach(el in translatables), because of a bug
                // where each paraline would be detached after the first pass. Don't move unless you want heisenbugs.
                foreach (System.Collections.Generic.KeyValuePair<TELTATRO.MifKit.MifNode, TELTATRO.MifKit.MifNode> pair in trash)
                {
                    pair.Key.DetachChildrenAfter(pair.Value);
                }

                mif.Save(base.Skeleton);
                return result;
            }
        }
        private System.Text.RegularExpressions.Regex ComputeFormatterRegex(TELTATRO.MifKit.MifDocument mif)
        {
            System.Text.StringBuilder gpsSb = new System.Text.StringBuilder(@"<(?<tagContent>(?<tagName>\$|/|[A-Za-z][+=]");
            MifNode fontCatalog = mif.AquireFontCatalog();
            System.Collections.Generic.IList<MifNode> FTags = fontCatalog.CollectDescendantsByTagName("FTag");
            foreach (MifNode fTag in FTags)
            {
                gpsSb.AppendFormat("|{0}", System.Text.RegularExpressions.Regex.Escape(fTag.ValueInUnicode));
            }
            gpsSb.Append(@"|Default|[hH]ypertext|HeaderBold|XREF|URL|[sS]u(per|b)script|"
                + @"[dD]ingbat|z\w+|[sS]ymbol|[jJ]ump x-ref|[uU]nderline|[sS]mall [cC]aps|[bB]old|DC-Red)[^>]*)>");
            return new System.Text.RegularExpressions.Regex(gpsSb.ToString());
        }

        private TELTATRO.AppKit.ITokenizedString TokenizeDef(int id, TELTATRO.MifKit.MifNode node, out string type)
        {
            System.Text.StringBuilder inner = new System.Text.StringBuilder();
            System.Collections.Generic.List<TELTATRO.AppKit.ITagToken> tags = new System.Collections.Generic.List<TELTATRO.AppKit.ITagToken>();
            System.Text.RegularExpressions.Regex separator = new System.Text.RegularExpressions.Regex(string.Format(@"(?<whitespace>(?<=\>)\s+(?=\<))|{0}", this.FormatterRegex.ToString()));
            string srcStr = separator.Replace(node.ValueInUnicode, m =>
            {
                string whitespace = m.Groups["whitespace"].Value;

                if (!string.IsNullOrEmpty(whitespace))
                {
                    TELTATRO.TextUtilitiesKit.TagToken plainWs = new TELTATRO.TextUtilitiesKit.TagToken(
                        m.Index,
                        "\u00a0",
                        string.Format("x-mif-{0}-whitespace", node.Name.ToLower()),
                        "Whitespace",
                        TELTATRO.AppKit.TagType.Isolated,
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
                csstype = string.Format("x-mif-{0}", markType.ToLower());

                TELTATRO.TextUtilitiesKit.TagToken x = new TELTATRO.TextUtilitiesKit.TagToken(
                    m.Index,
                    m.Value,
                    csstype,
                    markType,
                    TELTATRO.AppKit.TagType.Start,
                    tags.Count + 1);

                tags.Add(x);
                return x.Marker;
            });

            inner.Append(TELTATRO.MifKit.MifCharCodeConverter.ToUnicodeString(srcStr, TELTATRO.MifKit.MifCharSet.ASCII));

            string eyedee = node.Name;
            string xmlText = TELTATRO.XmlKit.XmlNodeCreator.ToXmlText(inner.ToString());
            TELTATRO.TextUtilitiesKit.MifTokenizedString result = new TELTATRO.TextUtilitiesKit.MifTokenizedString(eyedee, xmlText, tags);
            type = result.XliffType;

            if (result.IsEmpty || this.IsIgnorable(result))
            {
                return TELTATRO.TextUtilitiesKit.TokenizedString.Empty;
            }
            node.InnerMif = TranslationUnit.StringFromID(id);

            return result;
        }
        private bool IsIgnorable(TELTATRO.AppKit.ITokenizedString ts)
        {
            return IsIgnorableString(ts.ComparisonString);
        }
        private bool IsIgnorableString(string s)
        {
            System.Text.RegularExpressions.Regex rxWords = new System.Text.RegularExpressions.Regex(@"\w");
            string cleanString = TELTATRO.TextUtilitiesKit.TagHelpers.StripTokenMarkers(s);
            return !rxWords.IsMatch(cleanString);
        }
        protected bool IsTranslatable(TELTATRO.MifKit.MifNode node)
        {
            if (string.IsNullOrEmpty(node.ValueInUnicode))
            {
                return false;
            }
            System.Text.RegularExpressions.Regex rxWords;
            string stringWithoutEscapeChars;
            switch (node.Name)
            {
                case "String":
                case "VariableDef":
                case "XRefDef":
                case "PgfNumString":
                    break;
                case "PgfNumFormat":
                    rxWords = new System.Text.RegularExpressions.Regex(@"(?<![<])\w(?![>:])"); // if there's a word char, with no preceeding as well as immediately preceeding '<', and no following chars of '>' or ':'
                    stringWithoutEscapeChars = System.Text.RegularExpressions.Regex.Unescape(node.ValueInUnicode);
                    return rxWords.IsMatch(stringWithoutEscapeChars);
                default:
                    return false;
            }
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
        private void PostProcessParaLine(MifNode paraline, string fontname)
        {
            MifNode mifString = paraline.GetChildByTagName("String");
            if (mifString == null)
            {
                return;
            }
            int beginIndex = mifString.ComputeChildIndex();
            MifNode lastPreviousChild = beginIndex == 0 ? null : paraline.ChildNodes[beginIndex - 1];
            System.Collections.Generic.IEnumerable<MifNode> children = paraline.DetachChildrenAfter(lastPreviousChild);
            MifNode fontStart = paraline.AppendFont("");
            fontStart.AddChild("FFamily", fontname);
            foreach (MifNode child in children)
            {
                paraline.AddChild(child);
            }
            fontStart = paraline.AppendFont("");
            MifNode fontEnd = paraline.AppendFont("");
        }
        private TELTATRO.AppKit.ITokenizedString CutOffAggregator(int id, MifNode aggregator, System.Collections.Generic.IDictionary<MifNode, MifNode> trash, out string type)
        {
            TELTATRO.AppKit.ITokenizedString tok = this.TokenizeMif(id, aggregator, out type);
            if (tok.IsEmpty)
            {
                return TELTATRO.TextUtilitiesKit.TokenizedString.Empty;
            }
            trash[aggregator.Parent] = aggregator;
            return tok;
        }

        private System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString>> ExtractPara(MifNode para, System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString>> holder, System.Collections.Generic.IDictionary<MifNode, MifNode> trash)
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
                            TELTATRO.AppKit.ITokenizedString hardCase = this.TokenizeMif(holder.Count + 1, child, out type);
                            yield return new System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString>(type, hardCase);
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
                        foreach (MifNode newGuy in child.ChildNodes)
                        {
                            aggregator.AddChild(newGuy);
                        }
                        if (this.HasHardReturn(child))
                        {
                            string type;
                            TELTATRO.AppKit.ITokenizedString miftok = this.CutOffAggregator(holder.Count + 1, aggregator, trash, out type);
                            yield return new System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString>(type, miftok);
                            aggregator = null;
                        }
                    }
                }
            }
            if (aggregator != null)
            {
                string type2;
                TELTATRO.AppKit.ITokenizedString tok = this.CutOffAggregator(holder.Count + 1, aggregator, trash, out type2);
                yield return new System.Collections.Generic.KeyValuePair<string, TELTATRO.AppKit.ITokenizedString>(type2, tok);
            }
        }

        private bool HasHardReturn(MifNode node)
        {
            MifNode lastChild = node.ChildNodes.LastNode;
            if (lastChild == null)
            {
                return false;
            }
            return lastChild.EqualNoCase("Char") && lastChild.ValueInUnicode == "HardReturn";
        }
        private System.Collections.Generic.IEnumerable<MifNode> GetNodesToRestore(MifNode root, System.Text.RegularExpressions.Regex idfinder)
        {
            System.Collections.Generic.List<MifNode> result = new System.Collections.Generic.List<MifNode>();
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
        private System.Collections.Generic.IEnumerable<MifNode> DetermineNodesToScan(MifNode miffy)
        {
            System.Collections.Generic.List<MifNode> scanNodes = new System.Collections.Generic.List<MifNode>();
            if (miffy.ChildNodes.Count == 0)
            {
                scanNodes.Add(miffy);
            }
            else
            {
                System.Collections.Generic.List<MifNode> allStrings = miffy.CollectStrings();
                System.Collections.Generic.List<MifNode> strings = (from str in allStrings
                                                                    let olderBrother = str.GetPreviousSibling()
                                                                    where olderBrother == null || !olderBrother.EqualNoCase("String")
                                                                    select str).ToList<MifNode>();
                if (strings.Count > 0)
                {
                    this.ConsolidateStrings(miffy, strings);
                    if (strings.Count > 1)
                    {
                        scanNodes.AddRange(miffy.ChildNodes);
                    }
                    else
                    {
                        scanNodes.Add(strings[0]);
                    }
                }
            }
            return scanNodes;
        }
        private void ConsolidateStrings(MifNode miffy, System.Collections.Generic.IList<MifNode> firstStrings)
        {
            MifNode futurebuddy;
            foreach (MifNode str in firstStrings)
            {
                futurebuddy = str.GetNextSibling();
                while (futurebuddy != null && futurebuddy.EqualNoCase("String"))
                {
                    str.ValueInUnicode += futurebuddy.ValueInUnicode;
                    miffy.RemoveChild(futurebuddy);
                    futurebuddy = str.GetNextSibling();
                }
            }
        }
        private TELTATRO.AppKit.ITokenizedString TokenizeMif(int id, MifNode node, out string type)
        {
            System.Text.RegularExpressions.MatchEvaluator subflowHandler = null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool sawars = false;
            System.Collections.Generic.List<TELTATRO.AppKit.ITagToken> tags = new System.Collections.Generic.List<TELTATRO.AppKit.ITagToken>();
            System.Collections.Generic.List<MifNode> scanNodes = this.DetermineNodesToScan(node).ToList();
            if (scanNodes.Count == 1)
            {
                node = scanNodes[0];
            }
            for (int i = 0; i < scanNodes.Count; ++i)
            {
                MifNode cur = scanNodes[i];
                if (i > 0 && i < scanNodes.Count - 1)
                { // if it ain't first or last
                    if (sb.Length > 0 && TELTATRO.TextUtilitiesKit.TagHelpers.TokenRegex.IsMatch(sb[sb.Length - 1].ToString())// AND the previous character was window dressing
                        && cur.EqualNoCase("String") // AND the current node is a joe mif string
                        && string.IsNullOrEmpty(cur.ValueInUnicode.Trim()))// AND it CONSISTS solely of whitespace
                    {
                        MifNode previous = scanNodes[i - 1];
                        MifNode next = scanNodes[i + 1];
                        TELTATRO.AppKit.ITagToken marker = this.GenerateInedibleWhitespace(sb.Length, tags.Count + 1, previous, cur, next);
                        if (marker != null)
                        {
                            sb.Append(marker.Marker);
                            tags.Add(marker);
                            continue;
                        }
                    }
                }
                if (cur.EqualNoCase("Char") && cur.Value != "Tab")
                {
                    if (cur.Value == "SoftHyphen")
                    {
                        continue;
                    }
                    else if (cur.Value == "HardReturn")
                    {
                        break;
                    }
                    string lookup = TELTATRO.MifKit.MifCharCodeConverter.LookupMifChar(cur.Value);
                    if (lookup != null)
                    {
                        string unicodeish = TELTATRO.MifKit.MifCharCodeConverter.ToUnicodeString(lookup, TELTATRO.MifKit.MifCharSet.ASCII);
                        if (string.IsNullOrEmpty(unicodeish.Trim()))
                        {
                            if (!sawars)
                            {
                                TELTATRO.TextUtilitiesKit.TagToken x = new TELTATRO.TextUtilitiesKit.TagToken(
                                    sb.Length,
                                    cur.ToRealOuterMif(),
                                    "x-mif-char",
                                    cur.Name,
                                    TELTATRO.AppKit.TagType.Isolated,
                                    tags.Count + 1);

                                tags.Add(x);
                                sb.Append(x.Marker);
                                continue;
                            }
                        }
                        else //it's real-world visible text
                        {
                            sawars = true;
                        }
                        sb.Append(unicodeish);
                    }
                }
                else if (cur.Name.EndsWith("String") || cur.EqualNoCase("MText"))//typically a mif string, but a marker mtext can be recursive in rather surprising ways...i.e. naked xref markers
                {
                    System.Text.RegularExpressions.Regex rxTags = this.FormatterRegex;
                    string processedInnerMif = cur.ValueInUnicode;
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

                            TELTATRO.TextUtilitiesKit.TagToken x = new TELTATRO.TextUtilitiesKit.TagToken(
                                sb.Length + m.Index,
                                m.Value,
                                csstype,
                                markType,
                                TELTATRO.AppKit.TagType.Start,
                                tags.Count + 1);
                            tags.Add(x);
                            return x.Marker;
                        });
                    }

                    string clean = rxTags.Replace(processedInnerMif, subflowHandler);
                    if (!this.IsIgnorableString(clean))
                    {
                        sawars = true;
                    }
                    if (cur.EqualNoCase("PgfNumString"))
                    {
                        sb.Append(TELTATRO.MifKit.MifCharCodeConverter.ToUnicodeString(clean, TELTATRO.MifKit.MifCharSet.ASCII));
                    }
                    else
                    {
                        sb.Append(clean);
                    }
                }
                else
                {
                    System.Collections.Generic.List<TELTATRO.AppKit.ISubTagToken> subflows;
                    string subStr = this.ParseSubflows(cur, out subflows);
                    subStr = TELTATRO.MifKit.MifCharCodeConverter.ToUnicodeString(subStr, TELTATRO.MifKit.MifCharSet.ASCII, true);
                    TELTATRO.TextUtilitiesKit.TagToken x = new TELTATRO.TextUtilitiesKit.TagToken(
                        sb.Length,
                        subStr,
                        string.Format("x-mif-{0}", cur.Name.ToLower()),
                        cur.Name,
                        TELTATRO.AppKit.TagType.Isolated,
                        tags.Count + 1);
                    x.Subflows = subflows;
                    tags.Add(x);
                    sb.Append(x.Marker);
                    sawars = false;
                }
            }
            string eyedee = node.Name;
            string xmlText = TELTATRO.XmlKit.XmlNodeCreator.ToXmlText(sb.ToString());
            TELTATRO.TextUtilitiesKit.MifTokenizedString result = new TELTATRO.TextUtilitiesKit.MifTokenizedString(eyedee, xmlText, tags);
            type = result.XliffType;

            if (result.IsEmpty || this.IsIgnorable(result))
            {
                return TELTATRO.TextUtilitiesKit.TokenizedString.Empty;
            }
            if (eyedee == "MText")
            {
                return result;
            }
            node.InnerMif = TranslationUnit.StringFromID(id);
            return result;
        }
        private TELTATRO.AppKit.ITagToken GenerateInedibleWhitespace(int loc, int id, MifNode previous, MifNode relevantNode, MifNode next)
        {
            return new TELTATRO.TextUtilitiesKit.TagToken(
                loc,
                relevantNode.ToRealOuterMif(),
                "x-mif-whitespace", "Whitespace",
                TELTATRO.AppKit.TagType.Isolated,
                id);
        }
        private TELTATRO.AppKit.ITokenizedString TokenizePgfNumFormat(int id, MifNode mn, out string type)
        {
            System.Text.RegularExpressions.Regex rxTags = new System.Text.RegularExpressions.Regex(string.Format(@"(?<tab>\t)|(?<goofy>^[A-Z]:|\<[a-z\s](=[0-9]*)?\+?\>)|(?<whitespace>(?<=\>)\s+(?=\<))|{0}", this.FormatterRegex.ToString()));
            System.Collections.Generic.List<TELTATRO.AppKit.ITagToken> tags = new System.Collections.Generic.List<TELTATRO.AppKit.ITagToken>();
            string clean = rxTags.Replace(System.Text.RegularExpressions.Regex.Unescape(mn.ValueInUnicode), m =>
            {
                string goofy = m.Groups["goofy"].Value;
                if (!string.IsNullOrEmpty(goofy))
                {
                    string markType = m.Index == 0 ? "Prefix" : "Counter";
                    string csstype = string.Format("x-mif-{0}-{1}", mn.Name.ToLower(), markType.ToLower());
                    TELTATRO.TextUtilitiesKit.TagToken goofyGarb = new TELTATRO.TextUtilitiesKit.TagToken(
                    m.Index,
                    m.Value,
                    csstype,
                    markType,
                    TELTATRO.AppKit.TagType.Start,
                    tags.Count + 1);
                    tags.Add(goofyGarb);
                    return goofyGarb.Marker;
                }
                string whitespace = m.Groups["whitespace"].Value;
                if (!string.IsNullOrEmpty(whitespace))
                {
                    TELTATRO.TextUtilitiesKit.TagToken plainWs = new TELTATRO.TextUtilitiesKit.TagToken(
                        m.Index,
                        "\u00a0",
                        "x-mif-whitespace",
                        "Whitespace",
                        TELTATRO.AppKit.TagType.Isolated,
                        tags.Count + 1);

                    tags.Add(plainWs);
                    return plainWs.Marker;
                }
                string tab = m.Groups["tab"].Value;
                if (!string.IsNullOrEmpty(tab))
                {
                    TELTATRO.TextUtilitiesKit.TagToken plainWs = new TELTATRO.TextUtilitiesKit.TagToken(
                        m.Index,
                        "\u00a0",
                        "x-mif-tab",
                        "Tab",
                        TELTATRO.AppKit.TagType.Isolated,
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

                TELTATRO.TextUtilitiesKit.TagToken x = new TELTATRO.TextUtilitiesKit.TagToken(
                    m.Index,
                    m.Value,
                    csstype2,
                    markType2,
                    TELTATRO.AppKit.TagType.Start,
                    tags.Count + 1);

                tags.Add(x);
                return x.Marker;
            });
            TELTATRO.TextUtilitiesKit.MifTokenizedString result = new TELTATRO.TextUtilitiesKit.MifTokenizedString(mn.Name, TELTATRO.MifKit.MifCharCodeConverter.ToUnicodeString(clean, TELTATRO.MifKit.MifCharSet.ASCII), tags);
            type = result.XliffType;
            if (result.IsEmpty)
            {
                return TELTATRO.TextUtilitiesKit.TokenizedString.Empty;
            }
            mn.InnerMif = TranslationUnit.StringFromID(id);
            return result;
        }

        protected override System.Collections.Generic.IEnumerable<TELTATRO.AppKit.ITokenizedString> PerformSplit(string type, TELTATRO.AppKit.ITokenizedString input)
        {
            if (this.Keywords.ContainsKey(input.DisplayString))
            {
                TELTATRO.CoreKit.StringList list = new TELTATRO.CoreKit.StringList(input.DisplayString, ';');
                foreach (string content in list)
                {
                    yield return new TELTATRO.TextUtilitiesKit.TokenizedString(content);
                }
            }
            else
            {
                foreach (TELTATRO.AppKit.ITokenizedString tok in base.PerformSplit(type, input))
                {
                    yield return tok;
                }
            }
        }
        protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
        {
            return this.GetReplacementString(xlf, unit, true);
        }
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
                    TELTATRO.XmlKit.XmlNodeCreator xnc = TELTATRO.XmlKit.XmlNodeCreator.SafeCreate("bob");
                    xnc.AppendInnerXml(value);
                    value = xnc.Node.InnerText;

                    if (TELTATRO.CoreKit.GlobalVariables.InTrial && !this.SourceRestorationMode && scrambleIfTrial)
                    {
                        value = TELTATRO.TextUtilitiesKit.TagHelpers.Scramble(value, 0, 4);
                    }
                    break;
                default:
                    value = tc.GetSpacedString(this.SubflowLookup, TELTATRO.CoreKit.GlobalVariables.InTrial && !this.SourceRestorationMode && scrambleIfTrial);
                    break;
            }
            return value;
        }
        protected override string GetSubflowContent(TranslatableContent translatableContent)
        {
            TELTATRO.CoreKit.StringList content = new TELTATRO.CoreKit.StringList(';');
            content.AddRange(translatableContent.Select(seg => seg.DisplayString));
            return content.ToString();
        }
    }
}
