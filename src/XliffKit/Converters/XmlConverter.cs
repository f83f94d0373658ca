using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Text.RegularExpressions;
using TELTATRO.AppKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.CssKit;
using TELTATRO.HtmlKit;

namespace TELTATRO.XliffKit
{
	/// <summary>
	/// Converts XML into Humanized XLIFF files by replacing identified text strings in XML with tokens.
	/// </summary>
	public class XmlConverter : Converter
	{
		private static string SubflowElementName { get { return "subflows"; } }
		private static string TopLevelElementName { get { return "toplevel"; } }

		private string mXpath;
		private string mSubflowXpath;
		private XmlNamespaceManager mNamespaceManager;
		private List<XmlNode> mSubflowNodes;

		/// <summary>
		/// XPath which determines which nodes in the original XML file contain
		/// subflow text.
		/// </summary>
		protected virtual string SubflowXpath
		{
			get
			{
				if (mSubflowXpath != null)
				{
					return mSubflowXpath;
				}

				mSubflowXpath = LoadSubflowXpath();
				return mSubflowXpath;
			}
		}

		/// <summary>
		/// XPath which determines which nodes in the original XML file contain
		/// translatable text.
		/// </summary>
		protected virtual string Xpath
		{
			get
			{
				// An empty Xpath is reloaded on every access, whereas SubflowXpath caches even an
				// empty result.
				if (!String.IsNullOrEmpty(mXpath))
				{
					return mXpath;
				}

				mXpath = LoadXpath();
				return mXpath;
			}
		}

		/// <summary>
		/// Manages the namespaces defined in the source/target files.
		/// </summary>
		protected XmlNamespaceManager NamespaceManager
		{
			get
			{
				if (mNamespaceManager == null)
				{
					var doc = new XmlDocument();
					// The dummy document exists only to obtain a namespace manager. The setter can
					// replace it.
					doc.InnerXml = "<xlf />";

					var navigator = new XmlNodeWrapper(doc.DocumentElement);
					mNamespaceManager = navigator.NamespaceManager;
				}

				return mNamespaceManager;
			}
			set { this.mNamespaceManager = value; }
		}

		/// <summary>
		/// Nodes that will not be translated at all, but the resources of which will be made available in
		/// the target file to support "WYSIWYG" creation of that file's final content.
		/// </summary>
		protected List<XmlNode> SubflowNodes { get { return mSubflowNodes; } }

		/// <summary>
		/// Ensures that identical subflows appearing more than once share the same ID.
		/// </summary>
		protected Dictionary<string, ISubTagToken> SubflowCache { get; set; }

		/// <summary>
		/// Defines the format which will be declared in the produced XLIFF file, 
		/// which determines the properties of the document to be displayed
		/// by a sufficiently intelligent translation tool.
		/// </summary>
		protected virtual string Datatype { get { return "xml"; } }

		/// <summary>
		/// Uses the filter to see which nodes contain translatable text and 
		/// extract that translatable text to the specified translation file and
		/// replace the translatable text in the XML file with a token.  This token
		/// keeps track of the amount of translatable text in the XML file to know 
		/// if we have already translated everything.
		/// </summary>
		/// <param name="url">URL to the file.</param>
		/// <param name="sourceLanguage">Source language</param>
		/// <param name="filter">XmlDoc content defining translatable content</param>
		public XmlConverter(IUrl url, string sourceLanguage, XmlDocument filter)
			: base(url, sourceLanguage, filter)
		{
			mSubflowNodes = new List<XmlNode>();
		}

		#region Subflow Methods

		private string LoadSubflowXpath() { return LoadXpath(SubflowElementName); }
		private string LoadXpath() { return LoadXpath(TopLevelElementName); }

