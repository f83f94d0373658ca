/*
 * Each class adapts XmlConverter to one XML file kind: Xpath picks the nodes with translatable
 * text, and RestypeForNode labels the resulting units. Converters whose text is stored in
 * attributes escape the restored strings with ToXmlAttributeText. MimicProjectConverter builds its
 * own skeleton by writing unit ids into the nodes. PropsConverter redirects image files to their
 * property files and accepts ids in two prefix and suffix forms. After restoration it copies the
 * matching image and repaints the capture bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;
using TELTATRO.MoviePlayerKit;
using System.Drawing;

namespace TELTATRO.XliffKit
{
    public class TOCConverter : XmlConverter
    {
        protected override string Xpath { get { return "//TocEntry/@Title"; } }

        protected override IEnumerable<Regex> Untranslatables
        {
            get
            {
                var list = base.Untranslatables.ToList();
                // Adds a lazy pattern for [%=...%] expressions on top of the base patterns. Each
                // match ends at the first %], so [%=Name%] is kept untranslated.
                list.Add(new Regex(@"\[%=(.+?)%\]"));
                return list;
            }
        }

        public TOCConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) { }

        [System.Diagnostics.DebuggerStepThrough]
        protected override string RestypeForNode(XmlNode node)
        {
            return "x-toc-entry-title";
        }

        protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
        {
            var ret = base.GetReplacementString(xlf, unit);
            // Titles are attribute values, so the restored text is escaped for attribute use.
            var afterReplacement = XmlNodeCreator.ToXmlAttributeText(ret);
            return afterReplacement;
        }
    }

    public class GlossaryConverter : XmlConverter
    {
        public GlossaryConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) { }

        internal override string GetRelevantText(XmlNode node)
        {
            // A non-null Translation value is used even when empty. Only null falls back to the
            // base text.
            var translation = XmlNodeWrapper.GetAttributeString(node, "Translation", null);
            return translation != null ? translation : base.GetRelevantText(node);
        }
    }

    public class SearchFilterSetConverter : XmlConverter
    {
        protected override string Xpath
        {
            get { return "/descendant::SearchFilter/@Name"; }
        }

        public SearchFilterSetConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) { }

        [System.Diagnostics.DebuggerStepThrough]
        protected override string RestypeForNode(XmlNode node)
        {
            return "x-search_filter_name";
        }
    }

    public class TargetConverter : XmlConverter
    {
        protected override string Xpath
        {
            // Selects Variable elements with a Name attribute. VariableSetConverter inherits this
            // unchanged.
            get { return "/descendant::Variable[@Name]"; }
        }

        public TargetConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) { }
    }

    public class VariableSetConverter : TargetConverter
    {
        public VariableSetConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) { }
    }

    public class SkinConverter : XmlConverter
    {
        /// <summary>
        /// Property elements are chosen only when their Name starts with Label. Every other
        /// selected node is an attribute, and its name is what RestypeForNode switches on.
        /// </summary>
        protected override string Xpath { get { return "/CatapultSkin/@Comment | /CatapultSkin/@Title | /descendant::HtmlHelpOptions/@Jump1Text | /descendant::HtmlHelpOptions/@Jump2Text | /descendant::Property[starts-with(@Name, 'Label')] "; } }

        public SkinConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) { }

        protected override string RestypeForNode(XmlNode node)
        {
            switch (node.Name)
            {
                case "Jump1Text":
                case "Jump2Text":
                    return "x-html_help_jump_text";
                case "Comment":
                    return "x-skin_comment";
                case "Title":
                    return "x-tooltip";
                case "Property":
                    return "x-style_property";
            }
            return base.RestypeForNode(node);
        }
    }

    public class SynonymConverter : XmlConverter
    {
        protected override string Xpath
        {
            get { return "/descendant::DirectionalSynonym/@To | /descendant::DirectionalSynonym/@From | /descendant::SynonymGroup/Word"; }
        }
        public SynonymConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) { }

        protected override string RestypeForNode(XmlNode node)
        {
            switch (node.Name)
            {
                case "From":
                case "To":
                    // From and To attributes share one label, and Word elements get x-group.
                    return "x-directional";
                case "Word":
                    return "x-group";
            }
            return base.RestypeForNode(node);
        }
    }

    public class IndexLinkConverter : AutoIndexConverter
    {
        protected override string Xpath
        {
            // Term is taken from links whose LinkType is not seealso; by XPath rules, a link with
            // no LinkType attribute fails that test. LinkedTerm is taken only from sortas links.
            get { return "/descendant::IndexLink[@LinkType != 'seealso']/@Term | //IndexLink[@LinkType = 'sortas']/@LinkedTerm"; }
        }
        public IndexLinkConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) { }

        protected override string RestypeForNode(XmlNode node)
        {
            switch (node.Name)
            {
                case "Term":
                    return "x-term";
                case "LinkedTerm":
                    return "x-linkedterm";
            }
            return base.RestypeForNode(node);
        }

        protected override string CapitalizeForDisplay(string str)
        {
            switch(str)
            {
                case "Term": return "Term";
                case "Linkedterm": return "Linked Term";

            }
            return base.CapitalizeForDisplay(str);
            
        }
    }
    public class MimicProjectConverter : XmlConverter
    {
        protected override string Xpath
        {
            get { return "/descendant::Section/@Title | " + "/descendant::Variable | " + "/descendant::Property[@Name='Label' or @Name='Title' or @Name='Tooltip'] | " + "/descendant::AdobeAir/@Title | /descendant::AdobeAir/@Description"; }
        }

        public MimicProjectConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) { }

        /// <summary>
        /// Ignores Xpath and runs two queries. Elements come first, with their inner XML parsed as
        /// RTF, and attributes follow as plain text. Each non-empty node's text is replaced by the
        /// id for its 1-based position in units. So every element unit gets a lower id than any
        /// attribute unit, whatever their document order. Nodes with empty text get no id and are
        /// left unchanged.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, ITokenizedString>> GetSkeletonStrings()
        {
            IList<KeyValuePair<string, ITokenizedString>> units = new List<KeyValuePair<string, ITokenizedString>>();
            var xmldoc = new XmlDocument();
            XmlDocumentWrapper.Load(xmldoc, Original);


            XmlNodeList nodes = xmldoc.SelectNodes("/descendant::Variable | " + "/descendant::Property[@Name='Label' or @Name='Title' or @Name='Tooltip']");
            foreach (XmlNode node in nodes)
            {
                if (!String.IsNullOrEmpty(node.InnerText))
                {
                    var type = RestypeForNode(node);
                    var orig = TokenizedString.CreateFromRtf(node.InnerXml);
                    units.Add(new KeyValuePair<string, ITokenizedString>(type, orig));
                    node.InnerText = TranslationUnit.StringFromID(units.Count);
                }
            }

            {
                XmlNodeList attributes = xmldoc.SelectNodes("/descendant::AdobeAir/@Title | /descendant::AdobeAir/@Description | /descendant::Section/@Title");
                foreach (XmlNode node in attributes)
                {
                    if (!String.IsNullOrEmpty(node.InnerText))
                    {
                        var type = RestypeForNode(node);
                        var orig = new TokenizedString(node.InnerText);
                        units.Add(new KeyValuePair<string, ITokenizedString>(type, orig));
                        node.InnerText = TranslationUnit.StringFromID(units.Count);
                    }
                }
                XmlDocumentWrapper.Save(xmldoc, Skeleton);
                return units;
            }
        }
        protected override string RestypeForNode(XmlNode node)
        {
            // Property labels gain the lowercased Name, e.g. base label plus -tooltip. Without a
            // Name the base label is kept.
            string ret = base.RestypeForNode(node);

            if (node.Name == "Property")
            {
                string extra = XmlNodeWrapper.GetAttributeString(node, "Name", string.Empty).ToLower();
                if (string.IsNullOrEmpty(extra))
                {
                    return ret;
                }
                else { ret = ret + "-" + extra; }
            }
            return ret;
        }

        protected override string CapitalizeForDisplay(string str)
        {
            switch(str)
            {
                case "Adobeair": return "Adobe Air";
            }

            return base.CapitalizeForDisplay(str);
        }
    }

    public class PropsConverter : XmlConverter
    {
        public override bool IsLivePreviewCapable
        {
            get { return true; }
        }

        internal override IUrl Original
        {
            get
            {
                // Image files resolve to their property file, while the setter stores the url as
                // given.
                if (base.Original.HasExtensionIn("png;bmp;tif;tiff;jpg;jpeg;gif;wdp;hdp"))
                    return FileSystem.Shared.GetFilePropertyFile(base.Original);
                else
                    return base.Original;
            }
            set
            {
                base.Original = value;
            }
        }

        protected override IEnumerable<Regex> Untranslatables
        {
            get
            {
                // Replaces the base list with one case-insensitive pattern: [%= followed by non-%
                // characters, then %].
                yield return new Regex(@"\[%=[^%]+%\]", RegexOptions.IgnoreCase|RegexOptions.Compiled|RegexOptions.Singleline);
            }
        }

        public PropsConverter(IUrl url, string sourceLanguage, XmlDocument filter) : base(url, sourceLanguage, filter) { }

        protected override string RestypeForNode(XmlNode node)
        {
            // Shape labels gain the lowercased Type, e.g. x-shape-bubble. With no Type the label
            // is just x-shape.
            if (node.Name == "Shape")
            {
                var result = new System.Text.StringBuilder("x-shape");
                var type = XmlNodeWrapper.GetAttributeString(node, "Type", string.Empty);
                if(!string.IsNullOrEmpty(type))
                {
                    result.Append("-");
                    result.Append(type.ToLower());
                }
                return result.ToString();
            }
            return base.RestypeForNode(node);
        }

        protected override string CapitalizeForDisplay(string str)
        {
            switch(str)
            {
                case "Bubble": return "Bubble";
                case "Rollovercaption": return "Rollover Caption";
                case "Button": return "Button";
                case "Inputcorrectentries": return "Input Correct Entries";
                case "Typedtext": return "Typed Text";

            }
            return base.CapitalizeForDisplay(str);
            
        }

        /// <summary>
        /// First copies the source image, or its target-language variant if that file exists, into
        /// the restored file's folder, overwriting any copy there. A non-property file then goes to
        /// base post-processing, using its language variant when one exists. A property file
        /// instead gets its capture bitmap regenerated and is returned unchanged.
        /// </summary>
        internal override IUrl PostProcess(IUrl restoredFile, string targetLanguage)
        {
            var originalPath = this.Original;
            if (this.Original.HasExtensionIn(FileSystem.PropertyFileExtension)) //remove the 'actual' image extension if there is one to retreive the correct not language one (if it exists)
                originalPath = this.Original.RemoveExtension();

            var languagePath = originalPath.GetLanguageUrl(targetLanguage); //if no extension this returns the non language version...
            if (languagePath.DoesExist())
                originalPath = languagePath;
            if (originalPath.DoesExist())
                FileSystem.Shared.CopyFile(originalPath, restoredFile.ToFolder().AddFile(originalPath.GetFileNameAndExtension()), DeleteOldAction.Delete, ReadOnlyAction.Overwrite);

            if (!this.Original.HasExtensionIn(FileSystem.PropertyFileExtension)) //if we're not doing an image file, get it with the language extension (if it exists)
            {
                languagePath = restoredFile.GetLanguageUrl(targetLanguage);
                if (languagePath.DoesExist())
                    return base.PostProcess(languagePath, targetLanguage);
                else
                    return base.PostProcess(restoredFile, targetLanguage);
            }
            else
            {
                if (restoredFile == null)
                    throw new System.ApplicationException();

                SaveCaptureBitmap(restoredFile);
                return restoredFile;
            }
        }

        /// <summary>
        /// Takes OriginalImage under ImageOverlay and paints it as a background shape into a
        /// bitmap. The bitmap is saved next to the props file, without the props extension, and
        /// save errors are swallowed.
        /// </summary>
        private static void SaveCaptureBitmap (IUrl propsFile)
        {
            XmlDocument propsDocument = new XmlDocument();
            XmlDocumentWrapper.Load (propsDocument, propsFile);

            XmlNode overlayNode = XmlNodeWrapper.AquireChild (propsDocument.DocumentElement, "ImageOverlay");
            XmlNode imageNode = XmlNodeWrapper.AquireChild (overlayNode, "OriginalImage");

            using (ImageShape imageShape = new ImageShape (imageNode))
            {
                imageShape.IsBackground = true;
                imageShape.Init();
                using (BitmapPainter painter = new BitmapPainter(null, null, null, imageShape))
                {
                    using (Bitmap bitmap = painter.CreateBitmap ()) {

                        try {
                            imageShape.SaveBitmap(bitmap, propsFile.RemoveExtension(), null);
                        } catch (Exception) {
                            // ignore for bitmaps with zero width or height
                        }
                    }
                }
            }
        }

        protected override Regex GetIdFinder()
        {
            //In case any new capture props files are created, or new captures made, we need to be able to handle them having rtf'd ids placeholders
            var formatStrings = new StringList(XliffFile.kIDFormatString.Split(new[] { "{0}" }, 3, StringSplitOptions.RemoveEmptyEntries));
            // Accepts either the format's prefix or the escaped sequence, then the digits in the
            // group id, then either the suffix or the second escaped sequence. The group rtf marks
            // the escaped prefix form.
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat(@"({0}|(?<rtf>{1}))", formatStrings[0], Regex.Escape(@"\u30779?\u1511?\u3618?\u3604?"));
            sb.Append(@"(?<id>\d+)");
            sb.AppendFormat(@"({0}|{1})", formatStrings[1], Regex.Escape(@"\u3605?\u3623?\u-30835?"));
            return new Regex(sb.ToString());
        }


        protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit)
        {
            // The two-argument form always scrambles when in trial.
            return GetReplacementString(xlf, unit, true);
        }

        protected override string GetReplacementString(XliffFile xlf, TranslationUnit unit, bool scrambleIfTrial)
        {
            return XmlNodeCreator.ToXmlAttributeText(base.GetReplacementString(xlf, unit, scrambleIfTrial));
        }
    }
}
