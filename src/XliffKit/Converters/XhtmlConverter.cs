/*
 * Converts an XHTML document into a skeleton plus an ordered list of translatable strings, and
 * later puts translations back into that skeleton. Extraction gathers nodes from the document and
 * from a clone of it in three index ranges: keyword and concept term attributes, then subflow
 * nodes, then main content nodes. Each node is replaced in the skeleton with a TranslationUnit ID
 * string, and QR codes, JSON tab widgets and hidden spans get their own handling.
 * NodesForExtraction sets TranslatabilityStartpoint and SubflowCount, GetSkeletonStrings relies on
 * those ranges and rewrites both values at its end, and GetReplacementString later reads them to
 * map subflow units. PreProcess runs before any node query because it registers the namespace
 * prefixes those XPath queries use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Web;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.HtmlKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit
{
	public class XhtmlConverter : XmlConverter
	{
		/// <summary>
		/// Set from the original file by ParseDoctype at the start of GetSkeletonStrings; when it
		/// is not null the skeleton is written through SaveWithDoctype so the doctype is kept.
		/// </summary>
		protected virtual XDocumentType Doctype { get; set; }

		public override bool IsLivePreviewCapable { get { return true; } }
		protected override string Datatype { get { return "xhtml"; } }
		protected virtual string KeywordConceptXpath { get {
			var baseString = ".//TorbeTra:keyword/@term | .//TorbeTra:concept/@term | .//TorbeTra:conceptLink/@term | .//TorbeTra:keywordLink/@term";
			return baseString + " | " + Namespaced(baseString);
		} }

		/// <summary>
		/// Patterns handed to TokenizedString.CreateFromTagged so that matching markup stays as
		/// untranslatable tags. The style and code patterns cannot run across a second opening tag
		/// of the same name, so each match covers a single block.
		/// </summary>
		protected override IEnumerable<Regex> Untranslatables
		{
			get
			{
				yield return new Regex("<\\?Pub[^>]+\\?>");
				yield return new Regex("<TorbeTra:relatedTopics[^>]+>.*?</TorbeTra:relatedTopics>");
				yield return new Regex("<!--.*?-->", RegexOptions.Singleline);
				yield return new Regex("<style((?!<style).)*?</style>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				yield return new Regex("<\\?.*?\\?>", RegexOptions.Singleline);
				yield return new Regex("<code((?!<code).)*?</code>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				yield return new Regex("<TorbeTra:equation.*?</TorbeTra:equation>", RegexOptions.Singleline);
				yield return new Regex("<TorbeTra:qrCode.*?</TorbeTra:qrCode>", RegexOptions.Singleline);
				yield return new Regex("<span class=\"C1HSecondaryPart\".*?</span>", RegexOptions.Singleline);
			}
		}

		/// <summary>
		/// Count of list entries that carry no ID of their own: 1 for each d2hml marker and 2 for
		/// each hidden-text marker and unit pair. It is subtracted from tokenizedStrings.Count
		/// wherever the next ID is computed.
		/// </summary>
		private int mResultsPlaceholdersCount;
		/// <summary>
		/// Hidden-text units already written back by GetReplacementString, so that each one fills
		/// exactly one &lt;hiddentext /&gt; placeholder.
		/// </summary>
		private List<TranslationUnit> mExportedHiddenUnits = new List<TranslationUnit>();

		public XhtmlConverter(IUrl url, string sourceLanguage, XmlDocument filter)
			: base(url, sourceLanguage, filter)
		{
		}

		/// <summary>
		/// Returns (restype, tokenized string) pairs in ID order and writes the skeleton file as a
		/// side effect. It fills SubflowCache and leaves SubflowCount and TranslatabilityStartpoint
		/// counting distinct units rather than nodes.
		/// </summary>
		protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
		{
			IList<KeyValuePair<string, ITokenizedString>> tokenizedStrings = new List<KeyValuePair<string,ITokenizedString>>();
			// Read on its own because the skeleton below is loaded without its doctype.
			Doctype = ParseDoctype();

			// Extract and tokenize
			var skeletonDoc = new XmlDocument();
			XmlDocumentWrapper.LoadWithoutDocType(skeletonDoc, Original);
			skeletonDoc = PreProcess(skeletonDoc);
			// The clone is taken after PreProcess, so index i refers to the same node in
			// skeletonNodes and xliffNodes in every loop below.
			var xliffDoc = skeletonDoc.CloneNode(true) as XmlDocument;

			//get subflow nodes
			var skeletonNodes = NodesForExtraction(skeletonDoc, false);
			// Only the clone's nodes go into SubflowNodes. Both calls set
			// TranslatabilityStartpoint and SubflowCount, and because the documents are identical
			// the values match.
			var xliffNodes = NodesForExtraction(xliffDoc, true);

			var dupSpanPattern = new Regex("<span style=\"display: none;\">(.*?)</span>");
			// A string counts as translatable only if it holds a word character. Digits count as
			// word characters, so "012" passes.
			var translatablePattern = new Regex("\\w");

			// Nodes with the same cache key share one unit and one ID.
			SubflowCache = new Dictionary<string, ISubTagToken>();
			var numDups = 0;
			for (var i = 0; i < TranslatabilityStartpoint; i++)
			{
				XmlNode n = xliffNodes[i];
				var innerText = n.InnerText.Trim();
				var key = ComputeCacheKey(n);

				var skeletonNode = skeletonNodes[i];
				var startpoint = 0;
				// Last ID used so far. For example, with 3 entries and no placeholders it is 3,
				// and the new unit gets 4.
				var previousTUCount = tokenizedStrings.Count - mResultsPlaceholdersCount; // old count

				if (!SubflowCache.ContainsKey(key))
				{
					var restype = string.Empty;
					if(n.NodeType == XmlNodeType.Attribute){
						var attr = (XmlAttribute)n;
                        if (attr != null &&
                            attr.OwnerElement != null)
                        {
                            // Offset of the value inside the owner element's markup; it stays 0
                            // for non-attribute nodes.
                            startpoint = attr.OwnerElement.OuterXml.IndexOf(innerText, StringComparison.Ordinal);
                            // For a term attribute on TorbeTra:keyword this gives
                            // "x-xhtml-torbetra:keyword-term", the substring that PerformSplit and
                            // GetReplacementString look for.
                            restype = string.Format("x-{0}-{1}-{2}", Datatype, attr.OwnerElement.Name.ToLower(), attr.Name.ToLower());
                        }
					}
					else
						restype = string.Format("x-{0}-{1}", Datatype, n.Name.ToLower());

					previousTUCount++;
					var tagToken = new SubTagToken(startpoint, innerText, restype, Datatype, n.Name, previousTUCount) { Xid = previousTUCount.ToString(CultureInfo.InvariantCulture) };
					// InnerText of an attribute is already decoded, so it is encoded again; "A &
					// B" becomes "A &amp; B".
					var tokenizedString = TokenizedString.Create(HttpUtility.HtmlEncode(innerText));
					
					tokenizedStrings.Add(new KeyValuePair<string, ITokenizedString>(restype, tokenizedString));
					SubflowCache[key] = tagToken;
				}
				else
				{
					// No new entry; the cached ID is reused and the duplicate is later removed
					// from TranslatabilityStartpoint.
					numDups++;
					previousTUCount = SubflowCache[key].ID;
				}
				skeletonNode.InnerText = TranslationUnit.StringFromID(previousTUCount);
			}
			var qrCodes = new List<XmlNode>();
			var qrCodeSkelNodes = new List<XmlNode>();
			// Second range: subflow nodes.
			for (var i = TranslatabilityStartpoint; i < SubflowCount; i++)
			{
				XmlNode n = xliffNodes[i];

				var skeletonNode = skeletonNodes[i];

				// QR codes are held back until the other subflows are done, because one QR code
				// can yield several units numbered from tokenizedStrings.Count.
				if (n.Name.ToLowerInvariant() == "torbetra:qrcode")
				{
					qrCodes.Add(n);
					qrCodeSkelNodes.Add(skeletonNode);
					continue;
				}
				var innerText=GetRelevantText(n);

				var key = ComputeCacheKey(n);
				int startpoint;
				string restype;
				if (n.NodeType == XmlNodeType.Attribute)
				{
					var attr = n as XmlAttribute;
					// Offset of the text inside the owner element's markup, or -1 when it is not
					// found there.
					startpoint = attr.OwnerElement.OuterXml.IndexOf(innerText);
					restype = string.Format("x-{0}-{1}-{2}", Datatype, attr.OwnerElement.Name.ToLower(), attr.Name.ToLower());
				}
				else
				{
					startpoint = n.ParentNode.OuterXml.IndexOf(innerText);
					restype = string.Format("x-{0}-{1}", Datatype, n.Name.ToLower());
				}
				ISubTagToken tagToken;
				if (!SubflowCache.ContainsKey(key))
				{
					// Both the ID and the Xid are the next position in the unit list.
					tagToken = new SubTagToken(startpoint, innerText, restype, Datatype, n.Name, SubflowCache.Count + 1) { Xid = (tokenizedStrings.Count - mResultsPlaceholdersCount + 1).ToString(CultureInfo.InvariantCulture) };
					ITokenizedString tokenizedString = TokenizedString.CreateFromTagged(innerText, Untranslatables);

					SubflowCache[key] = tagToken;
					tokenizedStrings.Add(new KeyValuePair<string, ITokenizedString>(restype, tokenizedString));
				}
				else
				{
					tagToken = SubflowCache[key];
				}

				// For element nodes the clone is also rewritten, so a main node that encloses this
				// subflow later tokenizes the ID and not the subflow's text again.
				skeletonNode.InnerXml = TranslationUnit.StringFromID(tagToken.ID);
				if (n.NodeType != XmlNodeType.Attribute)
					n.InnerXml = TranslationUnit.StringFromID(tagToken.ID);

			}
			//Let's process QRcodes
			for (var i = 0; i < qrCodes.Count; i++)
			{
				var node = qrCodes[i];
				var skelNode = qrCodeSkelNodes[i];
				var skelstr = skelNode.InnerXml;
				// IDs run on from the current list length; GetQRTranslatables swaps each extracted
				// part in skelstr for consecutive IDs, and both documents then receive the
				// rewritten markup.
				var qrStrings = GetQRTranslatables(node, ref skelstr, tokenizedStrings.Count+1, translatablePattern);
				for (var j = 0; j < qrStrings.Count; j++)
				{
					var ts = qrStrings[j];
					var restype = RestypeForNode(node);
					tokenizedStrings.Add(new KeyValuePair<string, ITokenizedString>(restype, ts));
				}
				skelNode.InnerXml = skelstr;
				node.InnerXml = skelstr;
			}


			// Third range: main content nodes. The inner loop can move i forward so that several
			// nodes become one unit.
			for (var i = SubflowCount; i < skeletonNodes.Count; i++)
			{
				var xliffNode = xliffNodes[i];
				var xpath = XPathHelpers.XPath(xliffNode, NamespaceManager);
				var skipCounter = 0;
				// We want to get the “common denominator” node of this node and its siblings
				// to tokenize along with them. This common denominator node might be an
				// ancestor of this one.
				//
				// An example of this scenario:
				//
				//		xliffNode		= <a class="xref">simple text</a>
				//		xliffNode.parent	= <p>
				//		next sibling	= <span class="value">more text</span>
				//	
				// In this example we need to output a single translatable string,
				// consisting of the outputs of both xliffNode and its next
				// sibling.
				for (var j = i + 1; j < xliffNodes.Count; j++)
				{
					var nextNode = xliffNodes[j];
					var nextXpath = XPathHelpers.XPath(nextNode, NamespaceManager);

					// Merging stops at the first following node whose XPath does not start with
					// the current node's XPath.
					if (!nextXpath.StartsWith(xpath)) break;

					// Nodes holding both text and child elements are not
					// tokenized together with the nodes that follow them.
					if (HasTextAndChildElements(xliffNode))
					{
						// Count how many nodes were skipped.
						skipCounter++;
						// xliffNode does not change on this path, so every following node that
						// shares the prefix is counted; once the unit is emitted, i is advanced
						// past them so they are covered by this node's unit.
						continue;
					}

					var xliffPosition = j;
					var skeletonPosition = j;
					// Called on both lists with the same pair of indexes to keep the two lists in
					// step.
					AddIntermediateChildren(xliffNode, nextNode, xliffNodes, ref xliffPosition);
					AddIntermediateChildren(skeletonNodes[i], skeletonNodes[j], skeletonNodes, ref skeletonPosition);

					// The merged node becomes the current one and i jumps to it. The unit text is
					// then taken from the last merged node.
					xliffNode = xliffNodes[j];
					xpath = XPathHelpers.XPath(xliffNodes[j], NamespaceManager);
					i = j; //move the loop 
				}


				// For example, with 5 entries of which 1 is a placeholder, startId is 5.
				var startId = tokenizedStrings.Count - mResultsPlaceholdersCount + 1; // idCounter starts at 1
				var text = GetRelevantText(xliffNode);
				var foundHiddenText = new List<string>();
				if (ConvertingDocToHelpFile) // remove hiddentext tags from source for ms help file (mshc) to make them unidentifiable in generated mshc files as they get modified during the conversion.
				{
					// Contents of each hidden span are kept in order; they are added as separate
					// units below and restored by GetReplacementString in place of each
					// <hiddentext />.
					text = dupSpanPattern.Replace(text, m => { foundHiddenText.Add(m.Groups[1].Value); return "<hiddentext />"; });
				}
				bool processAsJson = false;
				//compensate text item in sharepoint/portal web parts
				if (XmlNodeWrapper.GetAttributeString(xliffNode, "data-role", null) == "c1-widget-property"
					&& XmlNodeWrapper.GetAttributeString(xliffNode, "data-name", null) == "tabs"
					)
				{
					// The widget's text is JSON, and only its "title" values should be translated.
					processAsJson = true;
				}

				if (ConvertingDocToHelpFile && processAsJson != false)
				{
					
					// Captures the value of each "title":"..." pair, up to the next quote.
					var jsonMatch = new Regex("(?<=\"title\":\")(.*?)(?=\")");


					var tagCount = 0;
					var searchIndex = 0;
					int titleStart = 0;

					var tagTokenList = new List<TagToken>();

					var matchResult = jsonMatch.Match(text);
					// Each pass turns the text between searchIndex and the title start into a
					// Spacing token and replaces it with the placeholder marker, leaving the title
					// itself as translatable text. For [{"title":"Home"}] the first lead-up is
					// [{"title":" (titleStart 11).
					while (matchResult.Success)
					{
						titleStart = matchResult.Groups[1].Index; // 1 is the capture group

						var spacingToken = new TagToken(searchIndex, text.Substring(searchIndex, titleStart-searchIndex), string.Empty, string.Empty, TagType.Spacing, tagCount++);
						tagTokenList.Add(spacingToken); // add the leadup
						var tokenStrBuilder = new StringBuilder();
						tokenStrBuilder.Append(text.Substring(0, searchIndex));
						tokenStrBuilder.Append(TagHelpers.PlaceholderMarker);
						tokenStrBuilder.Append(text.Substring(titleStart));
						text = tokenStrBuilder.ToString();

						searchIndex += matchResult.Groups[1].Value.Length + 1;
						matchResult = jsonMatch.Match(text, searchIndex);
					}

					// Text after the last title becomes a final Spacing token. If no title
					// matched, the whole text becomes one token and only the marker is left.
					if (searchIndex < text.Length) // spacing from the end
					{
						var spacingTagToken = new TagToken(searchIndex, text.Substring(searchIndex), string.Empty, string.Empty, TagType.Spacing, tagCount++);
						tagTokenList.Add(spacingTagToken); // add the spacing
						text = text.Substring(0, searchIndex) + TagHelpers.PlaceholderMarker; // add the placeholder
					}

					var tokenizedString = new TokenizedString(text, tagTokenList);
					tokenizedString.Consolidate();
					tokenizedStrings.Add(new KeyValuePair<string, ITokenizedString>(RestypeForNode(xliffNode), tokenizedString));
					
					var lookupString = TranslationUnit.StringFromID(startId);
					var skelNode = skeletonNodes[i];
					// The skeleton node receives the ID of the single unit built from the JSON.
					skelNode.InnerXml = lookupString;


				}
				else
				{

					//tag up text, replace with unique id
					ITokenizedString ts = TokenizeXml(startId, xliffNode, text);

					var d2hml = false;
					if (ConvertingDocToHelpFile)
					{
						// let's see if these tagtokens have a v2 d2hml tag in there
						var d2hmls = xliffNode.LookupDescendantsWithAttribute(null, "d2hml");
						d2hml = (d2hmls.Count > 0);
					}
					if (!ts.IsEmpty || d2hml)
					{
						if (translatablePattern.IsMatch(ts.DisplayString) || ts.IsEmpty && d2hml)
						{
							// cloning the ITokenizedString into two pieces, a prefix/suffix and a 'meat inside' if there are spaces or untranslatables involved
							var origString = ts.Clone() as ITokenizedString;

							ts.DetachEmptyTokenPrefix();
							ts.DetachEmptyTokenSuffix();

							var meat = ts.Meat;

							if ((!meat.IsEmpty && !string.IsNullOrEmpty(meat.DisplayString.Trim())) || d2hml)
							{
								// only note the PHs as Skeletons if we have a meat and bones situation
                                var restype = RestypeForNode(xliffNode);

                                if (d2hml)
                                {
                                    // A marker entry with a null string goes before the unit and
                                    // is counted as a placeholder, so it does not shift later IDs.
                                    tokenizedStrings.Add(new KeyValuePair<string, ITokenizedString>("NEXT_IS_D2HLINKTAG", null));
                                    tokenizedStrings.Add(new KeyValuePair<string, ITokenizedString>(restype, origString));
                                    mResultsPlaceholdersCount++;
                                }
                                else
                                {
                                    tokenizedStrings.Add(new KeyValuePair<string, ITokenizedString>(restype, origString));
                                }

                                var lookupString = TranslationUnit.StringFromID(startId);
                                var skelNode = skeletonNodes[i];

								// For input elements the ID goes into the value attribute, and
								// into the contents only when there is no value attribute.
								if (ConvertingDocToHelpFile && skelNode.Name == "input")
								{
									// update @value for placeholders in scripts such as <input type="submit" value="Create File"> 
									var swapAttr = XmlNodeWrapper.GetAttribute(skelNode, "value");
									if (swapAttr != null)
									{
										swapAttr.Value = lookupString;
									}
									else
									{
										skelNode.InnerXml = lookupString;
									}
								}
								else
								{
									skelNode.InnerXml = lookupString;
								}

								// Skips the nodes counted by skipCounter, since this unit already
								// contains their text.
								i += skipCounter;
								skipCounter = 0;

								// due to a bug finding its way to the mshc that kills hiddentext
								// we add the hiddentext back in as a tu
								foreach (var foundHiddenTextItem in foundHiddenText)
								{
									// Each hidden span becomes a marker plus a unit. Both are
									// counted as placeholders, so the main ID sequence continues
									// as if they were not there.
									tokenizedStrings.Add(new KeyValuePair<string, ITokenizedString>("NEXT_IS_HIDDENTEXT", null));
									tokenizedStrings.Add(new KeyValuePair<string, ITokenizedString>(restype, TokenizedString.CreateFromTagged(foundHiddenTextItem)));
									mResultsPlaceholdersCount += 2;
								}
							}
						}
					}
				}
			}
			if (Doctype == null)
				XmlDocumentWrapper.SaveAsXhtml(skeletonDoc, Skeleton, Encoding.UTF8);
			else
				SaveWithDoctype(skeletonDoc, Skeleton);


			// Duplicates produced no units, so both counters are reduced to distinct units. For
			// example, 4 keyword nodes with 1 duplicate plus 3 distinct subflows turn
			// TranslatabilityStartpoint from 4 into 3 and SubflowCount from 7 into 6.
			SubflowCount = SubflowCache.Count;

			TranslatabilityStartpoint -= numDups;

			return tokenizedStrings;
		}

		/// <summary>
		/// Parses the skeleton markup into an XDocument, puts Doctype first and writes the result
		/// to u.
		/// </summary>
		private void SaveWithDoctype(XmlNode doc, IUrl u)
		{
			var xdoc = XDocument.Parse(doc.InnerXml); // we are expecting well formatted markup, so im not passing this through CleanXhtml() first
			xdoc.AddFirst(Doctype);
			xdoc.Save(u);
		}

		/// <summary>
		/// Returns the translatable parts of a QR code's text and replaces each one in
		/// updatedSkeleton with IDs numbered from id upward. mailto: codes yield nothing.
		/// </summary>
		private List<ITokenizedString> GetQRTranslatables(XmlNode qrNode, ref string updatedSkeleton, int id, Regex alpha)
		{
			var retList = new List<ITokenizedString>();
			if (!qrNode.InnerText.Trim().StartsWith("mailto:")) //ignore mailto
			{

				if (qrNode.InnerText.Trim().StartsWith("MECARD:"))
				{
					//compensate for vcard
					//"MECARD:N:name;ORG:company;TEL:number;EMAIL:address;ADR:address;URL:link;NOTE:text;"
					var mc = Regex.Match(qrNode.InnerText.Trim(), "MECARD:(.*);");
					// For "MECARD:N:Ann;TEL:555;;" the greedy group captures "N:Ann;TEL:555;".
					// Splitting on semicolons that are not escaped gives "N:Ann", "TEL:555" and
					// empty parts, which are skipped. Both values become units, because digits
					// also match alpha.
					var contactList = mc.Groups[1].Value;
					var parts = Regex.Split(contactList, @"(?<!\\);");
					foreach (var p in parts)
					{
						// Snapshot of the count, so that the skeleton is rewritten and the ID
						// advanced only when this field added a unit.
						var tucount = retList.Count;
						if (string.IsNullOrEmpty(p))
							continue;
						var ci = p.IndexOf(':');
						var prefix = p.Substring(0, ci);
						var suffix = p.Substring(ci + 1);
						if (prefix == "N" ||
							prefix == "ORG" ||
							prefix == "TEL" ||
							prefix == "EMAIL" ||
							prefix == "ADR" ||
							prefix == "URL" ||
							prefix == "NOTE"
							)
						{
							if (suffix.Trim() != "" && alpha.IsMatch(suffix))
							{
								retList.Add(new TokenizedString(suffix));
							}

						}

						if (tucount < retList.Count)
						{
							// The field keeps its name and only its value becomes the ID;
							// string.Replace changes every occurrence of the field in the
							// skeleton.
							updatedSkeleton = updatedSkeleton.Replace(p, p.Replace(suffix, TranslationUnit.StringFromID(id)));
							id++;
						}

					}
				}
				else if (qrNode.InnerText.Trim().StartsWith("smsto:"))
				{
					// compensate for text protocol
					// "smsto:012:[message goes here]"
					var mc = Regex.Match(qrNode.InnerText.Trim(), "smsto:(.*)");
					var numberMessage = mc.Groups[1].Value;
					// "smsto:012:Hello" splits into "012" and "Hello", and both become units
					// because digits match alpha.
					var parts = numberMessage.Split(':');
					foreach (var p in parts)
					{
						if (string.IsNullOrEmpty(p) || p.Trim() == "" || !alpha.IsMatch(p)) continue;
						retList.Add(new TokenizedString(p));
						updatedSkeleton = updatedSkeleton.Replace(p, TranslationUnit.StringFromID(id));
						id++;
					}
				}
				else //only checked QRCodes
				{
					// Any other QR code is one unit made of its whole inner markup. The skeleton
					// match uses the trimmed text.
					var b = qrNode.InnerXml;
					if (b.Trim() != "" && alpha.IsMatch(b))
					{
						retList.Add(new TokenizedString(b));
						updatedSkeleton = updatedSkeleton.Replace(b.Trim(), TranslationUnit.StringFromID(id));
						id++;
					}
				}

			}
			return retList;
		}

		private XDocumentType ParseDoctype()
		{
			// DocumentType is null when the original has no doctype.
			var xdoc = new XDocument().Load(Original);
			return xdoc.DocumentType;
		}

		/// <summary>
		/// Builds one ordered list: term attributes with non-blank text, then SubflowXpath nodes
		/// with non-blank text, then every Xpath node with no filter. TranslatabilityStartpoint
		/// marks the end of the first group and SubflowCount the end of the second; when
		/// addSubflows is set, both groups are also added to SubflowNodes.
		/// </summary>
		protected override IList<XmlNode> NodesForExtraction(XmlDocument doc, bool addSubflows)
		{
			var retList = new List<XmlNode>();
			if (!string.IsNullOrEmpty(KeywordConceptXpath))
			{
				var nodes = doc.DocumentElement.SelectNodes(KeywordConceptXpath, NamespaceManager).Cast<XmlNode>();
				var filtered = nodes.Where(kw => kw.InnerText.Trim().Length > 0);
				if (addSubflows)
					SubflowNodes.AddRange(filtered);
				retList.AddRange(filtered);
			}
			TranslatabilityStartpoint = retList.Count;

			if (!string.IsNullOrEmpty(SubflowXpath))
			{
				var attributes = doc.DocumentElement.SelectNodes(SubflowXpath, NamespaceManager).Cast<XmlNode>();
				var filtered = attributes.Where(attr => attr.InnerText.Trim().Length > 0);
				if (addSubflows)
					SubflowNodes.AddRange(filtered);
				retList.AddRange(filtered);
			}
			SubflowCount = retList.Count;

			var baseList = doc.DocumentElement.SelectNodes(Xpath, NamespaceManager).Cast<XmlNode>();
			retList.AddRange(baseList);
			return retList;
		}

		protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
		{
			// Scrambling in trial mode is requested by default.
			return GetReplacementString(xlf, unit, true);
		}

		protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit, bool scrambleIfTrial)
		{
			var replacementString = string.Empty;
			if(SubflowCount == 0){
				replacementString = base.GetReplacementString(xlf, unit, scrambleIfTrial);
			}
			else
			{
				//Some common variables //
				TranslatableContent docTranslations;
				// Source restoration writes back the segmented source, falling back to the plain
				// source when there is none; otherwise the translation is used.
				if (SourceRestorationMode)
					docTranslations = unit.SegSource ?? unit.Source;
				else
					docTranslations = unit.TranslationContent;

				if (unit.Restype.Contains("torbetra:keyword") ||
					unit.Restype.Contains("torbetra:concept"))
					return GetCommaDelimitedAttributeContent(docTranslations);

				// Untranslatable units plus the first SubflowCount − TranslatabilityStartpoint
				// translation units are mapped from unit ID to subflow content, and
				// GetSpacedString is given that mapping for the unit text.
				var subflowUnits = xlf.UntranslatableUnits.Union(xlf.TranslationUnits.Take(SubflowCount - TranslatabilityStartpoint));
				var unitSubflowMapping = subflowUnits.Select(unt => new { unt = unt, subTN = (SourceRestorationMode ? unt.SegSource ?? unt.Source : unt.TranslationContent) });
				var subflowMapping = unitSubflowMapping.Select(a => new { a.unt, subflowContent = GetSubflowContent(a.subTN) }).Select(a => new KeyValuePair<string, string>(a.unt.ID, a.subflowContent));

				replacementString = docTranslations.GetSpacedString(subflowMapping, GlobalVariables.InTrial && !SourceRestorationMode && scrambleIfTrial);
			}

			
			var hiddenTextPattern = new Regex("<hiddentext />");
			// Each <hiddentext /> is replaced, in the order of xlf.TranslationUnits, by the next
			// excluded hidden-text unit not yet exported, wrapped in a hidden span. When none is
			// left the placeholder is removed.
			replacementString = hiddenTextPattern.Replace(replacementString, m =>
				{
					foreach (var hiddenTu in xlf.TranslationUnits)
					{
						if (hiddenTu.IsExcluded && hiddenTu.IsHiddentext && !mExportedHiddenUnits.Contains(hiddenTu))
						{
							mExportedHiddenUnits.Add(hiddenTu);
							return "<span style=\"display: none;\">" + base.GetReplacementString(xlf, hiddenTu, scrambleIfTrial) + "</span>";
						}
					}
					return string.Empty;
				});



			return replacementString;
		}

		protected override XmlDocument PreProcess(XmlDocument doc)
		{
			doc.InnerXml = doc.InnerXml.Replace("<?Pub Caret?>", string.Empty);
			
			// Find all namespaces and add them to the NamespaceManager for X(HT)ML
			BuildNamespaceManager(doc);
			var defaultNamespacePattern = new Regex("xmlns=\"(?<defns>[^\"]+)\"");
			// Default namespace declarations are removed unless they equal XhtmlURI, so elements
			// in other default namespaces become unqualified in the markup.
			doc.InnerXml = defaultNamespacePattern.Replace(doc.InnerXml, m => !m.Groups["defns"].Value.Equals(XmlDocumentWrapper.XhtmlURI) ? string.Empty : m.Value);

            return base.PreProcess(doc);
		}

		private string Namespaced(string xpath)
		{
			// Adds "xhtml:" to each step name that follows '/' or '[' and has no prefix of its
			// own; "//p/span" becomes "//xhtml:p/xhtml:span". Names that already have a prefix and
			// attribute steps stay unchanged.
			var namespacedPattern = new Regex("([/\\[])([\\w\\d]+(?=([^:\\w\\d]|$)))");
			return namespacedPattern.Replace(xpath, m => string.Format("{0}xhtml:{1}", m.Groups[1].Value, m.Groups[2].Value));
		}

		//xhtml segmentation 
		protected override IEnumerable<ITokenizedString> PerformSplit(string type, ITokenizedString input)
		{
			// Keyword and concept units yield each segment on its own. QR code units are joined
			// into one string with ';' escaped as '\;'. Content without a br tag
			// (case-insensitive) is returned unsplit, and anything else goes to the base splitter.
			var tags = input.Tags;

			if (type.Contains("torbetra:keyword") ||
				type.Contains("torbetra:concept"))
			{
				foreach (var term in input)
					yield return term;
				yield break;
			}
			if (type == "x-xhtml-generic-torbetra:qrcode")
			{
				var skelsplits = new StringList(';');
				skelsplits.AddRange(input.Select(seg => seg.DisplayString.Replace(";", "\\;")));

				yield return new TokenizedString(skelsplits.ToString());
				yield break;
			}
			if (tags.Where(tag => tag.Name.ToLower().Equals("br")).Count() == 0)
			{ // This is no segmented content
				yield return input;
			}
			else
			{
                foreach (var val in base.PerformSplit(type, input))
                {
                    yield return val;
                }
        	}
		}

		private void BuildNamespaceManager(XmlDocument doc)
		{
			//Build NamespaceManager
			NamespaceManager.AddNamespace("xhtml", XmlDocumentWrapper.XhtmlURI);
			NamespaceManager.AddNamespace("dita", XmlDocumentWrapper.DitaURI);
			NamespaceManager.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);

			var namespacePattern = new Regex("xmlns(:(?<prefix>[^=]+))?=[\"'](?<namespace>[^\"']+)");
			var matches = namespacePattern.Matches(doc.InnerXml);

			foreach (Match match in matches)
			{
				var prefix = string.Empty;
				if (match.Groups["prefix"].Success)
				{
					prefix = match.Groups["prefix"].Value;
				}
				NamespaceManager.AddNamespace(prefix, match.Groups["namespace"].Value);
			}
		}

		protected override string GetSubflowContent(TranslatableContent translatableContent)
		{
			// Keyword and concept content is joined with ';' and converted for use as attribute
			// text; other content goes through the base method.
			if (translatableContent.Datatype.Contains("torbetra:concept") ||
				translatableContent.Datatype.Contains("torbetra:keyword"))
				return GetCommaDelimitedAttributeContent(translatableContent).ToXmlAttributeText();
			return base.GetSubflowContent(translatableContent);
		}

		protected string GetCommaDelimitedAttributeContent(TranslatableContent tc)
		{
			var skelsplits = new StringList(';');
			// Each segment's ';' is escaped as '\;' before the segments go into a StringList
			// created with ';' as its separator.
			skelsplits.AddRange(tc.Select(seg => seg.DisplayString.Replace(";", "\\;")));

			return skelsplits.ToString();
		}
	}
}
