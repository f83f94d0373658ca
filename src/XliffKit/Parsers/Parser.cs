/*
 * Turns a source file into translation units and back again. GetParserForFile picks a subclass by
 * file extension. Extract sets Original and Skeleton and calls GetSkeletonStrings, which pulls
 * (restype, text) pairs out of the file and writes a skeleton with each pulled string replaced by
 * a numbered placeholder. Extract then segments each string into a TranslationUnit numbered by its
 * position. Restore reads that skeleton line by line and swaps each placeholder for the matching
 * unit's translation, and subclasses reshape any step by overriding the virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Web;

using TELTATRO.XmlKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.MsWordInteropKit;

namespace TELTATRO.XliffKit
{
    public abstract class Parser
    {
        // ########################################################################
        #region Extraction

        /// <summary>
        /// Splits the embedded content of the skeleton file into a collection of TranslationUnits
        /// </summary>
        public virtual IEnumerable<TranslationUnit> Extract(IUrl original, IUrl skeleton)
        {
            // Stored here because GetSkeletonStrings and its helpers read them; this replaces the
            // Original that the constructor set.
            Original = original;
            Skeleton = skeleton;

            IList<TranslationUnit> translationUnits = new List<TranslationUnit>();

            foreach (var kv in GetSkeletonStrings())
            {
                string restype = kv.Key;
                ITokenizedString source = kv.Value;
                // IDs are 1-based positions in the order GetSkeletonStrings returns them, which is
                // how the skeleton placeholders are numbered, so the two sequences must stay in
                // step.
                TranslationUnit translationUnit = new TranslationUnit((translationUnits.Count + 1).ToString());
                translationUnit.Restype = restype;

                // The ID is read as an int with int.MaxValue as the fallback, so a unit is locked
                // only when its number is at or below TranslatabilityStartpoint.
                if (Value.GetIntValue(translationUnit.ID, int.MaxValue) <= TranslatabilityStartpoint)
                {
                    translationUnit.CanTranslate = false;
                }

                {
                    translationUnit.Source = new SourceTranslatableContent(source);
                    translationUnit.SegSource = new TranslatableContent(ContentElementType.SegSource);
                    translationUnit.Target = new TranslatableContent(ContentElementType.Target);
                    translationUnit.Target.State = TargetState.NeedsTranslation;

                    // For multiple segment results, make sure to keep the state in sync between SegSource and Target
                    // (Good example of this is the js web page in the WebWorksApp6.5 test project).
                    int segmentIndex = 0;

                    // Rtf preconversions...
                    if (source.DisplayString.StartsWith(@"{\rtf"))
                    {
                        // Convert to html first,
                        ControlsKit.RtfConverter converter = new ControlsKit.RtfConverter();
                        // RTF source is converted to HTML and tokenized again as tagged text, so
                        // the Untranslatables patterns apply to it as they do to any markup
                        // source.
                        string html = converter.RtfToHtml(source.TaggedString);
                        // Clean up entities,
                        string cleanHtml = CleanupEntities(html);
                        // And tokenize the string as html.
                        source = TokenizedString.CreateFromTagged(cleanHtml, Untranslatables);
                    }

                    // Three passes here:
                    // 1) Pass in the aforementioned scenario when the source strating with markup should be segmented so that seg 1 has the initial markup attached to it.
                    // 2) Pass to segment the source string, ignoring any initial markup.
                    // 3) Pass to add back the initial markup to the first segment.
                    bool hasInitialMarkup = false;

                    // Seg 1: Not appended with initial markup... (this is the pass to segment the source string, ignoring any initial markup).
                    foreach (ITokenizedString tstr in PerformSplit(source))
                    {
                        // Whitespace-only pieces hold only markup or spacing and are merged into a
                        // neighbouring segment instead of becoming their own. Trace: pieces "<b>"
                        // (blank), "Hi." and " Bye." give segment 1 = "<b>Hi." and segment 2 = "
                        // Bye.".
                        if (tstr.DisplayString.Trim().Length == 0)
                        {
                            if (segmentIndex <= 0)
                            {
                                // This is pass 1: initial markup should be appended.
                                translationUnit.SegSource[segmentIndex] = new Segment(segmentIndex + 1, tstr, restype);
                                // Target receives a clone rather than the same piece, so SegSource
                                // and Target hold separate objects with matching segment numbers.
                                translationUnit.Target[segmentIndex] = new Segment(segmentIndex + 1, tstr.Clone() as ITokenizedString, restype);
                                hasInitialMarkup = true;
                            }
                            else
                            {
                                // Not pass 1: Initial markup already in the first segment, so just append to that segment.
                                translationUnit.SegSource[segmentIndex - 1].TokenizedString.Append(tstr);
                                // A blank piece that follows real text joins the previous segment,
                                // so trailing markup or spacing stays with the sentence before it.
                                translationUnit.Target[segmentIndex - 1].TokenizedString.Append(tstr.Clone() as ITokenizedString);
                            }
                        }
                        else if (hasInitialMarkup)
                        {
                            // This is pass 3: add initial markup back to the first segment.
                            translationUnit.SegSource[segmentIndex].TokenizedString.Append(tstr);
                            translationUnit.Target[segmentIndex].TokenizedString.Append(tstr.Clone() as ITokenizedString);
                            // The index moves on only after real text has joined the leading
                            // markup, so that markup and the first sentence share segment 1.
                            ++segmentIndex;
                            hasInitialMarkup = false;
                        }
                        else
                        {
                            // This is pass 2: normal use-case:
                            translationUnit.SegSource[segmentIndex] = new Segment(segmentIndex + 1, tstr, restype);
                            translationUnit.Target[segmentIndex] = new Segment(segmentIndex + 1, tstr.Clone() as ITokenizedString, restype);
                            ++segmentIndex;
                        }
                    }
                }

                // Every pair from GetSkeletonStrings yields one unit, which keeps unit positions
                // aligned with the placeholder numbers.
                translationUnits.Add(translationUnit);
            }

            return translationUnits;
        }

        /// <summary>
        /// Corrects the remaining mangling of XHTML missed by RtfConverter.RtfToHtml().
        /// </summary>
        string CleanupEntities(string html)
        {
            // Cleanup entities if applicable
            Regex entityFinder = new Regex("&[^#]+;", RegexOptions.Compiled);
            // The pattern matches named entities such as &amp; but not numeric ones that start
            // with &#. When no named entity is present, the HTML is returned untouched and the
            // HTML parse is skipped.
            if (!entityFinder.IsMatch(html))
            {
                return html;
            }

            // Assume body of document is xhtml from converter...
            // so make it valid xhml document, or the parser/docwrapper won't treat it as such...
            string fixedDoc = string.Format("<html><body>{0}</body></html>", html);

            // Use html parser for broken and converted preposterous entities, such as 8226 to #8226...
            HtmlKit.HtmlDocument htmlDoc = new HtmlKit.HtmlDocument();
            // The converter output is wrapped as a full document and passed through the HTML
            // parser and the XML conversion. Only the body's inner XML is returned, so the wrapper
            // elements do not appear in the result.
            htmlDoc.Load(Skeleton.ToExtension("BOGUS"), fixedDoc);

            XmlDocument xhtml = htmlDoc.ToXmlDocument();
            XmlNode body = XmlNodeWrapper.LookupChild(xhtml.DocumentElement, "body");
            return body.InnerXml;
        }

        /// <summary>
        /// Runs after the original is loaded and before it is cloned, so any change made here
        /// reaches both the saved skeleton and the copy that text is read from.
        /// </summary>
        protected virtual XmlDocument PreProcess(XmlDocument doc)
        {
            // Let the subclass manipulate the document
            return doc;
        }

        /// <summary>
        /// Works on two copies of the document. Nodes from doc receive placeholders and are saved
        /// as the skeleton, while the matching nodes from otherDoc are only read, so text read
        /// later never includes a placeholder already written into an ancestor. Both lists come
        /// from the same XPath on identical trees, so index i refers to the same node in each.
        /// </summary>
        protected virtual IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
        {
            IList<KeyValuePair<string, ITokenizedString>> results = new List<KeyValuePair<string, ITokenizedString>>();
            XmlDocument doc = new XmlDocument();
            XmlDocumentWrapper.Load(doc, Original);

            doc = PreProcess(doc);
            XmlDocument otherDoc = doc.CloneNode(true) as XmlDocument;

            IList<XmlNode> nodes = NodesForExtraction(doc);
            IList<XmlNode> extractionNodes = NodesForExtraction(otherDoc);

            // Strings with no letter, digit or underscore, such as "..." or "--", are not
            // extracted.
            Regex capableOfTranslationRx = new Regex(@"\w");

            for (int i = 0; i < nodes.Count; ++i)
            {
                XmlNode extractedNode = extractionNodes[i];
                string extractedNodePath = XPathHelpers.XPath(extractedNode, NamespaceManager);

                // Collapses a chain of selected nodes that are nested in each other and have
                // identical text onto the innermost one. For <p><span>Hi</span></p> with both
                // nodes selected, the span's path starts with the p's path and both texts are
                // "Hi", so i jumps to the span and the p is not extracted on its own. The loop
                // stops at the first node that is outside the path or has different text.
                for (int j = i + 1; j < nodes.Count; ++j)
                {
                    XmlNode innerNode = extractionNodes[j];
                    string innerNodePath = XPathHelpers.XPath(innerNode, NamespaceManager);

                    if (!innerNodePath.StartsWith(extractedNodePath) ||
                        !extractedNode.InnerText.Equals(innerNode.InnerText))
                    {
                        break;
                    }

                    i = j;

                    extractedNode = innerNode;
                    extractedNodePath = innerNodePath;
                }

                if (string.IsNullOrEmpty(extractedNode.InnerText.Trim()))
                {
                    continue;
                }

                string relevantText = this.GetRelevantText(extractedNode);

                // Text that begins like an RTF document is tokenized by the RTF reader. Anything
                // else is read as tagged XML with the subclass's untranslatable patterns.
                bool isRtf = relevantText.StartsWith(@"{\rtf");
                ITokenizedString tstring;

                if (isRtf)
                {
                    // TokenizedTextIsRtfEncoded
                    tstring = TokenizedString.CreateFromRtf(relevantText);
                }
                else
                {
                    //TokenizedTextIsXMLEncoded
                    tstring = TokenizedString.CreateFromTagged(relevantText, Untranslatables);
                }

                if (!tstring.IsEmpty && capableOfTranslationRx.IsMatch(tstring.DisplayString))
                {
                    ITokenizedString oldTstring = tstring.Clone() as ITokenizedString;
                    // Leading and trailing empty tokens are detached so that Meat holds only the
                    // translatable core, while oldTstring keeps the full version for rebuilding
                    // the node.
                    tstring.DetachEmptyTokenPrefix();
                    tstring.DetachEmptyTokenSuffix();
                    ITokenizedString trimmedTstring = tstring.Meat;

                    // Don't add strings that contain nothing...
                    // For why, see CSS 'font-family' that still after processing out the family-name(s), has default named portions
                    if (!trimmedTstring.IsEmpty && !string.IsNullOrEmpty(trimmedTstring.DisplayString.Trim()))
                    {
                        // Special case where textFragment type nodes need to be replaced without markup surrounding
                        // NOTE: using a default for this which seems to work fine in this case
                        string replacementString;
                        // Attribute values carry no markup, so their match uses the display text;
                        // elements use the tagged form.
                        if (extractedNode.NodeType == XmlNodeType.Attribute)
                        {
                            replacementString = trimmedTstring.DisplayString;
                        }
                        else
                        {
                            replacementString = trimmedTstring.TaggedString;
                        }

                        string restype = this.RestypeForNode(extractedNode);

                        results.Add(new KeyValuePair<string, ITokenizedString>(restype, trimmedTstring));

                        // The placeholder number is results.Count after the add, so the nth
                        // extracted string gets id n, the same number Extract gives its unit.
                        string idString = TranslationUnit.StringFromID(results.Count);

                        // The write goes to the node in doc rather than in the read-only copy,
                        // because doc is the tree that is saved as the skeleton.
                        XmlNode replacedNode = nodes[i];
                        // When the core equals the whole relevant text, the node's content is
                        // replaced outright by the placeholder.
                        if (relevantText == replacementString)
                        // If the entire image text is extractable ...
                        {
                            // Then set the id to the entire InnerXml
                            replacedNode.InnerXml = idString;
                        }
                        else
                        // Seaparate out any trailing or leading bits
                        {
                            // Otherwise the core is replaced in place, keeping leading and
                            // trailing markup. The replacement goes through oldTstring's
                            // ReplaceText when its comparison form contains the core's display
                            // text; if not, through a plain string replace in the relevant text;
                            // and as a last resort by swapping oldTstring's meat.
                            if (!oldTstring.ComparisonString.Contains(trimmedTstring.DisplayString))
                            {
                                if (!relevantText.Contains(trimmedTstring.TaggedString))
                                {
                                    // This case happens only when extracting from inside a comment:
                                    replacedNode.InnerXml = oldTstring.ReplaceMeat(TokenizedString.Create(idString)).TaggedString;
                                }
                                else
                                {
                                    // This case happens in many instances including tool tips & quick help in mcproj XMLs (Mimic, CSS and Patterns):
                                    replacedNode.InnerXml = relevantText.Replace(trimmedTstring.TaggedString, idString);
                                }
                            }
                            else
                            {
                                // Any string that doesn't start with an element but is embedded between other elements
                                replacedNode.InnerXml = oldTstring.ReplaceText(replacementString, idString).TaggedString;
                            }
                        }
                    }
                }
            }

            // Persist the stripped out xml for skeleton use on restore
            XmlDocumentWrapper.Save(doc, Skeleton);

            return results;
        }

        /// <summary>
        /// Uses the shared splitter for the source language; subclasses override this to segment
        /// differently.
        /// </summary>
        protected virtual IEnumerable<ITokenizedString> PerformSplit(ITokenizedString input)
        {
            SegmentSplitter splitter = SegmentSplitter.GetShared(SourceLanguage);
            return splitter.Split(input);
        }

        protected virtual string CapitalizeForDisplay(string str)
        {
            // Joins lowercase words around an underscore with a space and capitalizes the second
            // word, so "font_family" becomes "font Family". Only a lowercase letter on each side
            // of the underscore triggers the change.
            Regex capitalizer = new Regex(@"([a-z])_([a-z])", RegexOptions.Compiled);
            string rtn = capitalizer.Replace(str, (m) => string.Format(@"{0} {1}", m.Groups[1].Value, m.Groups[2].Value.ToUpper()));
            return rtn;
        }

        protected virtual string RestypeForNode(XmlNode node)
        {
            // Attributes are named after their owner element and the attribute, and elements after
            // themselves, all in lowercase. An alt attribute on <img> gives "x-img-alt", and a
            // <Title> element gives "x-title".
            StringBuilder result = new StringBuilder("x-");
            switch (node.NodeType)
            {
                case XmlNodeType.Attribute:
                    result.Append((node as XmlAttribute).OwnerElement.Name.ToLower());
                    result.Append("-");
                    result.Append(node.Name.ToLower());
                    break;

                case XmlNodeType.Element:
                default:
                    result.Append(node.Name.ToLower());
                    break;
            }

            return result.ToString();
        }

        public string SourceLanguage { get; protected set; }

        /// <summary>
        /// Builds a readable label by splitting the restype at hyphens, capitalizing each part and
        /// dropping the parts "X" and "Html". Trace: "x-img-alt" matches "x", "-img" and "-alt";
        /// "X" is dropped and the rest give "Img - Alt". "x-font_family" gives "Font Family",
        /// because \w includes the underscore and CapitalizeForDisplay then splits the word.
        /// </summary>
        internal string RestypeToDisplayType(string restype)
        {
            // Make nice words...
            Regex whichWords = new Regex(@"-?(\w)(\w*)", RegexOptions.Compiled);
            MatchCollection matches = whichWords.Matches(restype);
            // A restype with no word characters, such as an empty string, is returned unchanged.
            if (matches == null || matches.Count == 0)
            {
                return restype;
            }

            StringBuilder result = new StringBuilder();
            foreach (Match match in matches)
            {
                // The separator is added only once the result holds something, so a dropped
                // leading part such as "X" leaves no separator in front.
                if (result.Length > 0)
                {
                    result.Append(" - ");
                }

                string wordlet = string.Format("{0}{1}", match.Groups[1].Value.ToUpper(), match.Groups[2].Value);
                // Localization of these has no value...
                switch (wordlet)
                {
                    case "X":
                    case "Html":
                        break;

                    default:
                        result.Append(CapitalizeForDisplay(wordlet));
                        break;
                }
            }

            return result.ToString();
        }

        protected virtual IList<XmlNode> NodesForExtraction(XmlDocument doc)
        {
            // Nodes are selected with the subclass's Xpath and the shared namespace manager, in
            // document order.
            IEnumerable<XmlNode> nodes = doc.SelectNodes(Xpath, NamespaceManager).Cast<XmlNode>().Select(n => n);
            return new List<XmlNode>(nodes);
        }

        internal virtual string GetRelevantText(XmlNode node)
        {
            // The default relevant text is the node's trimmed inner XML. A result equal to the
            // extracted core is what lets GetSkeletonStrings replace the whole node content.
            return node.InnerXml.Trim();
        }

        internal virtual IUrl Original { get; set; }
        protected IUrl Skeleton { get; set; }
        private XmlSegmenter mSegmenter = null;
        protected virtual XmlSegmenter Segmenter
        {
            // Created on first use from the source language and Original; setting a value replaces
            // the cached one.
            get { return mSegmenter ?? (mSegmenter = XmlSegmenter.Create(SourceLanguage, Original)); }
            set { mSegmenter = value; }
        }
        protected virtual string Xpath { get { return string.Empty; } }
        public virtual bool HasMarkup { get { return false; } }
        private XmlNamespaceManager mNamespaceManager = null;
        protected XmlNamespaceManager NamespaceManager
        {
            get
            {
                // Built once from a throwaway "<xlf />" document and cached, so every XPath call
                // in this parser shares the namespaces that wrapper provides.
                if (mNamespaceManager == null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.InnerXml = "<xlf />";

                    var node = new XmlNodeWrapper(doc.DocumentElement);
                    mNamespaceManager = node.NamespaceManager;
                }

                return mNamespaceManager;
            }

            set { mNamespaceManager = value; }
        }
        /// <summary>
        /// Yields no patterns by default; subclasses supply the regexes that are passed to
        /// CreateFromTagged.
        /// </summary>
        protected virtual IEnumerable<Regex> Untranslatables { get { yield break; } }
        /// <summary>
        /// Units numbered at or below this value are marked as not translatable in Extract. The
        /// value is zero unless a subclass sets it.
        /// </summary>
        protected int TranslatabilityStartpoint { get; set; }

        #endregion
        // ########################################################################
        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sourceLanguage">The string containing the input language.</param>
        public Parser(string sourceLanguage)
            : this(null, sourceLanguage) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="url">The url of the file being parsed.</param>
        /// <param name="sourceLanguage">The string containing the input language.</param>
        public Parser(IUrl url, string sourceLanguage)
        {
            // Original is null when the single-argument constructor is used; Extract sets it
            // before any extraction runs.
            Original = url;
            SourceLanguage = sourceLanguage;
        }

        /// <summary>
        /// Chooses a parser from the file name, and the first matching branch below wins; null
        /// means the file is not handled. An extension from XliffFile.ExtensionList is stripped
        /// first, so the file is judged by the name underneath it.
        /// </summary>
        public static Parser GetParserForFile(IUrl url, string lang)
        {
            if (url == null)
            {
                return null;
            }
            else if (url.HasExtensionIn(XliffFile.ExtensionList))
            {
                url = url.RemoveExtension();
            }
            
            if (url.HasExtensionIn("ecsnd"))
            {
                // Special sound file for improving initiall audio in Capturing tool (not treatable OR translatable)
                return null;
            }

            // .xml files are routed first by how they are opened, then by a retry when the file is
            // missing, then by sniffing the content type.
            if (url.HasExtensionIn("xml"))
            {
                if (url.OpenAs == "dita")
                {
                    return null;
                }
                else if (url.OpenAs == "word")
                {
                    return new MSWordParser(url, lang);
                }
                else if (!url.DoesFileExist())
                {
                    // A missing "name.doc.xml" is retried as "name.doc". There is no retry when
                    // removing .xml leaves no extension.
                    IUrl unxmlfied = url.RemoveExtension();
                    if (unxmlfied.Extension.Length > 0)
                    {
                        // Let's see what that gets us...
                        return Parser.GetParserForFile(unxmlfied, lang);
                    }
                }

                // Also reached when the file exists or the retry was not possible; unknown content
                // types get no parser.
                KnownXmlFileType type = XmlDocumentWrapper.GetFileType(url);
                switch (type)
                {
                    case KnownXmlFileType.FileTypeWordML: // i.e. doc, rtf in xml
                        return new MSWordParser(url, lang);

                    case KnownXmlFileType.FileTypePowerPoint: // i.e. ppt (in xml), pptx
                        // XML from PowerPoint gets a parser only where PowerPoint is installed.
                        if (MsPowerPointInteropKit.PptApplication.IsPowerPointInstalled())
                            return new PowerPointParser(url, lang);
                        else
                            return null;

                    default:
                    case KnownXmlFileType.FileTypeUnknown:
                        return null;
                }
            }
            else if (url.HasExtensionIn("miprj"))
            {
                return new MimicProjectParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultAutoIndexFile.ExtensionList))
            {
                return new AutoIndexParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultIndexLinkFile.ExtensionList))
            {
                return new IndexLinkParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultSynonymFile.ExtensionList))
            {
                return new SynonymParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultSkinFile.ExtensionList))
            {
                return new SkinParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultTargetFile.ExtensionList))
            {
                return new TargetParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultVariableSetFile.ExtensionList))
            {
                return new VariableSetParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultSearchFilterSetFile.ExtensionList))
            {
                return new SearchFilterSetParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultGlossaryFile.ExtensionList))
            {
                return new GlossaryParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultTocFile.ExtensionList))
            {
                return new TOCParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultBrowseSequenceFile.ExtensionList))
            {
                return new BrowseSequenceParser(url, lang);
            }
            else if (url.HasExtensionIn("mimov;mcdraw;props"))
            {
                // The .folder.props file is excluded; other props, mimov and mcdraw files use
                // PropsParser.
                if (url.Name.Equals(@".folder.props"))
                {
                    return null;
                }
                else
                {
                    return new PropsParser(url, lang);
                }
            }
            else if (url.HasExtensionIn("bmp;tif;tiff;jpg;jpeg;gif;wdp;hdp;png"))
            {
                // Images are handled only through their property file; when that file is not on
                // disk, there is nothing to extract.
                IUrl file = FileSystem.Shared.GetFilePropertyFile(url);
                if (file == null || !file.DoesFileExist())
                {
                    return null;
                }
                else
                {
                    return new PropsParser(url, lang);
                }
            }
            else if (url.HasExtensionIn("mcnews"))
            {
                return new TorbeTraNewsParser(url, lang);
            }
            else if (url.HasExtensionIn("docx"))
            {
                MsWordWrapper wordApp = null;
                try
                {
                    // When a pre-converted "name.docx.xml" exists, Word is not started. Otherwise
                    // the installed Word must meet the minimum docx version, or null is returned.
                    if (!url.AddExtension("xml").DoesFileExist())
                    {
                        wordApp = new MsWordWrapper();
                        if (!wordApp.IsMinimumDocxVersionInstalled(null))
                        {
                            return null;
                        }
                    }
                    return new MSWordParser(url, lang);
                }
                finally
                {
                    // The finally block quits the Word instance on every exit path, both the early
                    // null return and the parser return.
                    if (wordApp != null)
                        wordApp.Quit(false);
                }
            }
            else if (url.HasExtensionIn("doc;rtf"))
            {
                MsWordWrapper wordApp = null;
                try
                {
                    // Same pattern as the docx branch, but the check is for the minimum WordML
                    // version.
                    if (!url.AddExtension("xml").DoesFileExist())
                    {
                        wordApp = new MsWordWrapper();
                        if (!wordApp.IsMinimumWordMLVersionInstalled(null))
                        {
                            return null;
                        }
                    }
                    return new MSWordParser(url, lang);
                }
                finally
                {
                    if (wordApp != null)
                        wordApp.Quit(false);
                }
            }
            else if (url.HasExtensionIn("ppt;pptx"))
            {
                // Either a pre-converted XML file next to the source or an installed PowerPoint is
                // enough.
                if (url.AddExtension("xml").DoesFileExist() || MsPowerPointInteropKit.PptApplication.IsPowerPointInstalled())
                {
                    return new PowerPointParser(url, lang);
                }
                else
                {
                    return null;
                }
            }
            else if (url.HasExtensionIn("resx"))
            {
                return new ResxParser(url, lang);
            }
            else if (url.HasExtensionIn("txt"))
            {
                return new PlainTextParser(url, lang);
            }
            else if (url.HasExtensionIn(CatapultProjectKit.CatapultCssFile.ExtensionList))
            {
                return new CssParser(url, lang);
            }
            else if (url.HasExtensionIn("mif;fm;book"))
            {
                return new MifParser(url, lang);
            }
            else if (XliffFile.HandlesEverything)
            {
                // These extra string-list types are handled only when XliffFile.HandlesEverything
                // is set.
                if (url.HasExtensionIn("liconceptmap") || url.HasExtensionIn("liindexmap"))
                {
                    return new StringListParser(url, lang);
                }
            }

            return null;
        }

        #endregion
        // ########################################################################
        #region Restoration

        /// <summary>
        /// Reconstitues a translated file from the translation unit and the skeleton file
        /// associated with it.
        /// </summary>
        public virtual void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
        {
            IList<TranslationUnit> units = xliff.TranslationUnits;
            Regex ia = GetIdFinder();

            // The skeleton is processed one line at a time, so each placeholder must sit within a
            // single line. WriteLine ends every output line, including the last, with the writer's
            // newline.
            using (StreamReader reader = new StreamReader(File.Open(inFile.ToFileSystemPath(), FileMode.Open, FileAccess.Read)))
            {
                // The output folder is created first, because File.Open with FileMode.Create fails
                // when the directory is missing.
                FileSystem.Shared.CreateDirectory(outFile.ToFolder());
                using (StreamWriter streamWriter = new StreamWriter(File.Open(outFile.ToFileSystemPath(), FileMode.Create, FileAccess.Write)))
                {
                    string unencoded;
                    while ((unencoded = reader.ReadLine()) != null)
                    {
                        string encoded = ia.Replace(unencoded, (m) =>
                        {
                            string id = m.Groups["id"].Value;
                            if (string.IsNullOrEmpty(id))
                                throw new Exception("Invalid replacement string found in the skeleton file");

                            // Units are looked up by their ID string, which is the same 1-based
                            // number written into the placeholder.
                            var cunit = units.Where((u) => u.ID == id).FirstOrDefault();
                            string replacementString = GetReplacementString(xliff, cunit);
                            // When a quote was captured before the placeholder, that quote is
                            // written on both sides and the translation is escaped as attribute
                            // text.
                            if (m.Groups["attributeChecker"].Length > 0)
                            {
                                return string.Format("{0}{1}{0}", m.Groups["attributeChecker"].Value, XmlNodeCreator.ToXmlAttributeText(replacementString));
                            }
                            else if (m.Groups["rtf"].Success)
                            {
                                // Reached only when a subclass's finder defines a group named rtf
                                // and it matched; the translation is then RTF-escaped.
                                return RtfTokenizer.Escape(replacementString);
                            }
                            else
                            {
                                return replacementString;
                            }
                        });

                        streamWriter.WriteLine(encoded);
                    }
                }
            }
        }

        protected virtual Regex GetIdFinder()
        {
            // Turns the placeholder format into a pattern by putting a digits-only named id group
            // where {0} sits. An optional leading quote is captured as attributeChecker and
            // followed by the \1 backreference.
            string readyForRegex = XliffFile.kIDFormatString.Replace("{0}", @"(?<id>\d+)");
            return new Regex(string.Format(@"(?<attributeChecker>""?){0}\1", readyForRegex));
        }

        protected virtual string GetReplacementString(XliffFile xlf, TranslationUnit unit)
        {
            // Without untranslatable units, the unit's Translation is returned as it is.
            if (xlf.UntranslatableCount == 0)
            {
                return unit.Translation;
            }
            else
            {
                StringBuilder result = new StringBuilder();
                // The query is deferred, so it runs again, calling GetSubflowContent for each
                // untranslatable unit, every time it is enumerated, which may happen once per
                // segment below.
                var sublist = from unt in xlf.UntranslatableUnits
                              // Any untranslatable-type units will be used to build a dictionary
                              // to allow sub-dependencies to refer to one another.
                              // A referred-to item will be reused (i.e. there can be multiple references)
                              // e.g. Cycially dependant drop downs are actually in different locations at the
                              // file structure level (e.g. Index -> Item -> SubItem so two references
                              // to 'Index' refer to the same thing
                              let subflowContent = this.GetSubflowContent(unt.Target)
                              select new KeyValuePair<string, string>(unt.ID.ToString(), subflowContent);

                // Now use the TokenizedString processing to replace id strings with the
                // appropriate content data either from the dictionary or from the default
                // untranslatable collection where no cross-references are required.
                foreach (Segment seg in unit.Target)
                {
                    // When GlobalVariables.InTrial is set, each segment contributes its scrambled
                    // form instead of its tagged text.
                    if (GlobalVariables.InTrial)
                        result.Append(seg.TokenizedString.GetScrambledStringWithCrossReferences(sublist));
                    else
                        result.Append(seg.TokenizedString.GetTaggedStringWithCrossReferences(sublist));
                }

                return result.ToString();
            }
        }

        protected virtual string GetSubflowContent(TranslatableContent translatableContent)
        {
            // The default subflow content is the target's Content; subclasses override this to
            // reshape cross-referenced text.
            return translatableContent.Content;
        }

        #endregion
        // ########################################################################
        #region Postprocessing

        internal virtual IUrl PostProcess(IUrl restoredFile, string targetLanguage)
        {
            // Subclasses override this to transform the restored file for the target language; the
            // base returns it unchanged.
            return restoredFile;
        }

        #endregion
        // ########################################################################
    }
}