		private string LoadXpath(string elementName)
		{
			// The file name comes from the runtime type, so each subclass reads its own .xpath
			// resource.
			var xpathUrl = new Url("resources:Xpath/")
				.AddFile(String.Format("{0}.xpath", GetType().Name));

			if (!xpathUrl.DoesFileExist()) { return String.Empty; }

			var xpathDoc = XDocument.Load(xpathUrl.ToFileSystemPath());

			var ns = XNamespace.Get("http://example.com/xpaths");
			var filterElement = xpathDoc.Root.Element(ns + elementName);

			if (filterElement == null) { return String.Empty; }

			var matches = from el in filterElement.Elements()
						  select el.Value;

			// The entries become one XPath union, for example "//p" and "//li" give "//p | //li".
			// A filter element with no entries gives an empty string.
			return String.Join(" | ", matches);
		}

		/// <summary>
		/// Chooses which nodes should be extracted from doc's root according to the logic of the Xpath value.
		/// </summary>
		/// <param name="doc">The document from which to obtain a list of all nodes for extraction.</param>
		/// <param name="addSubflows">Whether to add Subflow nodes.</param>
		protected virtual IList<XmlNode> NodesForExtraction(XmlDocument doc, bool addSubflows)
		{
			// Get the nodes where the translatable text is located.
			List<XmlNode> nodes = new List<XmlNode>();

			// As subflows may currently produce an exception, to support development of XliffKit, and allow
			// Xpath configuration for diverse XML file types, do not require this Xpath value to be non-empty.
			if (!String.IsNullOrEmpty(this.SubflowXpath))
			{
				IEnumerable<XmlNode> subflowNodes = doc.SelectNodes(this.SubflowXpath, this.NamespaceManager).Cast<XmlNode>();
				// Whitespace-only nodes are dropped. The query is lazy and is evaluated separately
				// by each AddRange.
				var subflows =
						from attr in subflowNodes
						where attr.InnerText.Trim().Length > 0
						select attr;

				if (addSubflows)
				{
					mSubflowNodes.AddRange(subflows);
				}

				nodes.AddRange(subflows);
			}

			// Subflow nodes always come first, so indexes below SubflowCount are subflows and the
			// rest are translatable nodes.
			this.SubflowCount = nodes.Count;
			IEnumerable<XmlNode> xpathNodes = doc.SelectNodes(this.Xpath, this.NamespaceManager).Cast<XmlNode>();
			nodes.AddRange(xpathNodes);

			return nodes;
		}

