using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit
{
    /// <summary>
    /// Converter for TTX files. Each Tu is a unit, and its source and target Tuv children are told
    /// apart by Lang. The languages come from the file's UserSettings, not from the constructor
    /// arguments.
    /// </summary>
    public class TTXConverter : BilingualConverter
    {
        #region Member Variables
        private List<Regex> mUntranslatables = new List<Regex>();
        //These two variables hold the source and target languages defined in the file, so they are kept
        //when the xliff file is changed into it's file type. They are then used to grab the nodes with the correct language
        private string mFileSourceLanguage;
        private string mFileTargetLanguage;
        #endregion
        
        #region Protected Properties
        protected override string Xpath
        {
            get { return "//Tu"; }
        }

        //This is the standard xpath defined for getting the UserSettings node, which holds the logic for the language settings of the document.
        protected string FileUserSettingsXpath
        {
            get { return "//TRADOStag/FrontMatter/UserSettings"; }
        }

        protected string FileSourceLanguage { get { return mFileSourceLanguage; } }
        public static string FileDefaultSourceLanguageXpath { get { return "//TRADOStag/FrontMatter/UserSettings/@SourceLanguage"; } }

        protected string FileTargetLanguage { get { return mFileTargetLanguage; } }
        public static string FileDefaultTargetLanguageXpath { get { return "//TRADOStag/FrontMatter/UserSettings/@TargetLanguage"; } }

        protected override string TargetXpath
        {
            // Only meaningful once the file languages are set. With a null language the
            // concatenation gives Lang='', which matches nothing.
            get { return "//Tu/Tuv[@Lang='" + FileTargetLanguage + "']"; }
        }

        protected override string SourceXpath
        {
            get { return "//Tu/Tuv[@Lang='" + FileSourceLanguage + "']"; }
        }

        protected override string SegmentStatusXpath
        {
            get { return "//Tu"; }
        }

        protected override string SourceTag
        {
            // The value has no closing quote, so this is a prefix match. For example, source EN
            // also matches Lang="EN-US".
            get { return "Lang=\"" + FileSourceLanguage; }
        }

        protected override string TargetTag
        {
            get { return "Lang=\"" + FileTargetLanguage; }
        }

        protected override string SegStatTag
        {
            // "<Tu" is also a prefix of "<Tuv". The exclusion tag below is what separates unit
            // lines from variant lines.
            get { return "<Tu"; }
        }

        protected override string SegStatExclusionTag
        {
            get { return "<Tuv"; }
        }

        protected override string TranslationUnitStartingTag
        {
            get { return "<Tu"; }
        }
        
        protected override string TranslationUnitEndingTag
        {
            // The closing '>' is included so "</Tuv" does not count as the end of a unit.
            get { return @"</Tu>"; }
        }

        protected override IEnumerable<Regex> Untranslatables
        {
            get { return mUntranslatables; }
        }

        protected override string TranslatedStatusStringForThisFileFormat
        {
            get { return "manual"; }
        }
        #endregion

        #region Constructors

        public TTXConverter(IUrl url, string sourceLanguage, string targetLanguage, XmlDocument filter)
            : base(url, sourceLanguage, targetLanguage, filter)
        {
            //TTX specific untranslatable
            mUntranslatables.Add(new Regex(@"\<ut\b[^>]*\>.*?\</ut\>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline));
        }

        #endregion

        public static string GetDefaultSourceLanguage(IUrl inFile)
        {
            var xmlDoc = new XmlDocument();
            XmlDocumentWrapper.Load(xmlDoc, inFile);
            var node = xmlDoc.SelectSingleNode(FileDefaultSourceLanguageXpath);
            return node.Value;
        }

        public static string GetDefaultTargetLanguage(IUrl inFile)
        {
            var xmlDoc = new XmlDocument();
            XmlDocumentWrapper.Load(xmlDoc, inFile);
            var node = xmlDoc.SelectSingleNode(FileDefaultTargetLanguageXpath);
            return node.Value;
        }

        #region Xliff --> File Methods

        //Insert the seg-stat segment at the end of the translation unit if the translation has been changed
        protected override void InsertSegStatLines(TranslationUnit tu, StreamWriter writer)
        {
            if (LingoAcceptedToFileAcceptedTranslation(tu) != null)
            {
                // Writes an empty Tu element that carries only the Origin status.
                writer.WriteLine("<Tu Origin=\"{0}\" />", LingoAcceptedToFileAcceptedTranslation(tu));
            }
        }

        //Replace the segment status of the translation
        protected override void ReplaceSegStatLines(TranslationUnit tu, ref String line)
        {
            //Check if the Origin string has been used or not
            if (line.Contains("Origin="))
            {
                var origin = "Origin=\"[^\"]*\"";
                if (LingoAcceptedToFileAcceptedTranslation(tu) != null)
                {
                    line = Regex.Replace(line, origin, @"Origin=" + '"' + LingoAcceptedToFileAcceptedTranslation(tu) + '"');
                }
                else
                {
                    line = Regex.Replace(line, origin, string.Empty);
                }
            }
            //No Origin string has been used, therefore the status has never been changed, so replace it
            else
            {
                // Every "<Tu" on the line is rewritten, so the line is expected to start a single
                // unit.
                string key = "<Tu"; //Replace string with the element name in the trans-unit
                if (LingoAcceptedToFileAcceptedTranslation(tu) != null)
                {
                    line = Regex.Replace(line, key, "<Tu Origin=" + '"' + LingoAcceptedToFileAcceptedTranslation(tu) + '"');
                }
            }
        }
        #endregion

        #region File --> Xliff

        protected override XmlDocument PreProcess(XmlDocument doc)
        {
            //Remove empty space between elements because it is messing with the translatability with the Tu element.
            var xDoc = XDocument.Load(new XmlNodeReader(doc));
            // Removes whitespace between a closing Tu and the next tag. For example, "</Tu>\n
            // <Tu" becomes "</Tu><Tu".
            var pattern = new Regex(@"</Tu>[\s]+<");
            // The root is serialised, rewritten as text and parsed again. LoadOptions.None drops
            // insignificant whitespace.
            xDoc.Root.ReplaceWith(XElement.Parse(pattern.Replace(xDoc.Root.ToString(), @"</Tu><"), LoadOptions.None));
            
            // Loads the result back into the same instance, so callers holding doc see the change.
            doc.Load(xDoc.CreateReader());
            return base.PreProcess(doc);
        }

        //Because the user has manual and auto confirmation, these have to be translated
        protected override void AssignTranslationStatus(string translationStatus, TranslationUnit unit)
        {
            // "manual" counts as Translated. "undefined" counts as Translated only when the target
            // text differs from the source. Any other value is UnTranslated, and so is "undefined"
            // with identical text.
            foreach (var segment in unit.Target.Segments)
            {
                segment.Status = TranslatedStatusStringForThisFileFormat == translationStatus || 
                    (translationStatus == "undefined" && unit.Source.Content != unit.Target.Content) ? 
                    SegmentStatus.Translated : SegmentStatus.UnTranslated;
            }

            // The same rule is applied to the target itself so the unit and its segments agree.
            unit.Target.Status = TranslatedStatusStringForThisFileFormat == translationStatus
                || (translationStatus == "undefined" && unit.Source.Content != unit.Target.Content) ? 
                    SegmentStatus.Translated : SegmentStatus.UnTranslated;
        }

        protected override IList<Tuple<XmlNode, XmlNode, XmlNode>> NodesForExtraction(XmlDocument doc)
        {
            //Before any nodes for extraction are defined, these two values are set from the doc about to be processed
            mFileSourceLanguage = doc.SelectSingleNode(FileDefaultSourceLanguageXpath).Value;
            mFileTargetLanguage = doc.SelectSingleNode(FileDefaultTargetLanguageXpath).Value;
            return base.NodesForExtraction(doc);
        }

        public override void Restore(XliffFile xliff, IUrl inFile, IUrl outFile)
        {
            //Before they converted back to file type, we need to make sure these values are set
            var xmlDoc = new XmlDocument();
            XmlDocumentWrapper.Load(xmlDoc, inFile);
            // Restore matches lines with SourceTag and TargetTag, which need the languages, so
            // they are read from inFile before the base call.
            mFileSourceLanguage = xmlDoc.SelectSingleNode(FileDefaultSourceLanguageXpath).Value;
            mFileTargetLanguage = xmlDoc.SelectSingleNode(FileDefaultTargetLanguageXpath).Value;
            base.Restore(xliff, inFile, outFile);
        }

        /// <summary>
        /// Origin takes precedence over the base lookup. The name match is case-sensitive.
        /// </summary>
        protected override string TranslationStatusAttributeValue(XmlNode n)
        {
            foreach (XmlAttribute attr in n.Attributes)
            {
                //Check if it is using the Origin as status
                if (attr.Name == "Origin")
                {
                    return attr.Value;
                }
            }

            return base.TranslationStatusAttributeValue(n);
        }
        #endregion
    }
}
