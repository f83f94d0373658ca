/*
 * Converts XML bilingual files, which carry both source and target text, to and from translation
 * units. GetSkeletonStrings selects source, target and status nodes through the XPath properties
 * and replaces each extracted text with an ID placeholder in a skeleton copy. Extract turns the
 * collected tuples into units. Restore later walks the skeleton line by line and swaps each
 * placeholder for source or translation. CurrentSegmentType is shared between Restore and
 * GetReplacementString and decides which of the two texts is written for each placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit
{
	/// <summary>
	/// Subclasses supply the XPaths and tag strings. Every default is an empty string, and
	/// string.Contains("") is true, so an unoverridden tag matches every skeleton line.
	/// </summary>
	public abstract class BilingualConverter : XmlConverter
	{
		public string TargetLanguage { get; set; }
		/// <summary>
		/// Starts empty; it is exposed through Untranslatables and passed to CreateFromTagged when
		/// tokenizing.
		/// </summary>
		private List<Regex> mUntranslatables = new List<Regex>();

		/// <summary>
		///     Xpath for the original source text in the xml bilingual file
		/// </summary>
		protected virtual string SourceXpath { get { return string.Empty; } }
		/// <summary>
		///     Xpath for the translated text (if any) in the xml bilingual file
		/// </summary>
		protected virtual string TargetXpath { get { return string.Empty; } }

		/// <summary>
		///     Xpath for the translation status
		/// </summary>
		protected virtual string SegmentStatusXpath { get { return string.Empty; } }

		protected virtual string TranslatedStatusStringForThisFileFormat { get { return string.Empty; } }

		protected override IEnumerable<Regex> Untranslatables
		{
			get
			{
				return mUntranslatables;
			}
		}

		public BilingualConverter(IUrl url, string sourceLanguage, string targetLanguage, XmlDocument filter)
			: base(url, sourceLanguage, filter)
		{
			this.TargetLanguage = targetLanguage;
		}

		protected virtual string SourceTag { get { return string.Empty; } }
		protected virtual string TargetTag { get { return string.Empty; } }
		protected virtual string SegStatTag { get { return string.Empty; } }
		protected virtual string SegStatExclusionTag { get { return string.Empty; } }
		protected virtual string TranslationUnitStartingTag { get { return string.Empty; } }
		protected virtual string TranslationUnitEndingTag { get { return string.Empty; } }

		/// <summary>
		/// Set while Restore scans lines and read by GetReplacementString; Restore resets it to
		/// Others when it finishes.
		/// </summary>
		protected SegmentType CurrentSegmentType { get; set; }


		public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
		{
			var idFinder = GetIdFinder();
			var translationUnits = xliff.TranslationUnits;
			// Extract marks units whose numeric ID is at or below this count as untranslatable.
			TranslatabilityStartpoint = xliff.UntranslatableCount;
			string[] lines = System.IO.File.ReadAllLines(inFile.ToFileSystemPath());

			FileSystem.Shared.CreateDirectory(outFile.ToFolder());
			// Clears the read-only flag so the StreamWriter below can overwrite an existing output
			// file.
			if (outFile.DoesExist() && FileSystem.Shared.IsReadOnly(outFile)) {
				FileSystem.Shared.TrySetReadOnly(outFile, false);
			}

			TranslationUnit currentUnit = null;
			bool inATranslationUnit = false;
			bool isNonTranslatedSegmentOpen = false;
			// Positional cursor into translationUnits, so units must be in the same order as the
			// status lines in the skeleton.
			int currentUnitIndex = 0;
			using (var writer = new StreamWriter(outFile.ToFileSystemPath())) {
				foreach (string l in lines) {
					string line = l;
					if (line == null) {
						break;
					}
					// A whole-line check that sets the segment type for placeholders whose line
					// has no source or target tag before them.
					if (line.Contains(SourceTag)) {
						CurrentSegmentType = SegmentType.SegSource;
					} else if (line.Contains(TargetTag)) {
						CurrentSegmentType = SegmentType.Target;
					}
					line = idFinder.Replace(line, m => {
						// Inside the callback, line still holds the text before replacement, so
						// m.Index is valid here. Whichever tag occurs last before the match
						// decides the type; for "<source>{a}</source><target>{b}", b gets Target.
						int sourceAt = line.LastIndexOf(SourceTag, m.Index), targetAt = line.LastIndexOf(TargetTag, m.Index);
						if (sourceAt >= 0 || targetAt >= 0) CurrentSegmentType = sourceAt > targetAt ? SegmentType.SegSource : SegmentType.Target;
						var id = m.Groups["id"].Value;
						if (string.IsNullOrEmpty(id)) {
							throw new Exception("Invalid replacement string found in the skeleton file");
						}
						// IDs are looked up among the translatable units first, then among the
						// untranslatable ones.
						var unit = translationUnits.Where(u => u.ID == id).FirstOrDefault();
						if (unit == null) {
							unit = xliff.UntranslatableUnits.Where(u => u.ID == id).FirstOrDefault();
						}
						string replacement = GetReplacementString(xliff, unit);
						// An empty result falls back to the original text except in target
						// segments, where an empty target stays empty.
						if (string.IsNullOrEmpty(replacement) && CurrentSegmentType != SegmentType.Target) {
							replacement = unit.Original;
						}
						
						// A captured quote character is written on both sides of the
						// attribute-escaped text; an rtf match is RTF-escaped instead.
						if (m.Groups["attributeChecker"].Length > 0) {
							return string.Format("{0}{1}{0}", 
								m.Groups["attributeChecker"].Value, 
								replacement.ToXmlAttributeText());
						} else if (m.Groups["rtf"].Success) {
							return RtfTokenizer.Escape(replacement);
						} else {
							return replacement;
						}
					});
					if (line.Contains(TranslationUnitStartingTag)) {
						inATranslationUnit = true;
					}
					// An empty exclusion tag matches every line, so status lines are processed
					// only when a subclass returns a non-empty exclusion tag or null.
					if (inATranslationUnit && line.Contains(SegStatTag)) {
						if (SegStatExclusionTag == null || !line.Contains(SegStatExclusionTag)) {
							// A second status line inside the same unit moves to the next
							// translation unit.
							if (currentUnit != null) {
								currentUnitIndex++;
							}
							isNonTranslatedSegmentOpen = true;
							currentUnit = translationUnits[currentUnitIndex];
							ReplaceSegStatLines(currentUnit, ref line);
						}
					}
					if (line.Contains(TranslationUnitEndingTag)) {
						if (!isNonTranslatedSegmentOpen && currentUnit != null) {
							InsertSegStatLines(currentUnit, writer);
						}
						// Advances past the unit consumed in this block so the next block gets the
						// following unit.
						if (currentUnit != null) {
							currentUnitIndex++;
						}
						currentUnit = null;
						inATranslationUnit = false;
						isNonTranslatedSegmentOpen = false;
					}
					// The line is written after any inserted status lines, so those lines come
					// before the unit's closing tag.
					writer.WriteLine(line);
				}
			}
			CurrentSegmentType = SegmentType.Others;
		}

		protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
		{
			// Source restoration and source segments both yield the original text. A target whose
			// OutputContent is empty yields that empty string, which Restore keeps for targets.
			// Anything else yields the translation.
			if (SourceRestorationMode) {
				return unit.Original;
			} else if (CurrentSegmentType == SegmentType.SegSource) {
				return unit.Original;
			} else {
				if (CurrentSegmentType == SegmentType.Target 
					&& unit.Target.OutputContent == "") {
					return unit.Target.OutputContent;
				} else {
					return unit.Translation;
				}
			}
		}

		protected virtual void InsertSegStatLines(TranslationUnit tu, StreamWriter writer)
		{}
		protected virtual void ReplaceSegStatLines(TranslationUnit tu, ref string line)
		{}

		protected virtual string LingoAcceptedToFileAcceptedTranslation(TranslationUnit tu)
		{
			// Returns the format's translated-status string when the target is Translated or its
			// first segment is Accepted, and null otherwise.
			return (tu.Target.State == TargetState.Translated || 
				(tu.Target.Segments.Count > 0 && tu.Target.Segments[0].Status == SegmentStatus.Accepted)) ? TranslatedStatusStringForThisFileFormat : null;
		}

		public override IEnumerable<TranslationUnit> Extract(IUrl original, IUrl skeleton)
		{
			this.Original = original;
			this.Skeleton = skeleton;
			var unitList = new List<TranslationUnit>();
			foreach (var t in GetSkeletonStrings()) {
				var restype = t.Item1;
				var source = t.Item2;
				var target = t.Item3;
				var translationStatus = t.Item4;

				// IDs are 1-based and follow tuple order, matching the placeholder numbering in
				// GetSkeletonStrings. For example, the third tuple becomes "3".
				var unit = new TranslationUnit((unitList.Count + 1).ToString());
				unit.Restype = restype;

				// Non-numeric IDs map to int.MaxValue and stay translatable. With a startpoint of
				// 3, units "1" to "3" are not translatable.
				if (Value.GetIntValue(unit.ID, int.MaxValue) <= TranslatabilityStartpoint) {
					unit.CanTranslate = false;
				}

				unit.Source = new SourceTranslatableContent(source);
				unit.SegSource = new TranslatableContent(ContentElementType.SegSource);

				unit.Target = new TranslatableContent(ContentElementType.Target, target);
				var current = 0;
				var append = false;
				ExtractIndividual(ref unit, source, target, ref append, ref current, restype);

				AssignTranslationStatus(translationStatus, unit);
				unitList.Add(unit);
			}

			return unitList;
		}

		protected virtual void AssignTranslationStatus(string translationStatus, TranslationUnit unit)
		{
			foreach (var seg in unit.Target.Segments) {
				// With the default empty status string, a unit without a status node also has an
				// empty status, so it compares equal and is marked Accepted.
				seg.Status = (TranslatedStatusStringForThisFileFormat == translationStatus) ? SegmentStatus.Accepted : SegmentStatus.Unprocessed;
			}
			unit.Target.Status = (TranslatedStatusStringForThisFileFormat == translationStatus) ? SegmentStatus.Accepted : SegmentStatus.Unprocessed;
		}

		/// <summary>
		/// Tuple Item1 indicates the restype, Item2 is source tokenized text, Item3 is target tokenized text
		/// Item4 is translationStatus
		/// </summary>
		protected virtual IEnumerable<Tuple<string, ITokenizedString, ITokenizedString, string>> GetSkeletonStrings()
		{
			var unitList = new List<Tuple<string, ITokenizedString, ITokenizedString, string>>();

			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, this.Original);
			doc = PreProcess(doc);

			// Text is read from the clone while placeholders are written into doc. Both lists come
			// from the same method on identical documents, so index i refers to the same node in
			// each.
			var skeletonDoc = doc.CloneNode(true) as XmlDocument;


			var nodes = NodesForExtraction(doc);
			var skeletonNodes = NodesForExtraction(skeletonDoc);

			for (int i = 0; i < nodes.Count; i++) {
				var item = skeletonNodes[i];
				var xpathForNote = item.Item1.XPath(this.NamespaceManager);
				var xpathForSourceNode = item.Item2 == null ? string.Empty : item.Item2.XPath(this.NamespaceManager); 


				// Counts nested nodes that are passed over after this node is extracted; this only
				// applies when a unit is added.
				int skipNumber = 0;
				// Looks ahead at nodes nested under the current one. The test uses the target
				// XPath when there is a target and the source XPath when there is not, since every
				// string starts with "". Mixed content keeps the outer node; otherwise the scan
				// moves to the inner node.
				for (int k = i + 1; k < nodes.Count; k++) {
					var targetItem = skeletonNodes[k];
					var targetSubXpath = targetItem.Item1.XPath(this.NamespaceManager);

					var targetSourceXpath = targetItem.Item2 == null ? string.Empty : targetItem.Item2.XPath(this.NamespaceManager);

					if ((!targetSubXpath.StartsWith(xpathForNote) && item.Item2 == null)
					    || (!targetSourceXpath.StartsWith(xpathForSourceNode)))
					{
						break;
					} else {
						if (HasTextAndChildElements(item.Item1) || HasTextAndChildElements(item.Item2)) {
							// skip this one
							skipNumber++;
						} else {
							// set item as the next one
							i = k;
							item = targetItem;
							xpathForNote = targetSubXpath;
							xpathForSourceNode = targetSourceXpath;
						}
					}
				}
				if (!string.IsNullOrEmpty(item.Item1.InnerText.Trim())) {// if contains innerText
					bool hasTargetNode = (item.Item2 != null);
					string sourceString = GetRelevantText(item.Item1).Trim();
					// If there is no targetNode, use an empty targetString
					string targetString = hasTargetNode ? GetRelevantText(item.Item2).Trim() : string.Empty;
					string translationStatus = item.Item3 == null ? string.Empty : TranslationStatusAttributeValue(item.Item3);
					ITokenizedString sourceV;
					ITokenizedString targetV;

					// it is a rtf String
					bool isARtfString = sourceString.StartsWith (@"{\rtf");
					if (isARtfString) {
						sourceV = TokenizedString.CreateFromRtf(sourceString);
						targetV = TokenizedString.CreateFromRtf(targetString);
					} else {
						sourceV = TokenizedString.CreateFromTagged(sourceString, Untranslatables);
						targetV = TokenizedString.CreateFromTagged(targetString, Untranslatables);
					}

					if (!sourceV.IsEmpty) {
						// These untrimmed copies keep the full text for placeholder substitution
						// after the empty tokens are detached.
						ITokenizedString hardSource = sourceV.Clone() as ITokenizedString;
						ITokenizedString hardTarget = targetV.Clone() as ITokenizedString;
						if (!IsGoingToDisplayDetatchedEmpty) {
							sourceV.DetachEmptyTokenPrefix();
							sourceV.DetachEmptyTokenSuffix();
						}
						var sourceMeat = sourceV.Meat;
						if (!IsGoingToDisplayDetatchedEmpty) {
							targetV.DetachEmptyTokenPrefix();
							targetV.DetachEmptyTokenSuffix();
						}
						var targetMeat = targetV.Meat;

						bool exceptionNotCaught = true;
						// If trimming the empty prefix or suffix leaves markup that does not parse
						// inside a wrapper element, the untrimmed strings are used instead.
						try {
							XElement.Parse(string.Format("<d>{0}</d>", sourceMeat.TaggedString));
							XElement.Parse(string.Format("<d>{0}</d>", targetMeat.TaggedString));
						} catch (System.Xml.XmlException) {
							exceptionNotCaught = false;
						}
						if (!exceptionNotCaught) {
							sourceMeat = sourceV;
							targetMeat = targetV;
						}


						// If the meat String is empty, do nothing
						if (!sourceMeat.IsEmpty && !String.IsNullOrEmpty(sourceMeat.DisplayString.Trim())) {
							string sourceStr;
							string targetStr;
							// Attribute nodes are compared by display text and element nodes by
							// tagged text, because attribute values hold no markup.
							if (item.Item1.NodeType == XmlNodeType.Attribute) {
								sourceStr = sourceMeat.DisplayString;
								targetStr = targetMeat.DisplayString;
							} else {
								sourceStr = sourceMeat.TaggedString;
								targetStr = targetMeat.TaggedString;
							}
							var restype = RestypeForNode(item.Item1);
							unitList.Add(new Tuple<string, ITokenizedString, ITokenizedString, string>(restype, sourceMeat, targetMeat, translationStatus));

							// Count is read after the Add, so the placeholder number equals the ID
							// that Extract gives this tuple.
							string replacementText = TranslationUnit.StringFromID(unitList.Count);
							XmlNode sourceReplacingNode = nodes[i].Item1;
							XmlNode targetReplacingNode = nodes[i].Item2;

							// If the whole text is the extracted part, the node content becomes
							// the placeholder. If the display text no longer appears in the full
							// string, the part is swapped in the tokenized or plain string.
							// Otherwise the matching text is replaced in place.
							if (sourceString.Equals(sourceStr)) {
								sourceReplacingNode.InnerXml = replacementText;
							} else if (!hardSource.ComparisonString.Contains(sourceMeat.DisplayString)) {// is in an attribute, has thus been replaced automatically, a dot at the end for example
								if (!sourceString.Contains(sourceMeat.TaggedString)) {
									sourceReplacingNode.InnerXml = hardSource.ReplaceMeat(sourceMeat, TokenizedString.Create(replacementText)).TaggedString;
								} else {
									sourceReplacingNode.InnerXml = sourceString.Replace(sourceMeat.TaggedString, replacementText);
								}
							} else {
								sourceReplacingNode.InnerXml = hardSource.ReplaceText(sourceStr, replacementText).TaggedString;
							}

							if (targetReplacingNode != null) {
								if (targetString.Equals(targetStr)) {
									targetReplacingNode.InnerXml = replacementText;
								} else if (!hardTarget.ComparisonString.Contains(targetMeat.DisplayString)) {// is in an attribute, has thus been replaced automatically, a dot at the end for example
									if (!targetString.Contains(targetMeat.TaggedString)) {
										targetReplacingNode.InnerXml = hardTarget.ReplaceMeat(targetMeat, TokenizedString.Create(replacementText)).TaggedString;
									} else {
										targetReplacingNode.InnerXml = targetString.Replace(targetMeat.TaggedString, replacementText);
									}
								} else {
									targetReplacingNode.InnerXml = hardTarget.ReplaceText(targetStr, replacementText).TaggedString;
								}
							}
							i += skipNumber;
						}
					}
				}
			}

			XmlDocumentWrapper.Save(doc, this.Skeleton);

			return unitList;
		}

		/// <summary>
		/// This method should return a Tuple having item1 of type XmlNode as
		/// source and item2 as target and item3 as translationstatus which are to be extracted and translated individually
		/// Note: Source and Target nodes muust contain the same content, except for tags with different values
		/// Uses XPath for SourceXpath where it has to have the same value as the TargetXpath
		/// </summary>
		protected virtual IList<Tuple<XmlNode, XmlNode, XmlNode>> NodesForExtraction(XmlDocument doc)
		{
			var nodes = from XmlNode node in doc.SelectNodes(this.Xpath, this.NamespaceManager)
						select node;
			var sourceNodes = from XmlNode node in doc.SelectNodes(this.SourceXpath, this.NamespaceManager)
				select node;
			var targetNodes = from XmlNode node in doc.SelectNodes(this.TargetXpath, this.NamespaceManager)
				select node;
			var statusNodes = from XmlNode node in doc.SelectNodes(this.SegmentStatusXpath, this.NamespaceManager)
				select node;

			List<XmlNode> baseXmlList = new List<XmlNode>(nodes);
			List<XmlNode> sourceList = new List<XmlNode>(sourceNodes);
			List<XmlNode> targetList = new List<XmlNode>(targetNodes);
			List<XmlNode> statusList = new List<XmlNode>(statusNodes);
			List<Tuple<XmlNode, XmlNode, XmlNode>> resultList = new List<Tuple<XmlNode, XmlNode, XmlNode>>();
			int targetXmlNodeIndex = 0;
			int statusXmlNodeIndex = 0;
			// Source nodes drive the pairing. Target and status cursors advance only when their
			// node's XPath begins with the source's base XPath, so an unmatched target waits for a
			// later source. For example, /r/u[1]/target pairs with /r/u[1]/source.
			for (int sourceIndex = 0; sourceIndex < sourceList.Count; sourceIndex++) {
				var sourceNode = sourceList[sourceIndex];
				var targetNode = default(XmlNode); // this is a null XmlNode
				var statusNode = default(XmlNode);

				if (targetList.Count > targetXmlNodeIndex) {
					// get Target Node
					var baseItemIndex = CalculateBaseOfSourceNode(ref baseXmlList, ref sourceNode);

					var xpathForBaseItem = baseItemIndex >= 0 ? baseXmlList[baseItemIndex].XPath(this.NamespaceManager) : string.Empty;
					var xpathForTargetItem = targetList[targetXmlNodeIndex].XPath(this.NamespaceManager);
					var xpathForStatusItem = "";
					if (statusList.Count > statusXmlNodeIndex) {
						xpathForStatusItem = statusList[statusXmlNodeIndex].XPath(this.NamespaceManager);
					}

					if (baseItemIndex >= 0 && xpathForTargetItem.StartsWith(xpathForBaseItem)) {
						targetNode = targetList[targetXmlNodeIndex];
						targetXmlNodeIndex++;
					}
					if (baseItemIndex >= 0 && xpathForStatusItem.StartsWith(xpathForBaseItem)) {
						statusNode = statusList[statusXmlNodeIndex];
						statusXmlNodeIndex++;
					}
				}
				resultList.Add(new Tuple<XmlNode, XmlNode, XmlNode>(sourceNode, targetNode, statusNode));
			}

			return resultList;
		}

		/// <summary>
		/// Find the base of the node on the same level in the baseXmlNodes list
		/// </summary>
		protected int CalculateBaseOfSourceNode(ref List<XmlNode> baseXmlNodes, ref XmlNode sourceXmlNode)
		{
			// Returns the first base node whose XPath is a prefix of the source node's XPath, or
			// -1 when none matches.
			for (int i = 0; i < baseXmlNodes.Count; i++) {
				var xpathForSourceNode = sourceXmlNode.XPath(this.NamespaceManager);
				var xpathForBaseNode = baseXmlNodes[i].XPath(this.NamespaceManager);
				if (xpathForSourceNode.StartsWith(xpathForBaseNode)) {
					return i;
				}
			}
			return -1;
		}

		protected virtual string TranslationStatusAttributeValue(XmlNode n)
		{
			// Returns empty by default; subclasses read the status value from the status node.
			return string.Empty;
		}

		public override bool IsBilingual
		{ 
			get { return true; }
		}

		public virtual bool IsGoingToDisplayDetatchedEmpty
		{ get { return false; } }
	}
}