		/// <summary>
		/// Converts the source file (xmlDoc) to a skeleton file and a xlf file by
		/// extracting the translatable text to the xlf based on the extraction
		/// filter.
		/// </summary>
		/// <returns>A list of translatable strings</returns>
		protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
		{
			IList<KeyValuePair<string, ITokenizedString>> translatableStrings =
				new List<KeyValuePair<string, ITokenizedString>>();
			Regex xpathAttributeFilter = new Regex(@"\[@[^\]]+\]");

			// Create the internal working document.
			XmlDocument workDoc = new XmlDocument();

			// Load the original into the working document.
			LoadXmlDocument(workDoc);

			// Preprocess
			workDoc = PreProcess(workDoc);

			// Both lists are built from identical documents with the same XPaths, so index i names
			// the same node in each. Text is read from the clone, while tokens are written into
			// workDoc, which becomes the skeleton. Only the clone's subflow nodes go into
			// SubflowNodes.
			XmlDocument cloneDoc = workDoc.CloneNode(true) as XmlDocument;
			IList<XmlNode> nodes = NodesForExtraction(workDoc, false);
			IList<XmlNode> cloneNodes = NodesForExtraction(cloneDoc, true);

			// Determine which nodes are pure whitespace and which are not.
			var alphaNumFilter = new Regex(@"\w");

			// List of indexes that have been doubled and don't need to be a transunit
			List<int> grouped = new List<int>();

			// Process nodes first to create the internal, empty Subflow TranslatableStrings
			SubflowCache = new Dictionary<string, ISubTagToken>();

			for (int i = 0; i < SubflowCount; i++)
			{
				var cloneNode = cloneNodes[i];
				XmlNode actualNode = nodes[i];
				string relevantText = GetRelevantText(cloneNode);
				string cacheKey = ComputeCacheKey(cloneNode);

				int startIndex;
				string restype;

				if (cloneNode.NodeType == XmlNodeType.Attribute)
				{
					XmlAttribute attribute = cloneNode as XmlAttribute;
					// IndexOf returns -1 when the text does not occur verbatim in the outer XML,
					// for example after entity escaping.
					startIndex = attribute.OwnerElement.OuterXml.IndexOf(relevantText);
					restype = String.Format("x-{0}-{1}-{2}", Datatype,
						attribute.OwnerElement.Name.ToLower(), attribute.Name.ToLower());
				}
				else
				{
					startIndex = cloneNode.ParentNode.OuterXml.IndexOf(relevantText);
					restype = String.Format("x-{0}-{1}", Datatype, cloneNode.Name.ToLower());
				}

				ISubTagToken subflowToken;
				if (SubflowCache.ContainsKey(cacheKey))
				{
					subflowToken = SubflowCache[cacheKey];
				}
				else
				{
					// Xid is the 1-based position this string takes in translatableStrings once it
					// is added below. ID counts distinct cache entries.
					subflowToken = new SubTagToken(startIndex, relevantText, restype, 
						Datatype, cloneNode.Name, SubflowCache.Count + 1) { 
							Xid = (translatableStrings.Count + 1).ToString(CultureInfo.InvariantCulture) 
						}; 
					var tokenizedString = TokenizedString.CreateFromTagged(relevantText, Untranslatables);
					SubflowCache[cacheKey] = subflowToken;
					translatableStrings.Add(new KeyValuePair<string, ITokenizedString>
						(restype, tokenizedString));
				}

				// The clone keeps attribute subflows as they are, so TokenizeXml can still find
				// their OuterXml inside the tag content of enclosing elements and swap it for the
				// marker.
				actualNode.InnerXml = TranslationUnit.StringFromID(subflowToken.ID);

				if (cloneNode.NodeType != XmlNodeType.Attribute)
				{
					cloneNode.InnerXml = TranslationUnit.StringFromID(subflowToken.ID);
				}
			}

			// Process the remainder.
			for (int i = this.SubflowCount; i < nodes.Count; i++)
			{
				if (grouped.Contains(i)) { continue; }

				var cloneNode = cloneNodes[i];
				// Attribute predicates are removed before comparing paths, so "/a/b[@id='x']/c"
				// becomes "/a/b/c" and only the element nesting is compared.
				string cloneOuterXml = XPathHelpers.XPath(cloneNode, this.NamespaceManager);
				cloneOuterXml = xpathAttributeFilter.Replace(cloneOuterXml, "");

				for (int j = i + 1; j < nodes.Count; j++)
				{
					var cloneNode2 = cloneNodes[j];
					if (cloneNode2 is XmlAttribute) { continue; }

					string cloneOuterXml2 = XPathHelpers.XPath(cloneNode2, this.NamespaceManager);
					cloneOuterXml2 = xpathAttributeFilter.Replace(cloneOuterXml2, "");

					// The scan stops at the first later node that repeats this path as a different
					// node, or whose path does not start with this one.
					if ((cloneOuterXml2 == cloneOuterXml && cloneNode != cloneNode2)
											|| !cloneOuterXml2.StartsWith(cloneOuterXml))
					{
						break;
					}

					// If the node mixes text and child elements, the later node is absorbed into
					// this unit and is never extracted on its own.
					if (HasTextAndChildElements(cloneNode))
					{
						grouped.Add(j);
					}
					else
					{
						// The same children are inserted into both lists so that their indexes
						// stay aligned. nodes.Count grows, and the loop bounds follow it.
						int addPosition = j;
						int cAddPosition = j;
						AddIntermediateChildren(cloneNode, cloneNode2, cloneNodes, ref addPosition);
						AddIntermediateChildren(nodes[i], nodes[j], nodes, ref cAddPosition);

						cloneNode = cloneNodes[j];
						cloneOuterXml = XPathHelpers.XPath(cloneNodes[j], this.NamespaceManager);
						cloneOuterXml = xpathAttributeFilter.Replace(cloneOuterXml, "");

						// The current node is marked as grouped, so it is skipped below, and the
						// scan carries on from node j.
						grouped.Add(i);
					}
				}

				if (grouped.Contains(i) || String.IsNullOrEmpty(cloneNode.InnerText.Trim())) { continue; }

				string relevantText = GetRelevantText(cloneNode).Trim();
				var actualNode = nodes[i];

				var tokenizedString = TokenizeXml(translatableStrings.Count + 1, cloneNode, relevantText);
				// This skips strings with no word character, such as "..." or "-".
				if (tokenizedString.IsEmpty || ! alphaNumFilter.IsMatch(tokenizedString.DisplayString)) { continue; }

				// The whole string is cloned before the surrounding empty tokens are detached, so
				// the replacements below can still use the full text.
				ITokenizedString wholeString = tokenizedString.Clone() as ITokenizedString;
				
				// Removing whitespaces
				tokenizedString.DetachEmptyTokenPrefix();
				tokenizedString.DetachEmptyTokenSuffix();

				// Using the meat of the tokenizedstring without the tags
				ITokenizedString meat = tokenizedString.Meat;
				var meatIsValid = true;
				try
				{
					// The meat is wrapped in a dummy root to test whether it is well formed. For
					// example, "a</b> c" fails, and then the full tokenized string is used so the
					// tags stay balanced.
					XElement.Parse(String.Format("<d>{0}</d>", meat.TaggedString));
				}
				catch (XmlException)
				{
					meatIsValid = false;
				}

				// Ensures the replaced element retains its tags:
				if (!meatIsValid)
				{
					meat = tokenizedString;
				}

				if (meat.IsEmpty || String.IsNullOrEmpty(meat.DisplayString.Trim())) { continue; }

				string legible;
				// Attribute values cannot hold markup, so they use the display form.
				if (cloneNode.NodeType == XmlNodeType.Attribute)
				{
					legible = meat.DisplayString;
				}
				else
				{
					legible = meat.TaggedString;
				}

				string restype = RestypeForNode(cloneNode);

				if (restype == "x-variable-datetime" &&
				    meat is TokenizedString &&
				    cloneNode.Attributes != null)
				{
					XmlAttribute typeAttribute = cloneNode.Attributes["Type"];
					if (typeAttribute != null && typeAttribute.Value != null)
					{
						(meat as TokenizedString).VariableType = typeAttribute.Value;
					}
					else
					{
						(meat as TokenizedString).VariableType = null;
					}
				}

				translatableStrings.Add(new KeyValuePair<string, ITokenizedString>(restype, meat));

				// The ID equals the 1-based index of the string just added.
				string replacementString = TranslationUnit.StringFromID(translatableStrings.Count);

				if (relevantText.Equals(legible))
				{
					actualNode.InnerXml = replacementString;
				}
				// Check to see if the full string differs from the string being edited.
				// i.e. this was an extract joined from multiple fragments.
				else if (!wholeString.ComparisonString.Contains(meat.DisplayString))
				{
					if (!relevantText.Contains(meat.TaggedString))
					{
						actualNode.InnerXml = wholeString.ReplaceMeat(meat, TokenizedString.Create(replacementString)).TaggedString;
					}
					else
					{
						actualNode.InnerXml = relevantText.Replace(meat.TaggedString, replacementString);
					}
				}
				else
				{
					actualNode.InnerXml = wholeString.ReplaceText(legible, replacementString).TaggedString;
				}
			}

			// The skeleton is saved only after every node in workDoc holds its token.
			XmlDocumentWrapper.Save(workDoc, this.Skeleton);

			return translatableStrings;
		}

