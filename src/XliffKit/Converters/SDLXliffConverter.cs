/*
 * Adapts the shared bilingual conversion to SDLXLIFF by supplying its XPaths, tag prefixes and the
 * "Translated" status string to BilingualConverter. During extraction it registers the sdlxlf and
 * sdl prefixes, then lets the base class select trans-units, the mrk elements under seg-source and
 * target, and the sdl:seg status nodes. When writing back to the file format, segment status lives
 * in a conf attribute on sdl:seg. An existing conf is overwritten or removed, a line without one
 * gets conf added after the tag name, and InsertSegStatLines can emit a new seg-defs block. Two
 * static helpers read the file-level source and target language attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit
{
    public class SDLXliffConverter : BilingualConverter
    {
        #region Member Variables
        /// <summary>
        /// Both language XPaths take the attribute from a file element under the xliff root; with
        /// several file elements, SelectSingleNode returns the first in document order.
        /// </summary>
        protected static string FileDefaultSourceLanguageXpath { get { return "//sdlxlf:xliff/sdlxlf:file/@source-language"; } }
        protected static string FileDefaultTargetLanguageXpath { get { return "//sdlxlf:xliff/sdlxlf:file/@target-language"; } }
        #endregion

        #region Protected Properties

        protected override string Xpath
        {
            get { return "//sdlxlf:trans-unit"; }
        }

        protected override string TargetXpath
        {
            get { return "//sdlxlf:trans-unit/sdlxlf:target//sdlxlf:mrk"; }
        }

        protected override string SourceXpath
        {
            get { return "//sdlxlf:trans-unit/sdlxlf:seg-source//sdlxlf:mrk"; }
        }

        protected override string SegmentStatusXpath
        {
            get { return "//sdlxlf:trans-unit/sdl:seg-defs/sdl:seg"; }
        }

        protected override string SourceTag
        {
            get { return "<seg-source"; }
        }

        protected override string TargetTag
        {
            get { return "<target"; }
        }

        protected override string SegStatTag
        {
            get { return "<sdl:seg"; }
        }

        /// <summary>
        /// "&lt;sdl:seg" is also a prefix of "&lt;sdl:seg-defs", so a plain text match on
        /// SegStatTag alone would hit both kinds of line.
        /// </summary>
        protected override string SegStatExclusionTag
        {
            get {return "<sdl:seg-defs"; }
        }
        
        protected override string TranslationUnitStartingTag
        {
            get { return "<trans-unit"; }
        }
        
        protected override string TranslationUnitEndingTag
        {
            get { return @"</trans-unit"; }
        }

        protected override string TranslatedStatusStringForThisFileFormat
        {
            get { return "Translated"; }
        }

        public override bool IsGoingToDisplayDetatchedEmpty
        {
            get { return true; }
        }
        
        #endregion

        #region Constructors

        public SDLXliffConverter(IUrl url, string sourceLanguage, string targetLanguage, XmlDocument filter)
            : base(url, sourceLanguage, targetLanguage, filter)
        {
            // no untranslatables
        }

        #endregion

        protected override IList<Tuple<XmlNode, XmlNode, XmlNode>> NodesForExtraction(XmlDocument doc)
        {
            // These prefixes must be registered before the base query runs, because every XPath in
            // this class is qualified with sdlxlf or sdl.
            NamespaceManager.AddNamespace("sdlxlf", "urn:oasis:names:tc:xliff:document:1.2");
            NamespaceManager.AddNamespace("sdl", "http://sdl.com/FileTypes/SdlXliff/1.0");

            return base.NodesForExtraction(doc);
        }

        public static string GetDefaultSourceLanguage(IUrl inFile)
        {
            var xmlDoc = new XmlDocument();
            XmlDocumentWrapper.Load(xmlDoc, inFile);
            var xnw = new XmlNodeWrapper(xmlDoc.DocumentElement);
            var nsm = xnw.NamespaceManager;
            // The language XPaths use only the sdlxlf prefix, so that is the only one added to the
            // wrapper's manager.
            nsm.AddNamespace("sdlxlf", "urn:oasis:names:tc:xliff:document:1.2");
            return xmlDoc.SelectSingleNode(FileDefaultSourceLanguageXpath, nsm).Value;
        }

        public static string GetDefaultTargetLanguage(IUrl inFile)
        {
            var xmlDoc = new XmlDocument();
            XmlDocumentWrapper.Load(xmlDoc, inFile);
            var xnw = new XmlNodeWrapper(xmlDoc.DocumentElement);
            var nsm = xnw.NamespaceManager;
            nsm.AddNamespace("sdlxlf", "urn:oasis:names:tc:xliff:document:1.2");
            return xmlDoc.SelectSingleNode(FileDefaultTargetLanguageXpath, nsm).Value;
        }

        #region Xliff --> File Methods

        //Insert the seg-stat segment at the end of the translation unit if the translation has been changed
        protected override void InsertSegStatLines(TranslationUnit tu, StreamWriter writer)
        {
            // A null result from the status mapping means there is no status to write, so no
            // seg-defs block is emitted at all.
            if (LingoAcceptedToFileAcceptedTranslation(tu) != null)
            {
                writer.WriteLine("<sdl:seg-defs>");
                writer.WriteLine("<sdl:seg conf=\"{0}\" />", LingoAcceptedToFileAcceptedTranslation(tu));
                writer.WriteLine("</sdl:seg-defs>");
            }
        }

        //Replace the segment status of the translation
        protected override void ReplaceSegStatLines(TranslationUnit tu, ref String line)
        {
            //Check if the conf string has been used or not
            if (line.Contains("conf="))
            {
                // Worked example: <sdl:seg id="1" conf="Draft"> with a mapped status of
                // "Translated" becomes conf="Translated". With a null status the whole
                // conf="Draft" text is removed, and the space before it remains.
                var conf = "conf=\"[^\"]*\"";
                if (LingoAcceptedToFileAcceptedTranslation(tu) != null)
                {
                    line = Regex.Replace(line, conf, @"conf=" + '"' + LingoAcceptedToFileAcceptedTranslation(tu) + '"');
                }
                else
                {
                    line = Regex.Replace(line, conf, string.Empty);
                }
            }
            //No conf string has been used, therefore the status has never been changed, so replace it
            else
            {
                // Worked example: <sdl:seg id="1"> becomes <sdl:seg conf="Translated" id="1">.
                // Regex.Replace rewrites every occurrence of the key on the line. When the mapped
                // status is null, the line is left unchanged.
                string key = "<sdl:seg";
                if (LingoAcceptedToFileAcceptedTranslation(tu) != null)
                {
                    line = Regex.Replace(line, key, "<sdl:seg conf=" + '"' + LingoAcceptedToFileAcceptedTranslation(tu) + '"');
                }
            }
        }
        #endregion

        #region File --> Xliff

        protected override string TranslationStatusAttributeValue(XmlNode n)
        {
            // The first attribute named exactly "conf" supplies the status. Otherwise the decision
            // falls back to the base implementation.
            foreach (XmlAttribute attr in n.Attributes)
            {
                //Check if it is using the conf as status
                if (attr.Name == "conf")
                {
                    return attr.Value;
                }
            }

            return base.TranslationStatusAttributeValue(n);
        }
		#endregion
	}
}
