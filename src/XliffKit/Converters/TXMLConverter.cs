using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit
{
    /// <summary>
    /// Converter for TXML files. Each segment is a unit with source and target children, and status
    /// is held in the modified and unconfirmed attributes.
    /// </summary>
    public class TXMLConverter : BilingualConverter
    {
        #region Protected Properties

        public static string FileDefaultSourceLanguageXpath { get { return "//txml/@locale"; } }
        public static string FileDefaultTargetLanguageXpath { get { return "//txml/@targetlocale"; } }

        protected override string Xpath
        {
            get { return "//segment"; }
        }

        protected override string TargetXpath
        {
            get { return "//segment/target"; }
        }

        protected override string SourceXpath
        {
            get { return "//segment/source"; }
        }

        protected override string SegmentStatusXpath
        {
            get { return "//segment"; }
        }

        protected override string SourceTag
        {
            get { return "<source"; }
        }

        protected override string TargetTag
        {
            get { return "<target"; }
        }

        protected override string SegStatTag
        {
            get { return "<segment"; }
        }

        protected override string SegStatExclusionTag
        {
            // This format has no exclusion tag.
            get { return null; }
        }

        protected override string TranslationUnitStartingTag
        {
            get { return "<segment"; }
        }
        
        protected override string TranslationUnitEndingTag
        {
            // Prefix of the closing tag, so attributes or whitespace before '>' still match.
            get { return @"</segment"; }
        }

        private List<Regex> mUntranslatables = new List<Regex>();
        protected override IEnumerable<Regex> Untranslatables
        {
            get { return mUntranslatables; }
        }

        protected override string TranslatedStatusStringForThisFileFormat
        {
            get { return "true"; }
        }

        public override bool IsGoingToDisplayDetatchedEmpty
        {
            get { return true; }
        }
        
        #endregion

        #region Constructors

        public TXMLConverter(IUrl url, string sourceLanguage, string targetLanguage, XmlDocument filter)
            : base(url, sourceLanguage, targetLanguage, filter)
        {
            //TXML specific untranslatable
            mUntranslatables.Add(new Regex(@"\<ut\b[^>]*\>.*?\</ut\>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline));
        }

        #endregion

        /// <summary>
        /// Gives every source a target by walking the sources in order with a cursor j over the
        /// existing targets. A target belongs to the current source when its XPath starts with the
        /// XPath of that source's unit. Otherwise an empty target is inserted after the source. For
        /// example, with units A (source and target), B (source only) and C (source and target), tA
        /// matches A, B gets a new target and tC matches C.
        /// </summary>
        protected override XmlDocument PreProcess(XmlDocument doc)
        {
            //Idea is to get all the nodes to be extracted (all including bpt)
            //And then find all the source nodes that will not be extracted because it is inside a bpt tag
            //and add a target after it.
            //The result will be the document with the same amount of source and target nodes, all the targets in
            //their respected locations
            
            //Get the three node sets and convert them into lists of Xml Nodes
            var nodesForExtractionQuery = from XmlNode n in doc.SelectNodes(Xpath, NamespaceManager) select n;
            var sourceForProcessingQuery = from XmlNode n in doc.SelectNodes(SourceXpath, NamespaceManager)
                select n;
            var targetForProcessingQuery = from XmlNode n in doc.SelectNodes(TargetXpath, NamespaceManager)
                select n;

            var nodesForExtraction = new List<XmlNode>(nodesForExtractionQuery);
            var sourceForProcessing = new List<XmlNode>(sourceForProcessingQuery);
            var targetForProcessing = new List<XmlNode>(targetForProcessingQuery);

            int j = 0;
            for (int i = 0; i < sourceForProcessing.Count; i++)
            {
                var node = sourceForProcessing[i];
                // Once all existing targets are used up, every remaining source gets an empty
                // target.
                if (targetForProcessing.Count > j)
                {
                    var index = CalculateBaseOfSourceNode(ref nodesForExtraction, ref node);
                    var sXpath = index >= 0 ? XPathHelpers.XPath(nodesForExtraction[index], NamespaceManager) : string.Empty;
                    var tXpath = XPathHelpers.XPath(targetForProcessing[j], NamespaceManager);
                    // A negative index means no unit was found for the source, so the target is
                    // treated as missing.
                    if (index >= 0 && tXpath.StartsWith(sXpath))
                    {
                        j++;
                    }
                    else
                    {
                        // Inserted targets are not added to targetForProcessing, so j keeps
                        // pointing at the next original target.
                        XmlNodeWrapper.InsertAfter(node, "<target/>");
                    }
                }
                else
                {
                    XmlNodeWrapper.InsertAfter(node, "<target/>");
                }
            }
            return doc;
        }

        public static string GetDefaultSourceLanguage(IUrl inFile)
        {
            var xmlDoc = new XmlDocument();
            XmlDocumentWrapper.Load(xmlDoc, inFile);
            var node = xmlDoc.SelectSingleNode(FileDefaultSourceLanguageXpath);
            // Returns null when the attribute is missing.
            return node == null ? null : node.Value;
        }

        public static string GetDefaultTargetLanguage(IUrl inFile)
        {
            var xmlDoc = new XmlDocument();
            XmlDocumentWrapper.Load(xmlDoc, inFile);
            var node = xmlDoc.SelectSingleNode(FileDefaultTargetLanguageXpath);
            return node == null ? null : node.Value;
        }

        #region Xliff --> File Methods

        //Insert the seg-stat segment at the end of the translation unit if the translation has been changed
        protected override void InsertSegStatLines(TranslationUnit tu, StreamWriter writer)
        {
            if (LingoAcceptedToFileAcceptedTranslation(tu) != null)
            {
                writer.WriteLine("<segment modified=\"{0}\" />", LingoAcceptedToFileAcceptedTranslation(tu));
            }
        }

        //Replace the segment status of the translation
        protected override void ReplaceSegStatLines(TranslationUnit tu, ref String line)
        {
            //Check if the modified string has been used or not
            if (line.Contains("modified="))
            {
                string key = "modified=\"[^\"]*\"";
                if (LingoAcceptedToFileAcceptedTranslation(tu) != null)
                {
                    // The unconfirmed attribute is stripped before modified is written. When
                    // reading back, modified is used only if unconfirmed is absent or "false".
                    string unConfirmed = "unconfirmed=\"[^\"]*\"";
                    if (line.Contains("unconfirmed"))
                    {
                        line = Regex.Replace(line, unConfirmed, string.Empty);
                    }
                    line = Regex.Replace(line, key, "modified=" + '"' + LingoAcceptedToFileAcceptedTranslation(tu) + '"');
                }
                else
                {
                    // Only modified is removed here. Any unconfirmed attribute stays on the line.
                    line = Regex.Replace(line, key, string.Empty);
                }
            }
            //No modified string has been used, therefore the status has never been changed, so replace it
            else
            {
                string key = "<segment"; //Replace string with the element name in the trans-unit
                if (LingoAcceptedToFileAcceptedTranslation(tu) != null)
                {
                    line = Regex.Replace(line, key, "<segment modified=" + '"' + LingoAcceptedToFileAcceptedTranslation(tu) + '"');
                }
            }
        }
        #endregion

        #region File --> Xliff

        /// <summary>
        /// Attribute names are compared case-insensitively, but the unconfirmed value is compared
        /// case-sensitively with "false". If neither attribute is present, an empty string is
        /// returned and the base lookup is not reached. The base lookup is used only when
        /// unconfirmed holds some other value.
        /// </summary>
        protected override string TranslationStatusAttributeValue(XmlNode n)
        {
            string unConfirmed = string.Empty;
            string translationStatus = string.Empty;
            foreach (XmlAttribute attr in n.Attributes)
            {
                //Check if it is using the modified or unconfirmed attributes as status
                if (attr.Name.ToLower() == "modified")
                {
                    translationStatus = attr.Value;
                }
                if (attr.Name.ToLower() == "unconfirmed")
                {
                    unConfirmed = attr.Value;
                }
            }

            if(unConfirmed == string.Empty || unConfirmed == "false")
                return translationStatus;

            return base.TranslationStatusAttributeValue(n);
        }
		#endregion
	}
}
