/*
 * Converts arbitrary XML into translatable strings and back, driven by an optional filter document
 * whose settings/nodes entries name translatable elements, attribute conditions and translatable
 * attributes. The Xpath and SubflowXpath getters turn those entries into union XPath expressions.
 * While doing so, Xpath fills the shared lists of untranslatable regexes and parent names that
 * Untranslatables and NodesForExtraction consume. PreProcess must run before Xpath is read against
 * a document, because it registers the document's namespaces, invents prefixes for default
 * namespaces and clears the cached Xpath. When Xpath is null, GetSkeletonStrings walks the tree
 * itself, and Restore copies the source DOCTYPE back into the output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit
{
  public class AnyXmlConverter : XmlConverter
  {
    /// <summary>
    /// Regexes for markup kept out of translation. Untranslatables creates the list lazily, seeded
    /// with a comment pattern, and Xpath appends one per attribute condition and one per
    /// non-translatable or inline element.
    /// </summary>
    private List<Regex> mUntranslatables;
    /// <summary>
    /// Bare element names from the filter, without predicates, that NodesForExtraction uses to drop
    /// nested nodes; an element with several conditions appears several times.
    /// </summary>
    private List<string> mUntranslatableParents;

    /// <summary>
    /// Maps invented prefixes to namespace URIs declared without a prefix, so XPath steps can also
    /// reach elements in a default namespace.
    /// </summary>
    private Dictionary<string, string> _defaultNamespaces;

		private string _subflowXpath;
		protected override string SubflowXpath
		{
			get
			{
				if (_subflowXpath == null)
				{
					// A null result is not cached, so a filter lacking settings or nodes is
					// re-read on every access.
					if(Filter == null || Filter.DocumentElement == null)
					{
						return null;
					}

					XmlNode settingsNode = XmlNodeWrapper.LookupChild(Filter.DocumentElement, "settings");
					if (settingsNode == null)
					{
						return null;
					}

					XmlNode nodesNode = XmlNodeWrapper.LookupChild(settingsNode, "nodes");
					if (nodesNode == null)
					{
						return null;
					}

					List<string> xpaths = new List<string>();
					foreach (XmlNode nodeNode in nodesNode.ChildNodes)
					{
						string nodeName = XmlNodeWrapper.GetAttributeString(nodeNode, "name", string.Empty);
						XmlNode nodeAttributesNode = XmlNodeWrapper.LookupChild(nodeNode, "nodeAttributes");
						// The if has no braces, so the whole foreach below runs only when a
						// nodeAttributes child exists.
						if (nodeAttributesNode != null)
						foreach (XmlNode nodeAttributeNode in nodeAttributesNode.ChildNodes)
						{
							var attributeName = XmlNodeWrapper.GetAttributeString(nodeAttributeNode, "attributeName", string.Empty);
							if (XmlNodeWrapper.GetAttributeBool(nodeAttributeNode, "attributeTranslatable", false))
							{
								xpaths.Add(".//" + nodeName + "/@" + attributeName);
								// The keys come from BuildNamespaceManager; before PreProcess the
								// dictionary is empty and only unprefixed paths are produced.
								foreach(var key in _defaultNamespaces.Keys)
								{
									xpaths.Add(".//" + key + ":" + nodeName + "/@" + attributeName);
								}
							}
						}
					}

					// With no translatable attributes the join yields an empty string, which is
					// cached and is not null.
					_subflowXpath = string.Join(" | ", xpaths);
				}

				return _subflowXpath;
			}
		}

		private string _xpath;
    /// <summary>
    /// Builds and caches the union XPath for translatable elements. Attribute conditions append
    /// predicates to an entry's name. The element is then added as ".//name" plus prefixed copies,
    /// or, when translatableTag is false or inline is true, it becomes an untranslatable regex
    /// instead.
    /// </summary>
    protected override string Xpath
    {
			get 
      {
				if (_xpath == null)
				{
          if(Filter == null || Filter.DocumentElement == null)
          {
            return null;
          }

          XmlNode settingsNode = XmlNodeWrapper.LookupChild(Filter.DocumentElement, "settings");
          if (settingsNode == null)
          {
            return null;
          }

          XmlNode nodesNode = XmlNodeWrapper.LookupChild(settingsNode, "nodes");
          if (nodesNode == null)
          {
            return null;
          }

          List<string> xpaths = new List<string>();
          foreach (XmlNode nodeNode in nodesNode.ChildNodes)
          {
            string nodeName = XmlNodeWrapper.GetAttributeString(nodeNode, "name", string.Empty);
            // Kept separately because nodeName gets predicates appended, while the regexes and
            // parent list need the bare element name.
            var nodeOriginalName = nodeName;
            XmlNode nodeAttributesNode = XmlNodeWrapper.LookupChild(nodeNode, "nodeAttributes");
            if (nodeAttributesNode != null)
            foreach (XmlNode nodeAttributeNode in nodeAttributesNode.ChildNodes)
            {
              var attributeName = XmlNodeWrapper.GetAttributeString(nodeAttributeNode, "attributeName", string.Empty);
              foreach(XmlNode conditionsNode in nodeAttributeNode.ChildNodes)
              {
                // Split always returns at least one item, an empty string when values is absent,
                // so the Count check passes for every include or exclude child; other child names
                // are skipped.
                var attributeValues = new List<string>(XmlNodeWrapper.GetAttributeString(conditionsNode, "values", string.Empty).Split(new char[] {';'}));
                if(attributeValues.Count > 0 && (conditionsNode.Name == "include" || conditionsNode.Name == "exclude"))
                {
                  // For include with attributeName type and values a;b, the loop builds
                  // "[@type='a' or @type='b' or ". Trimming three characters leaves "[@type='a' or
                  // @type='b' " before the closing bracket.
                  var condition = "[";
                  if(conditionsNode.Name == "include")
                  {
                    foreach(var attributeValue in attributeValues)
                    {
                      condition += "@" + attributeName + "='" + attributeValue + "' or ";
                    }
                    condition = condition.Substring(0, condition.Length - 3);
                    mUntranslatables.Add(BuildUntranslatableAttributeRegex(nodeOriginalName, attributeName, attributeValues, true));
                  }
                  else if(conditionsNode.Name == "exclude")
                  {
                    if(condition.Length > 1)
                    {
                      condition += " and ";
                    }
                    // For exclude with value a, this gives "[@type!='a' and ". Trimming four
                    // characters and adding the not() clause yields "[@type!='a' or not(@type) ]".
                    foreach(var attributeValue in attributeValues)
                    {
                      condition += "@" + attributeName + "!='" + attributeValue + "' and ";
                    }
                    condition = condition.Substring(0, condition.Length - 4);
                    condition += "or not(@" + attributeName + ") ";
                    mUntranslatables.Add(BuildUntranslatableAttributeRegex(nodeOriginalName, attributeName, attributeValues, false));
                  }
                  condition += "]";
                  mUntranslatableParents.Add(nodeOriginalName);
                  // Each condition child appends its own bracketed predicate, so several
                  // conditions on one element combine as successive predicates that must all hold.
                  nodeName += condition;
                }
              }
            }

            // translatableTag defaults to true and inline to false, so an entry with neither
            // attribute is treated as translatable.
            if (XmlNodeWrapper.GetAttributeBool(nodeNode, "translatableTag", true) && !XmlNodeWrapper.GetAttributeBool(nodeNode, "inline", false))
            {
              xpaths.Add(".//" + nodeName);
              foreach(var key in _defaultNamespaces.Keys)
              {
                xpaths.Add(".//" + key + ":" + nodeName);
              }
            }
            else
            {
              // The lazy, unanchored pattern matches from an opening tag of that name to the
              // nearest closing tag of the same name.
              mUntranslatables.Add(new Regex("<"  + nodeOriginalName + ".*?</" + nodeOriginalName + ">"));
              mUntranslatableParents.Add(nodeOriginalName);
            }
          }

					_xpath = string.Join(" | ", xpaths);
				}

				return _xpath;
			}
		}

		/// <summary>
		/// Builds a regex over raw tagged text for an element whose double-quoted attribute value
		/// does not start with any listed value (include) or does start with one (exclude). Values
		/// go in unescaped, so regex metacharacters in them act as such. Include with a and b on
		/// p/type gives &lt;p[^&gt;]+type="(?!(a|b)).*?&lt;/p&gt;.
		/// </summary>
		private Regex BuildUntranslatableAttributeRegex(string nodeName, string attributeName, List<string> attributeValues, bool include)
		{
			var sb = new System.Text.StringBuilder();
			if(include)
			{
				sb.Append("<" + nodeName + "[^>]+" + attributeName + "=\"(?!(");
				for(var i = 0; i < attributeValues.Count; i++)
				{
					sb.Append(attributeValues[i] + (i + 1 == attributeValues.Count ? ")" : "|"));
				}
				sb.Append(").*?</" + nodeName + ">");
			}
			else
			{
				sb.Append("<" + nodeName + "[^>]+" + attributeName + "=\"(");
				for(var i = 0; i < attributeValues.Count; i++)
				{
					sb.Append(attributeValues[i] + (i + 1 == attributeValues.Count ? ")" : "|"));
				}
				sb.Append(".*?</" + nodeName + ">");
			}
			return new Regex(sb.ToString());
		}

    /// <summary>
    /// Creates the shared list on first read, seeded with a pattern for comments that contain no
    /// '&gt;' character.
    /// </summary>
    protected override IEnumerable<Regex> Untranslatables
    {
      get
      {
        if (mUntranslatables == null)
        {
          mUntranslatables = new List<Regex>();

          mUntranslatables.Add(new Regex("<!--[^>]+-->"));
        }

        return mUntranslatables;
      }
    }

    public AnyXmlConverter(IUrl url, string sourceLanguage, XmlDocument filter)
      : base(url, sourceLanguage, filter)
    {
      mUntranslatableParents = new List<string>();

      _defaultNamespaces = new Dictionary<string, string>();

      // Read only for its side effect: it creates mUntranslatables, which Xpath appends to without
      // a null check.
      var untranslatables = Untranslatables;
    }

    /// <summary>
    /// Registers three fixed prefixes, then scans the raw document text for xmlns declarations.
    /// Prefixed declarations are registered under their own prefix. Each unprefixed one gets a
    /// random eight-letter uppercase prefix, which is also recorded in _defaultNamespaces. Nothing
    /// here clears earlier entries.
    /// </summary>
    private void BuildNamespaceManager(XmlDocument doc)
    {
      NamespaceManager.AddNamespace("xhtml", XmlDocumentWrapper.XhtmlURI);
      NamespaceManager.AddNamespace("dita", XmlDocumentWrapper.DitaURI);
      NamespaceManager.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);

      // For xmlns:x="urn:a" the prefix group is x and namespace is urn:a; for xmlns="urn:b" the
      // prefix group does not succeed.
      var regex = new Regex("xmlns(:(?<prefix>[^=]+))?=[\"'](?<namespace>[^\"']+)");
      var namespaces = regex.Matches(doc.InnerXml);
      const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
      var random = new Random();
      foreach(Match m in namespaces)
      {
        var prefix = string.Empty;
        if(m.Groups["prefix"].Success)
        {
          prefix = m.Groups["prefix"].Value;
        }
        else
        {
          prefix = new string(Enumerable.Repeat(chars, 8)
            .Select(x => x[random.Next(x.Length)]).ToArray());
          _defaultNamespaces.Add(prefix, m.Groups["namespace"].Value);
        }

        NamespaceManager.AddNamespace(prefix, m.Groups["namespace"].Value);
      }
    }

    /// <summary>
    /// Namespaces are registered first so that the rebuilt Xpath includes prefixed variants for the
    /// new default-namespace prefixes; base preprocessing follows.
    /// </summary>
    protected override XmlDocument PreProcess(XmlDocument doc)
    {
      BuildNamespaceManager(doc);
      _xpath = null; // Since it depends on Namespaces

      return base.PreProcess(doc);
    }

    /// <summary>
    /// With no filter XPath, loads the original without its DOCTYPE and preprocesses it.
    /// ProcessNode then collects (restype, string) pairs and puts unit IDs into the tree, and the
    /// modified document is saved as the skeleton.
    /// </summary>
    protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
    {
      if (Xpath != null)
      { // just use base class implementation if user specified what is translatable and what isn't
        return base.GetSkeletonStrings();
      }

      IList<KeyValuePair<string, ITokenizedString>> results = new List<KeyValuePair<string, ITokenizedString>>();

      XmlDocument document = new XmlDocument();
      XmlDocumentWrapper.LoadWithoutDocType(document, Original);
      document = PreProcess(document);

      // Only text with at least one word character is extracted; punctuation-only or
      // whitespace-only content stays in place.
      var alpha = new Regex(@"\w");
      ProcessNode(document, results, alpha);

      XmlDocumentWrapper.Save(document, Skeleton);

      return results;
    }

    /// <summary>
    /// Loads without the DOCTYPE; ResetDocType writes the declaration back after restore.
    /// </summary>
    protected override void LoadXmlDocument(XmlDocument doc)
    {
      XmlDocumentWrapper.LoadWithoutDocType(doc, Original);
    }

    /// <summary>
    /// Recurses depth-first until a node satisfies HasTextAndChildElements, then treats that node's
    /// relevant text as one unit. It tokenizes the text, trims empty edge tokens to get the meat,
    /// and records the string. Finally it rewrites the node's InnerXml with the unit ID.
    /// </summary>
    private void ProcessNode(XmlNode rootNode, IList<KeyValuePair<string, ITokenizedString>> results, Regex alpha)
    {
      foreach (XmlNode node in rootNode.ChildNodes)
      {
        if (HasTextAndChildElements(node))
        {
          if (!string.IsNullOrEmpty(node.InnerText.Trim()))
          {
            var theText = GetRelevantText(node).Trim();

            ITokenizedString originalTheText;
            // Text starting with an RTF header is tokenized as RTF; anything else is tokenized as
            // tagged markup, with Untranslatables spans protected.
            var isRtf = theText.StartsWith(@"{\rtf");
            if (isRtf)
            {
              originalTheText = TokenizedString.CreateFromRtf(theText);
            }
            else
            {
              originalTheText = TokenizedString.CreateFromTagged(theText, Untranslatables);
            }

            if (!originalTheText.IsEmpty && alpha.IsMatch(originalTheText.DisplayString))
            {
              // The clone is taken before the detach calls and is the object that ReplaceMeat and
              // ReplaceText later rebuild the node content from.
              var originalClone = originalTheText.Clone() as ITokenizedString;

              originalTheText.DetachEmptyTokenPrefix();
              originalTheText.DetachEmptyTokenSuffix();
              ITokenizedString theString = originalTheText.Meat;

              var isParsable = true;
              try 
              {
                // Wrapping in a dummy root lets a fragment with several top-level nodes parse; on
                // an XmlException the untrimmed string is used instead of the meat.
                XElement.Parse(string.Format("<d>{0}</d>", theString.TaggedString));
              } 
              catch(XmlException)
              {
                isParsable = false;
              }

              if(!isParsable)
              {
                theString = originalTheText;
              }

              if (!theString.IsEmpty && !string.IsNullOrEmpty(theString.DisplayString.Trim()))
              {
                string tag;
                // Attributes are compared by display text and elements by tagged text, which
                // decides the replacement path below.
                if (node.NodeType == XmlNodeType.Attribute)
                {
                  tag = theString.DisplayString;
                }
                else
                {
                  tag = theString.TaggedString;
                }

                string resType = RestypeForNode(node);

                results.Add(new KeyValuePair<string, ITokenizedString>(resType, theString));

                // IDs match the position just added: the first extracted string gets
                // StringFromID(1), the second StringFromID(2).
                string replacementText = TranslationUnit.StringFromID(results.Count);
                if(theText.Equals(tag)) // When the node only has one text token
                {
                  node.InnerXml = replacementText;
                }
                else if(!originalClone.ComparisonString.Contains(theString.DisplayString))
                {				
                  if(!theText.Contains(theString.TaggedString))
                  {
                    node.InnerXml = originalClone.ReplaceMeat(theString, TokenizedString.Create(replacementText)).TaggedString;
                  }
                  else
                  {
                    // The theText, which is from inside the element that has multiple tokens, doesn't contain a tag, but contains a portion that is tagged, let's replace only that with our string.
                    node.InnerXml = theText.Replace(theString.TaggedString, replacementText);
                  }
                }
                else
                {				
                  // Otherwise the tag text is replaced inside the clone and its tagged form
                  // written back.
                  node.InnerXml = originalClone.ReplaceText(tag, replacementText).TaggedString;
                }
              }
            }
          }
        }
        else
        {
          // Nodes failing HasTextAndChildElements are descended into, so children of an extracted
          // node are never visited separately.
          ProcessNode(node, results, alpha);
        }
      }
    }

    /// <summary>
    /// Drops non-attribute nodes whose path passes through an untranslatable parent name, unless
    /// some node with that name in the list has an XPath contained in this node's path. The longest
    /// such XPath is tracked, but only whether one exists decides removal.
    /// </summary>
    protected override IList<XmlNode> NodesForExtraction(XmlDocument doc, bool addSubflows)
    {
      // The base result must be a List<XmlNode>; the as-cast gives null for any other list type.
      var nodes = base.NodesForExtraction(doc, addSubflows) as List<XmlNode>;
      for(var i = 0; i < nodes.Count; i++)
      {
        var node = nodes[i];
        if (!(node is XmlAttribute))
        {
					foreach(var nodeName in mUntranslatableParents)
					{
            var path = XPathHelpers.XPath(node, NamespaceManager);
						// Ignoring things that have namespaces that have been added manually. It's easier to do this than dig
						// into the regex we need to create to get rid of untranslatable nodes hidden in namespaces in the untranslatables
            var startsWithNamespace = false;
            foreach (var key in _defaultNamespaces.Keys)
            {
              if(path.Contains("/" + key + ":" + nodeName))
              {
                startsWithNamespace = true;
                break;
              }
            }

						if(path.Contains("/" + nodeName) || startsWithNamespace) // "/" required to ensure we are matching and entire node name
						{
							var greatestParentXpath = false;
							var greatestParentXpathLength = 0;
							foreach(var n in nodes)
							{
								// Both the name comparison and the path containment ignore case.
								if(n.Name.EqualsIgnoreCase(nodeName))
								{
                  var xpath = XPathHelpers.XPath(n, NamespaceManager);
									if(path.ContainsIgnoreCase(xpath) && xpath.Length > greatestParentXpathLength)
									{
										greatestParentXpath = true;
										greatestParentXpathLength = xpath.Length;
									}
								}
							}
							if(!greatestParentXpath)
							{
								nodes.Remove(node);
								// Stepping i back after removal keeps the following node from
								// being skipped; break leaves the parent-name loop because the
								// node is gone.
								i--;
								break;
							}
						}
					}
        }
      }

      return nodes;
    }

    /// <summary>
    /// The document was loaded without its DOCTYPE, so after the base writes outFile the
    /// declaration is copied back from the original.
    /// </summary>
    public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
    {
      base.Restore(xliff, inFile, outFile);
      ResetDocType(xliff.Original, outFile);
    }

    /// <summary>
    /// Finds the first original line containing &lt;!DOCTYPE and reads characters forward, across
    /// lines, until the angle brackets balance. It inserts the collected declaration into the
    /// output lines, rewriting the file only when one was found.
    /// </summary>
    private void ResetDocType(IUrl xliffOriginal, IUrl outFile)
    {
      if(xliffOriginal.DoesExist())
      {
        string[] originalFile = File.ReadAllLines(xliffOriginal.ToFileSystemPath());
        var outFileLines = new List<string>(File.ReadAllLines(outFile.ToFileSystemPath()));
        var lineno = 0;
        var insertedDocType = false;
        foreach(var line in originalFile)
        {
          var theLine = line;
          if(theLine.Contains ("<!DOCTYPE"))
          {
            // A DOCTYPE on line index 3 is inserted at index 3 of the output; at index 0 or 1 it
            // goes in at index 1, after the output's first line.
            var entryPoint = lineno - 1 > 0 ? lineno - 1 : 0;

            // Invariant, the # of open < and close > brackets is equal after every pass through the loop
            // all the way through we should have an equal number of open <, and close ].
            // The first time <! is found we start with 1 <, after we've found the close > we end with 0 < and 0 >. 
            var start = theLine.IndexOf("<!DOCTYPE"); // Find the position of <
            var index = start;
            var openCloseCount = 1; // Start off at 1, since we've already found one <
            var sb = new System.Text.StringBuilder();
            sb.Append(theLine[start]); // Append the < character
            while(openCloseCount > 0)
            {
              index++; // move to next character in the line

              while(index >= theLine.Length) // End of a line is reached (or an empty line), so we need to grab the next line and continue
              {
                lineno++;
                sb.Append('\n'); // Append the new line char since we've crossed a line boundary
                theLine = originalFile[lineno];
                index = 0;
              }

              sb.Append(theLine[index]); // Character sweep

              if (theLine[index] == '>')
              {
                openCloseCount--;
              }
              else if (theLine[index] == '<')
              {
                openCloseCount++;
              }
            }

            insertedDocType = true;

            if (sb.ToString().EndsWith("[]>"))
            { // For some reason this line gives problems in CatMan.exe when opening the file, which leaves the transform empty
              // Removes the two bracket characters and keeps the final '>'.
              sb = sb.Remove(sb.Length - 3, 2); // [] is common for DITA documents
            }

            outFileLines.Insert(entryPoint + 1, sb.ToString());
            break; // We have the doctype we're inserting so we are done.
          } // end of if

          lineno++;
        } // end of foreach
        if(insertedDocType)
        {
          File.WriteAllLines(outFile.ToFileSystemPath(), outFileLines); // Rewrite the file with the updated lines
        }
      } // end of if
    }
    /// <summary>
    /// Left empty, so no nodes between refNode and nextNode are added to the extraction list.
    /// </summary>
    protected override void AddIntermediateChildren(XmlNode refNode, XmlNode nextNode, IList<XmlNode> nodes, ref int insertPosition) { /* don't bother trying to handle cases as corner as any XML that breaks due to text outside of markup */ }
  }
} // end of namespace
