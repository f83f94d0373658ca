using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.MsPowerPointInteropKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit
{
    /// <summary>
    /// Converts PowerPoint files by working on an XML copy of the presentation. A non-XML input is
    /// first saved as a sibling ".xml" file, and extraction reads that copy.
    /// </summary>
    public class PPTConverter : XmlConverter
    {
        protected override string Xpath
        {
            get
            {
                // Selects the document title and every DrawingML paragraph that has at least one
                // run with a text element. Paragraphs without such a run are not extracted.
                return "/descendant::dc:title | //a:p[a:r[a:t]]";
            }
        }

        public override bool IsLivePreviewCapable
        {
            get { return true; }
        }

        protected PptPresentation Presentation { get; set; }

        private List<Regex> mUntranslatables = new List<Regex>();

        protected override IEnumerable<Regex> Untranslatables
        {
            get { return mUntranslatables; }
        }

        public PPTConverter(IUrl url, string sourceLanguage, XmlDocument filter)
            : base(url, sourceLanguage, filter)
        {
            // If url isn't an xml then an xml copy will be placed at the same directory

            if (!url.HasExtensionIn("xml"))
            {
                // The copy sits beside the source with ".xml" appended, e.g. "deck.pptx" becomes
                // "deck.pptx.xml". PostProcess relies on this naming when it strips the extension
                // back off.
                var xmlUrl = url.AddExtension("xml");
                // An existing copy is reused as it is, so PowerPoint is only started when no copy
                // is on disk yet.
                if (!xmlUrl.DoesFileExist())
                {
                    var app = new PptApplication();
                    Presentation = app.OpenPresentation(url, false);
                    Presentation.SaveCopyAs(xmlUrl, PptFileType.Xml, false);
                }
                // From here on Original points at the XML copy, and LoadNamespace reads namespaces
                // from that file.
                Original = xmlUrl;
            }

            //Need regex for all images (pkg:binaryData)
            this.mUntranslatables.Add(new Regex(@"\<pkg:binaryData\b[^>]*\>.*?\</pkg:binaryData\>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline));
            
            //Need a regex for masters (ignore content of, ignore css for all of them)
            this.mUntranslatables.Add(new Regex(@"\<(p:[a-z]+Master)\b[^>]*\>.*?\</\1\>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline));
            
            this.mUntranslatables.Add(new Regex(@"\<w:instrText\b[^>]*\>.*?\</w:instrText\>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline));

            // This must run after Original has been switched to the XML copy, because the
            // namespaces are read from Original.
            LoadNamespace();
        }

        /// <summary>
        /// Builds the prefix map used by Xpath and NodesForExtraction. Prefixes declared in the
        /// file are added first, and the fixed URIs below are used only for prefixes the file did
        /// not declare.
        /// </summary>
        private void LoadNamespace()
        {
            var xmlDoc = new XmlDocument();
            XmlDocumentWrapper.Load(xmlDoc, Original);
            NamespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);

            if (xmlDoc.DocumentElement != null)
            {
                XmlNode currentNode = xmlDoc.DocumentElement;
                
                //Dynamically send default namespace given in the document
                NamespaceManager.AddNamespace("docwrapper", xmlDoc.DocumentElement.NamespaceURI);
                NamespaceManager.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);
                
                // Copies every xmlns:prefix declaration on the root. A bare default xmlns has the
                // prefix "xmlns" only as its local name, so it is not copied here.
                foreach (XmlAttribute attr in currentNode.Attributes)
                {
                    if (attr.Prefix == "xmlns")
                    {
                        NamespaceManager.AddNamespace(attr.LocalName, attr.Value);
                    }
                }

                // "p" has to be mapped before the descendant::p:presentation lookup below, so its
                // fallback is added first.
                if (!NamespaceManager.HasNamespace("p"))
                {
                    NamespaceManager.AddNamespace("p", @"http://schemas.openxmlformats.org/presentationml/2006/main");
                }

                // A root with fewer than three attributes is not relied on for declarations, so
                // the nested p:presentation element is read instead.
                if (currentNode.Attributes.Count < 3)
                {
                    currentNode = currentNode.SelectSingleNode("descendant::p:presentation", NamespaceManager);
                }

                // SelectSingleNode returns null when there is no p:presentation element. In that
                // case only the root declarations and the fallbacks apply.
                if (currentNode != null)
                {
                    foreach (XmlAttribute attr in currentNode.Attributes)
                    {
                        if (attr.Prefix == "xmlns")
                        {
                            NamespaceManager.AddNamespace(attr.LocalName, attr.Value);
                        }
                    }
                }

                if (!NamespaceManager.HasNamespace("a"))
                {
                    NamespaceManager.AddNamespace("a", @"http://schemas.openxmlformats.org/drawingml/2006/main");
                }

                if (!NamespaceManager.HasNamespace("dc"))
                {
                    NamespaceManager.AddNamespace("dc", @"http://purl.org/dc/elements/1.1/");
                }

                if (!NamespaceManager.HasNamespace("cp"))
                {
                    NamespaceManager.AddNamespace("cp", @"http://schemas.openxmlformats.org/package/2006/metadata/core-properties");
                }

                if (!NamespaceManager.HasNamespace("dgm"))
                {
                    NamespaceManager.AddNamespace("dgm", @"http://schemas.openxmlformats.org/drawingml/2006/diagram");
                }
            }
        }

        /// <summary>
        /// This method is very important in the flow of converting PowerPoint files. In the constructor, the file will be
        /// converted into an Xml file for processing. However, the user wants to see PowerPoint out. So in this method,
        /// after the file is processed it will be converted into it's file extension IF the user has it on their machine given
        /// the need to utilize the PowerPoint API to do the conversion.
        /// 
        /// In addition, the target language is used to determine if the file needs to be converted into an RTL oriented PowerPoint.
        /// This is an odd scenario, but to fix it, it will temporarily open up the PowerPoint APIs, change the RTL settings, and then
        /// save it again.
        /// </summary>
        /// <param name="restoredFile">The restored file from Catapult</param>
        /// <param name="targetLanguage">Target language of the file</param>
        /// <returns>The converted xml file if PowerPoint isn't installed otherwise it's regular format</returns>
        internal override IUrl PostProcess(IUrl restoredFile, string targetLanguage)
        {
            //Other file types are currently not supported
            if (!restoredFile.HasExtensionIn("xml;ppt;pptx"))
                return restoredFile;
            
            //If we are given the xml and need to restore to .pptx, we need to add the extension to get a file that exists.
            //Otherwise we just need to remove the extension
            IUrl xmlUrl;
            IUrl nonXmlUrl;
            // An ".xml" result maps back by dropping its extension, e.g. "deck.pptx.xml" becomes
            // "deck.pptx".
            if (restoredFile.HasExtensionIn("xml"))
            {
                xmlUrl = restoredFile;
                nonXmlUrl = restoredFile.RemoveExtension();
            }
            else
            {
                //Rename restoredFile with the xml extension
                xmlUrl = restoredFile.AddExtension("xml");
                // A leftover XML copy from an earlier run is deleted first so the move does not
                // collide with it.
                if(xmlUrl.DoesFileExist()) FileSystem.Shared.DeleteFile(xmlUrl);
                
                FileSystem.Shared.MoveFile(restoredFile, xmlUrl);
                
                // After the move restoredFile no longer exists. It is kept only as the output path
                // for the native save.
                nonXmlUrl = restoredFile;
            }

            //Determine the file type of what the file should end up with
            //If it is Xml, then we need to keep it as xml, so return after this test
            var fileType = DeterminePowerPointType(nonXmlUrl);
            // A name without a ".ppt" or ".pptx" extension keeps the XML result as the final
            // output.
            if (fileType == PptFileType.Xml)
            {
                return xmlUrl;
            }

            //Otherwise we check if PowerPoint is installed. If so we attempt to open the xml file and save it as it's original type.
            if (PptApplication.IsPowerPointInstalled())
            {
                var app = new PptApplication();
                // The direction is switched only when source and target differ, so a target that
                // reads in the same direction keeps the original layout.
                Presentation = app.OpenPresentation(xmlUrl, true);

                //Determine if we need to change RTL
                if (XmlLanguageManager.Shared[targetLanguage].IsRightToLeft != 
                    XmlLanguageManager.Shared[SourceLanguage].IsRightToLeft)
                {
                    Presentation.RTLLanguage = XmlLanguageManager.Shared[targetLanguage].IsRightToLeft;
                    Presentation.DefaultLanguage = targetLanguage;
                    Presentation.SwitchRTL();
                }
                
                // The XML copy is deleted only after the save, so a save that throws leaves the
                // copy on disk.
                Presentation.SaveCopyAs(nonXmlUrl, fileType, true);

                FileSystem.Shared.DeleteFile(xmlUrl, true);
                return nonXmlUrl;
            }

            //If PowerPoint isn't available, then we just return the xml file
            return xmlUrl;
        }

        /// <summary>
        /// This has been overloaded because it is necessary to remove the nodes that are not content editable. In this
        /// situation, those are the Master nodes and Layout nodes.
        /// </summary>
        /// <param name="doc">Document to extract nodes from</param>
        /// <param name="addSubflows">Boolean variable to include subflows in the result</param>
        /// <returns>Result nodes</returns>
        protected override IList<XmlNode> NodesForExtraction(XmlDocument doc, bool addSubflows)
        {
            // Drops nodes that sit under slide masters, notes masters or slide layouts, so only
            // slide content is translated. Removal is done in place, and i advances only when the
            // node is kept.
            var nodes = base.NodesForExtraction(doc, addSubflows);
            int i = 0;
            var xpath = "ancestor::p:sldMaster | ancestor::p:notesMaster | ancestor::p:sldLayout";
            while (i < nodes.Count)
            {
                var currentNode = nodes[i];
                var masterAncestor = currentNode.SelectSingleNode(xpath, NamespaceManager);
                if(masterAncestor == null)
                    i++;
                else
                    nodes.RemoveAt(i);
            }

            return nodes;
        }

        /// <summary>
        /// Only ".ppt" and ".pptx" map to native formats. Any other extension, or none, means the
        /// XML is kept.
        /// </summary>
        private PptFileType DeterminePowerPointType(IUrl nonxml)
        {
            if(nonxml.HasExtensionIn("ppt"))
                return PptFileType.Ppt;
            if(nonxml.HasExtensionIn("pptx"))
                return PptFileType.Pptx;
            return PptFileType.Xml;
        }
    }
}