		/// <summary>
		/// Subflow specific - loads XML file.
		/// </summary>
		protected virtual void LoadXmlDocument(XmlDocument doc)
		{
			XmlDocumentWrapper.Load(doc, this.Original);
		}

		#endregion


		protected virtual ITokenizedString TokenizeXml(int id, XmlNode refNode, string relevantText)
		{
			// RTF is detected only by this prefix. Any other text is treated as tagged markup.
			bool isRtf = relevantText.StartsWith("{\\rtf");
			var ts = isRtf ?
				TokenizedString.CreateFromRtf(relevantText) :
				TokenizedString.CreateFromTagged(relevantText, Untranslatables);

			// There is nothing to substitute when no subflows were collected or the string has no
			// tags.
			if (!SubflowNodes.Any() || ts.Tags.Count == 0)
			{
				return ts;
			}

			// Substitute Subflows
			Func<ITagToken, ITagToken> subflowCacheMapper = (subtagHolder) => {
				string content = (subtagHolder as ISubTagToken).Content;
				var subflowResults = SubflowNodes
									.Where(subflow => subflow.NodeType == XmlNodeType.Attribute)
									.Select(subflow => new { subflow, attr = subflow as XmlAttribute })
									.Select(a => new { a, key = ComputeCacheKey(a.attr) })
									.Where(a => SubflowCache.ContainsKey(a.key))
									.Select(a => new { a, guts = a.a.subflow.OuterXml })
									.Where(a => (subtagHolder as ISubTagToken).Content.Contains(a.guts))
									.Select(a => new { a, ownerElement = a.a.a.attr.OwnerElement })
									.Where(a => a.ownerElement != null)
									.Select(a => new { a, r = new Regex(String.Format(@"<{0}\b", a.ownerElement.Name), RegexOptions.IgnoreCase) })
									.Where(a => a.a.ownerElement.Name == subtagHolder.Name ||
												a.r.IsMatch((subtagHolder as ISubTagToken).Content))
									.Select(a => new {
										guts = a.a.a.guts,
										subflow = a.a.a.a.a.subflow,
										subToken = SubflowCache[a.a.a.a.key] });

				var subflowTokens = new List<ISubTagToken>();

				foreach (var subflowResult in subflowResults)
				{
					string repl = String.Format("{0}=\"{1}\"", subflowResult.subflow.Name, subflowResult.subToken.Marker);


					content = content.Replace(subflowResult.guts, repl);
					subflowTokens.Add(subflowResult.subToken);
				}

				// A tag with no matching subflow is returned unchanged.
				return subflowTokens.Count == 0 ? subtagHolder :
					new TagToken(subtagHolder.Location, content, subtagHolder.Type, (subtagHolder as ISubTagToken).ID) { Subflows = subflowTokens };
			};

			ts.SubstituteSubflows(subflowCacheMapper);

			return ts;
		}

