// Stand-in for the PowerPoint wrappers (PptApplication, PptPresentation) and the Aspose.Slides wrapper (PptAspose):
// neither PowerPoint nor the paid Aspose.Slides package can be had here. Called members only. PptApplication says
// PowerPoint is not installed; PptAspose does the work on .pptx presentations through DocumentFormat.OpenXml, but
// for the rendering of slides (SaveCurrentPresentationAsTiff), a renderer's job, which writes a blank page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.MsWordInteropKit;

namespace TELTATRO.MsPowerPointInteropKit
{
    public enum PptFileType { Ppt, Pptx, Xml }

    public class PptApplication
    {
        /// <summary>PowerPoint is not on these machines.</summary>
        public static bool IsPowerPointInstalled() { return false; }

        public PptPresentation OpenPresentation(IUrl url, bool withWindow)
        {
            throw new NotSupportedException("Opening " + url.Name + " needs Microsoft PowerPoint, which is not installed.");
        }
    }

    /// <summary>A presentation open in PowerPoint: PptApplication never gives one here.</summary>
    public class PptPresentation
    {
        private PptPresentation() { }
        public bool RTLLanguage { set { throw new NotSupportedException(); } }
        public string DefaultLanguage { set { throw new NotSupportedException(); } }
        public void SwitchRTL() { throw new NotSupportedException(); }
        public void SaveCopyAs(IUrl url, PptFileType type, bool embedFonts) { throw new NotSupportedException(); }
    }

    /// <summary>The Aspose.Slides wrapper's work on a .pptx: each paragraph of the slides and their notes.</summary>
    public class PptAspose
    {
        private static readonly XNamespace A = RunDialect.A;
        private IUrl mUrl;
        private OfficePackage<PresentationDocument> mPresentation;

        public void OpenPresentation(IUrl url)
        {
            if (!url.HasExtensionIn("pptx") && !url.RemoveExtension().HasExtensionIn("pptx"))
                throw new NotSupportedException("Opening " + url.Name + " (not a .pptx) needs Microsoft PowerPoint, which is not installed.");
            mUrl = url;
            mPresentation = new OfficePackage<PresentationDocument>(url, stream => PresentationDocument.Open(stream, true));
            PresentationPart presentation = mPresentation.Package.PresentationPart;
            foreach (var id in presentation.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>())
            {
                SlidePart slide = (SlidePart)presentation.GetPartById(id.RelationshipId);
                mPresentation.Part(slide);
                if (slide.NotesSlidePart != null)
                    mPresentation.Part(slide.NotesSlidePart);
            }
        }

        public IEnumerable<KeyValuePair<string, ITokenizedString>> GetFormattedRuns(string idFormat)
        {
            var result = new List<KeyValuePair<string, ITokenizedString>>();
            foreach (XDocument part in mPresentation.Parts.ToList())
            {
                string type = part.Root.Name.LocalName == "sld" ? "x-ppt-slide" : "x-ppt-notes";
                foreach (XElement paragraph in part.Descendants(A + "p").ToList())
                {
                    ITokenizedString text = OfficeRuns.Extract(paragraph, RunDialect.Drawing, true, run => false, String.Format(idFormat, result.Count + 1));
                    if (text != null)
                        result.Add(new KeyValuePair<string, ITokenizedString>(type, text));
                }
            }
            return result;
        }

        /// <summary>Puts texts[n - 1] in place of each marker n (the tags of each unit ride in its text).</summary>
        public void ReplaceRunTexts(List<string> texts, Regex idFinder, Dictionary<int, List<ITagToken>> tokens)
        {
            foreach (XElement t in mPresentation.Parts.SelectMany(x => x.Descendants(A + "t")).Where(e => idFinder.IsMatch(e.Value)).ToList())
                OfficeRuns.Restore(t, texts[OfficeRuns.MarkerId(idFinder.Match(t.Value)) - 1], RunDialect.Drawing);
        }

        /// <summary>The language of every run and paragraph end.</summary>
        public CultureInfo DefaultLanguage
        {
            set
            {
                foreach (XElement props in mPresentation.Parts.SelectMany(x => x.Descendants()).Where(e => e.Name == A + "rPr" || e.Name == A + "endParaRPr"))
                    props.SetAttributeValue("lang", value.Name);
            }
        }

        /// <summary>Sets every paragraph right to left, or left to right.</summary>
        public void SwitchRTL(bool rightToLeft)
        {
            foreach (XElement paragraph in mPresentation.Parts.SelectMany(x => x.Descendants(A + "p")))
            {
                XElement props = paragraph.Element(A + "pPr");
                if (props == null)
                    paragraph.AddFirst(props = new XElement(A + "pPr"));
                props.SetAttributeValue("rtl", rightToLeft ? "1" : "0");
                props.SetAttributeValue("algn", rightToLeft ? "r" : "l");
            }
        }

        public void CloseAndSave() { CloseAndSave(mUrl); }

        public void CloseAndSave(IUrl url)
        {
            mPresentation.SaveTo(url);
            mPresentation = null;
        }

        /// <summary>Stand-in for rendering the slides: writes a blank page, as no renderer of slides is here.</summary>
        public void SaveCurrentPresentationAsTiff(IUrl url)
        {
            using (Bitmap page = new Bitmap(960, 540))
            {
                using (Graphics g = Graphics.FromImage(page))
                    g.Clear(Color.White);
                page.Save(url.ToFileSystemPath(), ImageFormat.Tiff);
            }
        }
    }
}
