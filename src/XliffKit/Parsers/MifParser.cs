/*
 * Converts a MIF document into tokenized strings for XLIFF and writes translations back into it.
 * GetSkeletonStrings parses the original and builds FormatterRegex from the font catalog. It
 * registers each distinct marker text in Keywords, then collects translatable nodes, tokenizes
 * them, swaps their content for ID placeholders and saves the skeleton. Restore parses that
 * skeleton, finds each placeholder with a regex and writes in the matching unit's target, using
 * SubflowLookup for marker subflows. PostProcess reparses the restored file and adds a font
 * override to paragraph lines when the target language needs a different complex-script font.
 * Keywords and Tables are shared state that later calls depend on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TELTATRO;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.MifKit;
using TELTATRO.HtmlKit;
using TELTATRO.XliffKit;
using TELTATRO.TextUtilitiesKit;


namespace TELTATRO.XliffKit
{

	public class MifParser : Parser
	{
		/// <summary>
		/// Backing cache for TranslatableTFTags; it is built on first access and reused afterwards.
		/// </summary>
		private List<string> mTranslatableTFTags;

		/// <summary>
		/// Set only in GetSkeletonStrings, so TokenizeDef, TokenizeMif and TokenizePgfNumFormat
		/// must run after it; before that it is null.
		/// </summary>
		public Regex FormatterRegex
		{
			get;
			protected set;
		}

		/// <summary>
		/// Assigned in Restore as a deferred LINQ query, so GetSubflowContent runs again each time
		/// GetReplacementString enumerates it.
		/// </summary>
		protected IEnumerable<KeyValuePair<string, string>> SubflowLookup
		{
			get;
			set;
		}

		/// <summary>
		/// Maps each marker text, converted to Unicode, to the SubTagToken made for its first
		/// occurrence; GetSkeletonStrings fills it, and ParseSubflows and PerformSplit read it.
		/// </summary>
		private Dictionary<string,SubTagToken> Keywords {get;set;}
		/// <summary>
		/// TblID to Tbl node, filled while CollectTranslatables walks the tree; a table without
		/// TblID is stored under -1, and a repeated ID overwrites the earlier entry.
		/// </summary>
		private Dictionary<int,MifNode> Tables {get;set;}

		/// <summary>
		/// A Para counts as translatable when its parent's TFTag is "A" or empty; a parent with no
		/// TFTag gives string.Empty through the default value, so it also matches.
		/// </summary>
		protected IList<string> TranslatableTFTags
		{
			get
			{
				if (this.mTranslatableTFTags != null)
				{
					return this.mTranslatableTFTags;
				}
				this.mTranslatableTFTags = new List<string>();
				this.mTranslatableTFTags.Add("A");
				this.mTranslatableTFTags.Add(string.Empty);
				return this.mTranslatableTFTags;
			}
		}
		
		public MifParser(IUrl url, string sourceLanguage) : base(url, sourceLanguage)
		{
			Keywords = new Dictionary<string, SubTagToken>();
			Tables = new Dictionary<int, MifNode>();
		}

		/// <summary>
		/// Only the first two letters, lowercased, are compared, so "ru-RU" gives "ru" and true
		/// while "en-US" gives false; a code shorter than two characters makes Substring throw.
		/// </summary>
		private bool IsComplexScript(string languageCode)
		{
			string langId = languageCode.Substring(0,2).ToLower();
			switch (langId)
			{
				case "ja":
				case "zh":
				case "ko":
				case "th":
				case "hy":
				case "ka":
				case "el":
				case "be":
				case "ru":
				case "uk":
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// With no regex, a Para whose first ParaLine is empty is skipped entirely.
		/// </summary>
		private IEnumerable<MifNode> CollectTranslatables(MifNode root)
		{
			return CollectTranslatables(root, null);		
		}

		/// <summary>
		/// Walks the direct children and recurses into any node type not handled below. Tables are
		/// not entered where they appear; their content is reached only through ATbl references
		/// inside translatable paragraphs. That table content is appended after everything else
		/// found at this level. The regex, when given, selects which empty-led paragraphs and
		/// definitions are taken.
		/// </summary>
		private IEnumerable<MifNode> CollectTranslatables(MifNode root, Regex r)
		{
			List<MifNode> translatables = new List<MifNode>();
			List<int> atbls = new List<int>();

			foreach (MifNode child in root.ChildNodes)
			{
				if (child.EqualNoCase("Pgf"))
				{
					List<MifNode> transnodes = new List<MifNode>();
					// Numbering formats are gathered from anywhere inside the Pgf and then
					// filtered by IsTranslatable.
					child.CollectChildNodesByTagName("PgfNumFormat", transnodes);	//Numbering formats inside Pgf node
					if (transnodes.Count > 0)
					{
						translatables.AddRange(transnodes.Where(p => IsTranslatable(p)));
					}
				}
				else if (child.EqualNoCase("TextLine") && child.Parent.Name == "Frame")
				{
					// child.Parent is the node being walked, so this takes text lines found
					// directly under a Frame.
					MifNode str = child.GetChildByTagName("String");
					if (str != null && IsTranslatable(str))
					{
						translatables.Add(str);
					}
				}
				else if (child.EqualNoCase("Tbl"))
				{
					// The continue skips recursion, so a table's strings are gathered only by the
					// ATbl loop below.
					int id = child.GetChildIntValue("TblID", -1);
					Tables[id] = child;
					continue;
				}
				else if (child.Name == "Para") //attempt to handle sub-paras...
				{
					if (TranslatableTFTags.Contains(child.Parent.GetChildStringValue("TFTag", string.Empty))) //associated with a translatable text flow...
					{
						// ATbl references are gathered even when the paragraph itself turns out to
						// have no translatable strings.
						atbls.AddRange(CollectATbls(child));

						List<MifNode> paralines = new List<MifNode>();
						child.CollectChildNodesByTagName("ParaLine", paralines);
						if (paralines.Count > 0)
						{
							// With an empty first ParaLine and no regex, the whole paragraph is
							// dropped even if later lines hold text; with a regex, a match takes
							// the paragraph, and otherwise the normal string check below applies.
							if (paralines[0].ChildNodes.Count == 0) //handles the case where there is an empty paraline at the beginning of a para
							{
								if (r == null) //no tables paragraph is searched for, just forget about it...
								{
									continue;
								}

								if (r.IsMatch(paralines[0].ValueInUnicode))
								{
									translatables.Add(child); //it is here, that means that we found it!
									continue;
								}
							}
							
							List<MifNode> children = child.CollectStrings();
							List<MifNode> translatablechildren = children.Where(s => IsTranslatable(s)).ToList();
							if (translatablechildren.Count != 0)
							{
								// The Para itself is returned, not its strings, so ExtractPara can
								// later merge its lines.
								translatables.Add(child); //add the whole para as a kind of container for paralines
							}
						}
					}
				}
				else if (child.Name == "VariableDef" || child.Name == "XRefDef")
				{
					// Without a regex every definition is taken; with one, only those whose value
					// matches it.
					if (r == null || r.IsMatch(child.ValueInUnicode))
					{
						translatables.Add(child);
					}
				}
				else
				{
					translatables.AddRange(CollectTranslatables(child, r));				
				}
			}


			foreach (int id in atbls)
			{
				// Relies on the referenced Tbl already being stored in Tables during this walk or
				// an earlier one.
				translatables.AddRange(CollectTranslatables(Tables[id],r));
			}

			return translatables;
		}

		/// <summary>
		/// Lazily yields each ATbl descendant's value as an int, with 0 passed as the fallback.
		/// </summary>
		private IEnumerable<int> CollectATbls(MifNode mnode)
		{
			IList<MifNode> atbls = mnode.CollectDescendantsByTagName("ATbl");
			foreach (MifNode atbl in atbls)
			{
				yield return Value.GetIntValue(atbl.ValueInUnicode,0);
			}			
		}
		
		/// <summary>
		/// Returns the node's MIF text, and subs is always a new list. Only a Marker with MType 2
		/// whose MText value is a registered keyword is changed. In that case the MText text is
		/// replaced by the keyword token's marker and that token is reported in subs.
		/// </summary>
		private string ParseSubflows(MifNode mifnode, out List<ISubTagToken> subs)
		{
			string parsed = mifnode.ToRealOuterMif();
			subs = new List<ISubTagToken>();
			if (!mifnode.EqualNoCase("Marker"))
			{
				return parsed;
			}
			int mtype = mifnode.GetChildIntValue("MType");
			if (mtype != 2)
			{
				return parsed;
			}
			MifNode mtext = mifnode.GetChildByTagName("MText");
			if (mtext == null || string.IsNullOrEmpty(mtext.ValueInUnicode))
			{
				return parsed;
			}
			string mtextString = mtext.ToRealOuterMif();
			// Taken before the replacement, so it is the MText offset in the original marker text,
			// or -1 if absent.
			int location = parsed.IndexOf(mtextString);

			SubTagToken subtoken;
			if (!Keywords.TryGetValue(mtext.ValueInUnicode, out subtoken))
			{
				return parsed;
			}

			// The token instance comes from Keywords and is shared by every marker with the same
			// text, so the last call sets its Location.
			subtoken.Location = location;
			parsed = parsed.Replace(mtextString, subtoken.Marker);
			subs.Add(subtoken);

			return parsed;

		}

		public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
		{
			// The input here is the skeleton written by GetSkeletonStrings, whose placeholders
			// carry unit IDs.
			string mifstr = FileSystem.Shared.TryReadStringFromDisk(inFile);

			TELTATRO.MifKit.Parser p = new TELTATRO.MifKit.Parser();
			p.Settings.ExtractImportObjects = false;
			SeekableTextReader reader = new SeekableTextReader(mifstr);
			MifDocument mff = new MifDocument();
			p.Parse(reader, mff);

			// Pairs each untranslatable unit's ID with its target segments joined by
			// GetSubflowContent.
			SubflowLookup = from unt in xliff.UntranslatableUnits
							select new { unt, subflowContent = GetSubflowContent(unt.Target) } into f
							select new KeyValuePair<string, string>(f.unt.ID.ToString(), f.subflowContent);

			// Non-Unicode MIF gets a literal pattern of question marks around the digits;
			// otherwise {0} in kIDFormatString becomes a digit capture. Either way, group 1 holds
			// the ID.
			string idstring = (!mff.IsUnicodeEnabled) ? @"\?\?\?\?(\d+)\?\?\?" : XliffFile.kIDFormatString.Replace("{0}", @"(\d+)");
			Regex idfinder = new Regex(idstring);

			// Each matching node is paired with the first ID match in its value.
			var q = from mn in GetNodesToRestore(mff.RootNode, idfinder)
					select new { m = idfinder.Match(mn.ValueInUnicode), mn} into f
					select new { f.mn, f.m };

			foreach (var x in q)
			{
				string id = x.m.Groups[1].Value;
				if (string.IsNullOrEmpty(id))
				{
					throw new Exception("Invalid replacement string found in the skeleton file");
				}
				// Takes the first unit whose ID equals the captured digits.
				TranslationUnit unit = xliff.TranslationUnits.Where(u => u.ID == id).FirstOrDefault();
				// The placeholder's whole node content is replaced, not just the matched text.
				x.mn.InnerMif = GetReplacementString(xliff, unit);									

			}
			mff.SaveToDisk(outFile, inFile.RemoveExtension());

		}

		/// <summary>
		/// Rewrites fonts only when the target is a complex script and its font differs from the
		/// source's. The source font counts as null when the source is not complex or has no font.
		/// A complex target with no font found throws ApplicationException. Every other case goes
		/// to the base.
		/// </summary>
		internal override IUrl PostProcess(IUrl restoredFile, string targetLanguage)
		{
			if (IsComplexScript(targetLanguage))
			{
				string fontname;
				if (!GraphicsHelper.TryGetAsianFontName(out fontname, targetLanguage)) throw new ApplicationException();
				string origfontname;
				if (!IsComplexScript(this.SourceLanguage) || !GraphicsHelper.TryGetAsianFontName(out origfontname, this.SourceLanguage))
				{
					origfontname = null;
				}
				
				// fontname is set here, and Equals(null) is false, so a source without a
				// complex-script font always leads to rewriting.
				if (!fontname.Equals(origfontname))
				{
					MifDocument mif = new MifDocument();
					new TELTATRO.MifKit.Parser { Settings = { ExtractImportObjects = false } }.Parse(restoredFile, mif);

					// Only ParaLine children are kept, so in practice only collected Para
					// containers contribute lines.
					var q = from f in CollectTranslatables(mif.RootNode).SelectMany(para => para.ChildNodes, (para, pline) => new { para, pline })
							where f.pline.EqualNoCase("ParaLine")
							select f.pline;

					foreach (var pline in q)
					{
						PostProcessParaLine(pline, fontname);
					}
					mif.Save(restoredFile);
					return restoredFile;
				}
			}
			return base.PostProcess(restoredFile, targetLanguage);
		}

		/// <summary>
		/// Keyword units come first, then translatable content. The order matters because each
		/// placeholder ID is the 1-based position its unit takes in mifList.
		/// </summary>
		protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
		{
			IList<KeyValuePair<string, ITokenizedString>> mifList = new List<KeyValuePair<string, ITokenizedString>>();

			MifDocument mif = new MifDocument();
			new TELTATRO.MifKit.Parser { Settings = { ExtractImportObjects = false } }.Parse(this.Original, mif);

			// Must be set before any tokenizer below runs.
			FormatterRegex = ComputeFormatterRegex(mif);
			
			// For a node named MText under a parent named Marker, ctype is "x-mif-marker-mtext";
			// the keyword is the value converted to Unicode.
			var keywordquery = from mtext in mif.Markers()
					select new { mtext, marker=mtext.Parent } into f
					select new { f.mtext, f.marker, ctype=string.Format("x-mif-{0}-{1}", f.marker.Name.ToLower(), f.mtext.Name.ToLower()) } into f
		   			select new 
					{
						Keyword=MifCharCodeConverter.ToUnicodeString(f.mtext.ValueInUnicode, MifCharSet.Unicode), 
						MText=f.mtext,
						Marker=f.marker,
						f.ctype
					};
			
			foreach(var result in keywordquery)
			{
				// Only the first occurrence of a keyword becomes a unit, and later markers with
				// the same text reuse its token.
				if (!Keywords.ContainsKey(result.Keyword))
				{
					//add unique keywords to lookup and to unit list
					string outerMifText = result.Marker.ToRealOuterMif();
					string parentMifText = result.MText.ToRealOuterMif();                                                                       
					var startloc = outerMifText.IndexOf(parentMifText);
					// The token's index is Keywords.Count+1, and its Xid is the 1-based position
					// of the unit added just below.
					SubTagToken newst = new SubTagToken(startloc, result.Keyword, result.ctype, "mif", result.MText.Name, Keywords.Count+1);
					newst.Xid = (mifList.Count+1).ToString();
					TokenizedString input = new TokenizedString(result.Keyword);
					mifList.Add(new KeyValuePair<string, ITokenizedString>(result.ctype, input));
					Keywords[result.Keyword] = newst;
				}
			}
			// With three distinct keywords this is 3, so the first three units are marker
			// keywords.
			this.TranslatabilityStartpoint = mifList.Count;

			IEnumerable<MifNode> translatables = this.CollectTranslatables(mif.RootNode);
			string currentConversationalType = string.Empty;
			// Maps a Para to its aggregating ParaLine. Detaching is deferred until every paragraph
			// is extracted, so no Para's child list changes while ExtractPara enumerates it.
			Dictionary<MifNode, MifNode> trash = new Dictionary<MifNode, MifNode>();

			foreach (MifNode node in translatables)
			{
				ITokenizedString ts = TokenizedString.Empty;
				// Each tokenizer writes this ID into the node only when it returns a non-empty
				// string, so a skipped node leaves the ID free for the next one.
				int id = mifList.Count + 1;
				if (node.Name.StartsWith("Para"))
				{
					// ExtractPara is lazy and reads mifList.Count before each yield, so each Add
					// here advances the ID of the next line group.
					foreach (var pair in ExtractPara(node, mifList, trash))
					{
						if (!pair.Value.IsEmpty)
						{
							mifList.Add(pair);
						}
					}
					continue;
    			}
				else if (node.Name == "VariableDef")
				{
					// An empty or ignorable result leaves the node untouched and adds no unit.
					if ((ts = TokenizeDef(id, node, out currentConversationalType)).IsEmpty || IsIgnorable(ts))
						continue;
				}
				else if (node.Name == "String")
				{
					if ((ts = TokenizeMif(id, node, out currentConversationalType)).IsEmpty || IsIgnorable(ts))
						continue;
				}
				else if (node.Name == "XRefDef")
				{
					if ((ts = TokenizeDef(id, node, out currentConversationalType)).IsEmpty || IsIgnorable(ts))
						continue;
				}
				else if (node.Name == "PgfNumFormat")
				{
					if ((ts = TokenizePgfNumFormat(id, node, out currentConversationalType)).IsEmpty || IsIgnorable(ts))
						continue;
				}

				// The type comes from the tokenizer's XliffType for this node.
				mifList.Add(new KeyValuePair<string, ITokenizedString>(currentConversationalType, ts));

			}

			foreach (KeyValuePair<MifNode, MifNode> node in trash)
			{
				// Removes the ParaLines after the aggregator, whose children were merged into it.
				node.Key.DetachChildrenAfter(node.Value);
			}
			// The skeleton holds placeholders in place of every tokenized node.
			mif.Save(this.Skeleton);
			return mifList;
		}
		
		/// <summary>
		/// Matches angle-bracket tags whose name is "$", "/", a letter with + or =, any catalog
		/// FTag, or one of the fixed names, followed by any text up to "&gt;". For example, without
		/// an FTag "Boldface", "&lt;Boldface&gt;" matches with tagName "Bold" because the rest
		/// falls into [^&gt;]*.
		/// </summary>
		private Regex ComputeFormatterRegex(MifDocument mif)
		{
			StringBuilder rgxbuilder = new StringBuilder("<(?<tagContent>(?<tagName>\\$|/|[A-Za-z][+=]");
			MifNode catalog = mif.AquireFontCatalog();
			IList<MifNode> customTags = catalog.CollectDescendantsByTagName("FTag");
			foreach (MifNode cust in customTags)
			{
				rgxbuilder.AppendFormat("|{0}", Regex.Escape(cust.ValueInUnicode));
			}
			rgxbuilder.Append("|Default|[hH]ypertext|HeaderBold|XREF|URL|[sS]u(per|b)script|[dD]ingbat|z\\w+|[sS]ymbol|[jJ]ump x-ref|[uU]nderline|[sS]mall [cC]aps|[bB]old|DC-Red)[^>]*)>");
			return new Regex(rgxbuilder.ToString());		
		}

		/// <summary>
		/// Turns each formatter tag into an Open token, and whitespace lying between two tags into
		/// a standalone no-break-space token. It then converts MIF character codes and XML-escapes
		/// the text. The node receives its placeholder only when the result is not empty and not
		/// ignorable.
		/// </summary>
		private ITokenizedString TokenizeDef(int id, MifNode node, out string type) {

			StringBuilder sb = new StringBuilder();
			List<ITagToken> tags = new List<ITagToken>();

			// The whitespace group covers runs between ">" and "<", so in "<Bold> <Italic>" the
			// space becomes its own token.
			Regex formatter = new Regex(string.Format(@"(?<whitespace>(?<=\>)\s+(?=\<))|{0}", FormatterRegex.ToString()));
            string formattedString = formatter.Replace(node.ValueInUnicode, match => 
	        {
	            string whitespace = match.Groups["whitespace"].Value;
	            if (!string.IsNullOrEmpty(whitespace))
	            {
					// The recorded index is the offset in the source value, not in the rewritten
					// text.
					TagToken wsToken = new TagToken(match.Index,"\u00A0",string.Format("x-mif-{0}-whitespace", node.Name.ToLower()), "Whitespace", TagType.Stand0ne, tags.Count+1);
					tags.Add(wsToken);
					return wsToken.Marker;
	            }

	            string tagName = match.Groups["tagName"].Value;
	            // "<$curpagenum>" gives tagName "Variable" and restype "x-mif-variable"; "</>"
	            // gives "End".
	            if (tagName == "$")
	            	tagName = "Variable";
	            else if (tagName == "/")
	 				tagName = "End";
                string restype = string.Format("x-mif-{0}", tagName.ToLower());
	            TagToken token = new TagToken(match.Index, match.Value, restype, tagName, TagType.Open, tags.Count+1);
		        tags.Add(token);
			    return token.Marker;
    	    });

			// Character codes are converted only after the tags have been replaced by markers.
			sb.Append(MifCharCodeConverter.ToUnicodeString(formattedString));

			string restype2 = node.Name;
			string xmltextie = XmlNodeCreator.ToXmlText(sb.ToString());

			MifTokenizedString tokens = new MifTokenizedString(restype2, xmltextie, tags);
			type = tokens.XliffType;

			if (tokens.IsEmpty || IsIgnorable(tokens))
				return TokenizedString.Empty;
				
			node.InnerMif = TranslationUnit.StringFromID(id);
			return tokens;
		}
		
		private bool IsIgnorable(ITokenizedString ts)
		{
			return IsIgnorableString(ts.ComparisonString);
		}

		/// <summary>
		/// Text is ignorable when no word character remains after the token markers are stripped,
		/// so "12" is kept and "..." is not.
		/// </summary>
		private bool IsIgnorableString(string s)
		{
			Regex alfanum = new Regex(@"\w");
			string paraToken = TagHelpers.StripTokenMarkers(s);
			return !alfanum.IsMatch(paraToken);
		}
		
		/// <summary>
		/// Empty values are never translatable. A numbering format counts when, after
		/// Regex.Unescape, it has a word character not preceded by "&lt;" and not followed by
		/// "&gt;" or ":". Under that rule "Chapter &lt;n+&gt;" counts, while "&lt;n+&gt;" and "A:"
		/// do not. String and definition nodes also need one of the listed parent names.
		/// </summary>
		protected bool IsTranslatable(MifNode node)
		{
			if (string.IsNullOrEmpty(node.ValueInUnicode)) 
				return false;
			switch (node.Name)
			{
			case "String":
			case "VariableDef":
			case "XRefDef":				
				break;
			case "PgfNumFormat":
				Regex numpattern = new Regex(@"(?<![<])\w(?![>:])");
				string str2 = Regex.Unescape(node.ValueInUnicode);
				return numpattern.IsMatch(str2);
			default:
				return false;
			}

			switch(node.Parent.Name)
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
		/// Finds the first String and detaches it and everything after it. A font node naming the
		/// family is appended, then the detached nodes are added back, followed by two more empty
		/// font nodes. When the String is the first child, null is passed as the anchor.
		/// </summary>
		private void PostProcessParaLine(MifNode paraline, string fontname)
		{
			MifNode node = paraline.GetChildByTagName("String");
			if (node == null)
				return;

			int index = node.ComputeChildIndex();
			MifNode prenode = index == 0 ? null : paraline.ChildNodes[index-1];

			IEnumerable<MifNode> trash = paraline.DetachChildrenAfter(prenode);

            MifNode ffont = paraline.AppendFont("");
			ffont.AddChild("FFamily", fontname);
			
			foreach (MifNode nd in trash)
			{
				paraline.AddChild(nd);
			}
			
			ffont = paraline.AppendFont("");
			ffont = paraline.AppendFont("");
		}

		/// <summary>
		/// Tokenizes the merged line. Only a non-empty result records the Para in trash, so the
		/// merged lines stay in place when nothing was extracted.
		/// </summary>
		private ITokenizedString CutOffAggregator(int id, MifNode aggregator, IDictionary<MifNode, MifNode> trash, out string type)
		{
			ITokenizedString ts = this.TokenizeMif(id, aggregator, out type);
			if (ts.IsEmpty)
				return TokenizedString.Empty;
			
			trash[aggregator.Parent] = aggregator;
			return ts;

		}

		/// <summary>
		/// Groups consecutive ParaLines until one ends in a HardReturn; the first line of a group
		/// aggregates the children of the later ones. For lines L1 (text), L2 (text, HardReturn)
		/// and L3 (HardReturn), L1 absorbs L2 and is yielded, and L3 is tokenized alone. A trailing
		/// group without a HardReturn is yielded at the end, and non-ParaLine children are ignored.
		/// </summary>
		private IEnumerable<KeyValuePair<string,ITokenizedString>> ExtractPara(MifNode para, ICollection<KeyValuePair<string, ITokenizedString>> holder, IDictionary<MifNode,MifNode> trash)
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
							//in this case, the paraline content simply needs to by tokenized, and becomes all and only of the paraline
							string type;
							// holder.Count+1 is current because the caller adds each yielded pair
							// before resuming this iterator.
							var hardCase = TokenizeMif(holder.Count+1, child, out type);
							yield return new KeyValuePair<string, ITokenizedString>(type, hardCase);
						}
						else
						{
							//in this case, the paraline is a beginning of the paraline stack
							aggregator = child;
						}
					}
					else
					{
						//otherwise, transfer the childnodes and check that we don't reach
						foreach (MifNode mn in child.ChildNodes)
						{
							aggregator.AddChild(mn);
						}

						if (this.HasHardReturn(child))
						{
							string type;
							ITokenizedString miftok = CutOffAggregator(holder.Count+1, aggregator, trash, out type); 
							
							yield return new KeyValuePair<string, ITokenizedString>(type, miftok);
							aggregator = null;
						}
					}	
				}		
			}

			if (aggregator != null)
			{
				string t; 
				var tok = CutOffAggregator(holder.Count + 1, aggregator, trash, out t);

				yield return new KeyValuePair<string, ITokenizedString>(t, tok);
			}
		}
		
		/// <summary>
		/// True only when the last child is a Char whose value is "HardReturn"; a line with no
		/// children gives false.
		/// </summary>
		private bool HasHardReturn(MifNode node)
		{
			MifNode last = node.ChildNodes.LastNode;
			if (last == null)
				return false;
			
			return (last.EqualNoCase("Char") && last.ValueInUnicode == "HardReturn");
		}
		
		/// <summary>
		/// Depth-first search. A node whose own value matches is taken without searching its
		/// children, and a null value moves the search down to the children.
		/// </summary>
		private IEnumerable<MifNode> GetNodesToRestore(MifNode root, Regex idfinder)
		{
			List<MifNode> nodes = new List<MifNode>();
			if (root.ValueInUnicode != null && idfinder.IsMatch(root.ValueInUnicode))
			{
				nodes.Add(root);
			}
			else if (root.ChildNodes.Count > 0)
			{
				foreach (MifNode child in root.ChildNodes)
				{
					nodes.AddRange(GetNodesToRestore(child, idfinder));
				}
			}
			return nodes;
		}

		/// <summary>
		/// A leaf is scanned as itself. Otherwise runs of adjacent Strings are merged into the
		/// first String of each run. Several runs mean all the parent's children are scanned, and a
		/// single run means only that String is. For [String "Hello ", String "world", Char
		/// HardReturn] only the merged "Hello world" is scanned, and no String at all gives an
		/// empty list.
		/// </summary>
		private IEnumerable<MifNode> DetermineNodesToScan(MifNode parent)
		{
			List<MifNode> toScan = new List<MifNode>();
			if (parent.ChildNodes.Count == 0)
			{
				toScan.Add(parent);
			}
			else
			{
				List<MifNode> strings = parent.CollectStrings();
				List<MifNode> firstStrings = strings.Select(str => new { str, previous = str.GetPreviousSibling() }).Where(f => f.previous == null || !f.previous.EqualNoCase("String")).Select(f => f.str).ToList();
				
				if (firstStrings.Count > 0)
				{
					// Merging changes the tree before the run count is checked, so the scan sees
					// the combined text.
					ConsolidateStrings(parent, firstStrings);

					if (firstStrings.Count > 1)
					{
						toScan.AddRange(parent.ChildNodes);
					}
					else
					{
						toScan.Add(firstStrings[0]);
					}
				}
				
			}
			return toScan;
		}
		
		/// <summary>
		/// Appends each following String's value to the run's first String and removes it,
		/// re-reading the next sibling after every removal.
		/// </summary>
		private void ConsolidateStrings(MifNode parent, IList<MifNode> firstStrings)
		{
			foreach(MifNode str in firstStrings)
			{
				MifNode next = str.GetNextSibling();
				while(next != null && next.EqualNoCase("String"))
				{
					str.ValueInUnicode += next.ValueInUnicode;
					parent.RemoveChild(next);
					next = str.GetNextSibling();
				}
			}
		}
		
		/// <summary>
		/// Builds the text with token markers for tags and non-text nodes. hastarger records
		/// whether visible text has been seen since the last marker: whitespace-only Chars before
		/// any text become tags, and after text they stay as text. A HardReturn ends the scan, and
		/// an unknown Char throws NotImplementedException.
		/// </summary>
		private ITokenizedString TokenizeMif(int id, MifNode node, out string type)
		{
			StringBuilder sb = new StringBuilder();
			bool hastarger = false; //tag-free translatable fields

			List<ITagToken> tags = new List<ITagToken>();

			List<MifNode> nodesToCheck = DetermineNodesToScan(node).ToList();
			// With one node to scan, that String becomes the restype and the placeholder target,
			// so its siblings in the line are kept.
			if (nodesToCheck.Count == 1)
				node = nodesToCheck[0];
			
			for (int i = 0; i < nodesToCheck.Count; i++)
			{
				MifNode child = nodesToCheck[i];
				// Only interior nodes are checked: a whitespace-only String right after a token
				// marker becomes a standalone whitespace token.
				if (i > 0 && i < nodesToCheck.Count - 1)
				{
					if (sb.Length > 0 && TagHelpers.TokenRegex.IsMatch(sb[sb.Length-1].ToString()) && child.EqualNoCase("String") && string.IsNullOrEmpty(child.ValueInUnicode.Trim()))
					{						
						MifNode previousSibling = nodesToCheck[i - 1];
						MifNode nextSilbling = nodesToCheck[i + 1];
						ITagToken wsToken = this.GenerateInedibleWhitespace(sb.Length, tags.Count+1, previousSibling, child, nextSilbling);
						if (wsToken != null)
						{
							sb.Append(wsToken.Marker);
							tags.Add(wsToken);
							continue;
						}
					}
				}
					
				if (child.EqualNoCase("Char"))
				{
					// Soft hyphens are dropped from the text.
					if (child.Value == "SoftHyphen")
						continue;
					// Nothing after a HardReturn is tokenized.
					if (child.Value == "HardReturn")
						break;
					var possibleChar = MifCharCodeConverter.LookupMifChar(child.Value);
					if (possibleChar != null)
					{
						string unicodeString = MifCharCodeConverter.ToUnicodeString(possibleChar);

						// A Char that maps to a space or tab before any visible text becomes a
						// tag, which keeps leading spacing out of the translatable text.
						if (string.IsNullOrEmpty(unicodeString.Trim()))
						{
							if (!hastarger)
							{
								TagToken charToken = new TagToken(sb.Length, child.ToRealOuterMif(), "x-mif-char", child.Name, TagType.Stand0ne, tags.Count+1);
								tags.Add(charToken);						
								sb.Append(charToken.Marker);
								continue;
							}
						}
						else
						{
							hastarger = true;
						}
						sb.Append(unicodeString);
					}
					else
					{
						throw new NotImplementedException();
					}
				}
				else if (child.Name.EndsWith("String") || child.EqualNoCase("MText"))
				{
					string subflowString = child.ValueInUnicode;

					string detokenized = this.FormatterRegex.Replace(subflowString, match => 
		        	{
			            string tagName = match.Groups["tagName"].Value;
				        if (tagName == "$")
				        	tagName = "Variable";
				        else if (tagName == "/")
				 			tagName = "End";						
	            		string tagRestype = string.Format("x-mif-{0}", tagName.ToLower());
			            // The position is the current text length plus the tag's offset in this
			            // String's value.
			            TagToken token = new TagToken(sb.Length + match.Index, match.Value, tagRestype, tagName, TagType.Open, tags.Count+1);
				        tags.Add(token);
				        return token.Marker;
			        });

					if (!IsIgnorableString(detokenized))
					{
						hastarger = true;
					}

					// Only PgfNumString values get character-code conversion here.
					if (child.EqualNoCase("PgfNumString"))
					{
						sb.Append(MifCharCodeConverter.ToUnicodeString(detokenized));
					}
					else
					{
						sb.Append(detokenized);
					}
				}
				else
				{
					List<ISubTagToken> subs;
					string subflow = this.ParseSubflows(child, out subs);

					// Any other node, such as a marker, becomes one standalone token carrying its
					// full MIF text, including replaced keyword subflows.
					subflow = MifCharCodeConverter.ToUnicodeString(subflow, default(MifCharSet), true);

					TagToken markerToken = new TagToken(sb.Length, subflow, string.Format("x-mif-{0}", child.Name.ToLower()), child.Name, TagType.Stand0ne, tags.Count+1);
					markerToken.Subflows = subs;
					tags.Add(markerToken);
					sb.Append(markerToken.Marker);
					// Reset so that whitespace Chars after the marker become tags again.
					hastarger = false;
				}
			}
			
			string restype = node.Name;

			string xmltext = XmlNodeCreator.ToXmlText(sb.ToString());

			MifTokenizedString tokens = new MifTokenizedString(restype, xmltext, tags);
			type = tokens.XliffType;
				
			// An empty or ignorable result returns Empty and leaves the node unchanged.
			if (tokens.IsEmpty || IsIgnorable(tokens))
				return TokenizedString.Empty;
				
			// For MText the content stays in place and no placeholder is written.
			if (restype == "MText")
				return tokens;
				
			node.InnerMif = TranslationUnit.StringFromID(id);
			return tokens;
		}
		
		/// <summary>
		/// Returns a standalone token holding the whitespace node's full MIF text, so the node is
		/// restored as it was.
		/// </summary>
		private ITagToken GenerateInedibleWhitespace(int loc, int id, MifNode previous, MifNode relevantNode, MifNode next)
		{
            string restype = "x-mif-whitespace";
			TagType flavor = TagType.Stand0ne;
       		string renderedTag = relevantNode.ToRealOuterMif();
    		string tagname = "Whitespace";
        	TagToken token = new TagToken(loc, renderedTag, restype, tagname, flavor, id);
			return token;
		}

		/// <summary>
		/// Unescapes the format, then tokenizes tabs, a leading "X:" prefix, counter forms such as
		/// "&lt;n+&gt;" or "&lt;a=1&gt;", whitespace between tags, and formatter tags. For
		/// "H:&lt;n+&gt;.\t", "H:" at index 0 becomes a Prefix token, "&lt;n+&gt;" a Counter token
		/// and the tab a Tab token. Only an empty result is skipped here.
		/// </summary>
		private ITokenizedString TokenizePgfNumFormat(int id, MifNode mn, out string  type)
		{
			Regex formatter = new Regex(string.Format(@"(?<tab>\t)|(?<goofy>^[A-Z]:|\<[a-z\s](=[0-9]*)?\+?\>)|(?<whitespace>(?<=\>)\s+(?=\<))|{0}", FormatterRegex.ToString()));
			
			List<ITagToken> tags = new List<ITagToken>();
			
			string detokenized = formatter.Replace(Regex.Unescape(mn.ValueInUnicode), match => 
	        {
				string goofy = match.Groups["goofy"].Value;
	            if (!string.IsNullOrEmpty(goofy))
	            {
					// Only a match at index 0 is named Prefix, so "<n+>" at the very start is also
					// a Prefix.
					string goofyName = match.Index == 0 ? "Prefix" : "Counter";
				    string goofyType = string.Format("x-mif-{0}-{1}", mn.Name.ToLower(), goofyName.ToLower());
        	        TagToken token = new TagToken(match.Index, match.Value, goofyType, goofyName, TagType.Open, tags.Count+1);
		            tags.Add(token);
			        return token.Marker;
	            }
	            
	            string whitespace = match.Groups["whitespace"].Value;
	            if (!string.IsNullOrEmpty(whitespace))
	            {
					TagToken wsToken = new TagToken(match.Index,"\u00A0","x-mif-whitespace", "Whitespace", TagType.Stand0ne, tags.Count+1);
					tags.Add(wsToken);
					return wsToken.Marker;
	            }
	            
	            string tab = match.Groups["tab"].Value;
	            if (!string.IsNullOrEmpty(tab))
	            {
					TagToken tabToken = new TagToken(match.Index, "\u00A0", "x-mif-tab", "Tab", TagType.Stand0ne, tags.Count+1);
					tags.Add(tabToken);
					return tabToken.Marker;
	            }

	            string tagName = match.Groups["tagName"].Value;
	            if (tagName == "$")
	            	tagName = "Variable";
	            else if (tagName == "/")
	 				tagName = "End";
                string restype = string.Format("x-mif-{0}", tagName.ToLower());
	            TagToken token2 = new TagToken(match.Index, match.Value, restype, tagName, TagType.Open, tags.Count+1);
		        tags.Add(token2);
			    return token2.Marker;
    	    });
			
			// Character codes are converted after tokenization, and the type becomes the unit's
			// restype.
			MifTokenizedString tokens = new MifTokenizedString(mn.Name, MifCharCodeConverter.ToUnicodeString(detokenized), tags);
			type = tokens.XliffType;
			
			if (tokens.IsEmpty)
				return TokenizedString.Empty;
				
			mn.InnerMif = TranslationUnit.StringFromID(id);
			return tokens;
		}
		
		/// <summary>
		/// Input equal to a registered keyword is split through StringList on 'K', and each part
		/// becomes its own segment. This mirrors the joining in GetSubflowContent.
		/// </summary>
		protected override IEnumerable<ITokenizedString> PerformSplit(ITokenizedString input)
		{
			if (Keywords.ContainsKey(input.DisplayString))
			{
				StringList keywordSplit = new StringList(input.DisplayString, 'K');
				foreach(string keyword in keywordSplit)
				{
					TokenizedString f = new TokenizedString(keyword);
					yield return f;
				}
			}
			else
			{
				foreach (ITokenizedString ts in base.PerformSplit(input))
				{
					yield return ts;
				}
			}
		}

		/// <summary>
		/// For x-mif-string, the target is parsed as XML and only its InnerText is kept, so any
		/// tags are dropped. Every other restype, including the two listed, has its segments
		/// rendered with cross-references resolved through SubflowLookup. In trial mode the text is
		/// scrambled.
		/// </summary>
		protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
		{
			string scrambled;

			switch (unit.Restype)
			{
				case "x-mif-pgfnumformat":
				case "x-mif-paraline":
					break;
				case "x-mif-string":
					XmlNodeCreator bob = XmlNodeCreator.SafeCreate("bob");
					bob.AppendInnerXml(unit.Target.Content);
					scrambled = bob.Node.InnerText;
					if (GlobalVariables.InTrial)
					{
						scrambled = TagHelpers.Scramble(scrambled,0,4);
					}
					return scrambled;
			}

			StringBuilder stringy = new StringBuilder();
			foreach (Segment seg in unit.Target)
			{
				string segstr;
				if (GlobalVariables.InTrial)
				{
					segstr = seg.TokenizedString.GetScrambledStringWithCrossReferences(SubflowLookup);
				}
				else
				{
					segstr = seg.TokenizedString.GetTaggedStringWithCrossReferences(SubflowLookup);
				}
				stringy.Append(segstr);
			}
			scrambled = stringy.ToString();
			return scrambled;
		}
		
		/// <summary>
		/// Joins the display strings of the segments with StringList on 'K', the same separator
		/// PerformSplit splits on.
		/// </summary>
		protected override string GetSubflowContent(TranslatableContent translatableContent)
		{
			StringList splout = new StringList('K');
			IEnumerable<string> substrings = translatableContent.Select(seg => seg.DisplayString);
			splout.AddRange(substrings);
			return splout.ToString();
		}
	}
}