		/// <summary>
		/// Gets the spaced string for the replacement string, taking into consideration double subflows
		/// Basically the same as Convert XML
		/// </summary>
		/// <param name="xlf">The XLF file that we already have information regarding</param>
		/// <param name="unit">The translation unit we are getting a spaced string from</param>
		/// <returns>A spaced string with instructions for Catapult</returns>
		protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit) { return GetReplacementString(xlf, unit, true); }

		/// <summary>
		/// Gets the spaced string for the replacement string, taking into consideration subflows
		/// </summary>
		/// <param name="xlf">The XLF file that we already have information regarding</param>
		/// <param name="unit">The translation unit we are getting a spaced string from</param>
		/// <param name="scrambleIfTrial">Determines if to scramble the text if the user is in trial version</param>
		/// <returns>A spaced string with instructions for Catapult</returns>
		protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit, bool scrambleIfTrial)
		{
			if (this.SubflowCount == 0)
			{
				return base.GetReplacementString(xlf, unit, scrambleIfTrial);
			}

			TranslatableContent tc = null;
			if (this.SourceRestorationMode)
			{
				tc = unit.SegSource ?? unit.Source;
			}
			else
			{
				tc = unit.TranslationContent;
			}

			// This relies on the first loop adding subflow strings before any other string, so the
			// leading translation units are the subflows.
			var subflowDict = xlf.UntranslatableUnits.Union(xlf.TranslationUnits.Take(SubflowCount - TranslatabilityStartpoint))
				.Select(unt => new { unt, innerTC = SourceRestorationMode ? unt.SegSource ?? unt.Source : unt.TranslationContent })
				.Select(a => new { a, subflowContent = GetSubflowContent(a.innerTC) })
				.Select(a => new KeyValuePair<string, string>(a.a.unt.ID, a.subflowContent));

			// Scrambling applies only in trial mode, outside source restoration, and when the
			// caller asks for it.
			return tc.GetSpacedString(subflowDict, GlobalVariables.InTrial && !this.SourceRestorationMode && scrambleIfTrial);
		}

		/// <summary>
		/// Creates a key of the XPath SIMPLIFIED so each node is counted only once.
		/// </summary>
		protected string ComputeCacheKey(XmlNode node)
		{
			return XPathHelpers.XPath(node, NamespaceManager);
		}

		protected virtual void AddIntermediateChildren(XmlNode refNode, XmlNode nextNode, IList<XmlNode> nodes, ref int insertPosition)
		{
			foreach (XmlNode childNode in refNode.ChildNodes.Cast<XmlNode>().Where(node => node.NodeType == XmlNodeType.Element))
			{
				#region Do not Add certain children

				// The condition does not depend on childNode, so a listed refNode with exactly one
				// element child adds nothing at all.
				if (nodes.Contains(refNode))
				{
					if (refNode.ChildNodes.Cast<XmlNode>().Where(node => node.NodeType == XmlNodeType.Element).Count()
						== 1)
					{
						continue;
					}
				}

				#endregion

				#region Add this node

				// && binds tighter than ||, so the "input" clause qualifies on its own, even for a
				// child that is already listed.
				if (HasTextAndChildElements(childNode) && !nodes.Contains(childNode) && CheckTranslatable(childNode)
					// This supports tool tips for Images and Hyperlinks in Doc2Help.
					|| ConvertingDocToHelpFile && childNode.Name == "input" && XmlNodeWrapper.GetAttribute(childNode, "value") != null)
				{
					if (insertPosition < nodes.Count)
					{
						nodes.Insert(insertPosition, childNode);
						insertPosition++;
					}
					else
					{
						nodes.Add(childNode);
						insertPosition++;
					}

					continue;
				}
                #endregion

				bool canTranslate;

				if (childNode.HasChildNodes)
				{
					canTranslate = CheckTranslatable(childNode);
					if (nodes.Contains(childNode))
					{
						// A child that is already listed moves the insert position past itself,
						// which keeps later inserts in document order.
						insertPosition = nodes.IndexOf(childNode) + 1;
					}

					if (canTranslate && !nodes.Contains(childNode))
					{
						AddIntermediateChildren(childNode, nextNode, nodes, ref insertPosition);
						continue;
					}
				}

				if (!nodes.Contains(childNode))
				{
					continue;
				}

				insertPosition = nodes.IndexOf(childNode) + 1;
			}
		}

		#region Constraints Check

		private bool CheckTranslatable(XmlNode node)
		{
			bool canTranslate = true;

			foreach (Regex r in this.Untranslatables)
			{
				// A node counts as untranslatable only when the first match of some pattern covers
				// its entire OuterXml.
				if (r.Match(node.OuterXml).Value == node.OuterXml)
				{
					canTranslate = false;
					break;
				}
			}

			return canTranslate;
		}

		#endregion
	}
}
