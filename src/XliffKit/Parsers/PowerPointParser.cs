using System.Text.RegularExpressions;
using System.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.MsPowerPointInteropKit;

namespace TELTATRO.XliffKit
{
	public class PowerPointParser : Parser
	{
		private List<Regex> mUntranslatables = new List<Regex>();

		protected override string Xpath
		{
			get { return "/descendant::dc:title | //a:p[a:r[a:t]]"; }
		}

		protected PptPresentation Presentation
		{
			get;
			set;
		}

		protected override IEnumerable<Regex> Untranslatables
		{
			get
			{
				return mUntranslatables;
			}
		}

		public override bool HasMarkup
		{
			get
			{
				return true;
			}
		}

		public PowerPointParser(IUrl url, string sourceLanguage)
			: base(url, sourceLanguage)
		{
			// As with Word, a non-XML input is converted once through PowerPoint into a sibling
			// XML file. An existing XML file is reused.
			if (!url.HasExtensionIn("xml"))
			{
				IUrl xml = url.AddExtension("xml");
				if (!xml.DoesFileExist())
				{
					PptApplication app = new PptApplication();
					//In this instance we need to actually convert the file
					Presentation = app.OpenPresentation(url, false);
					Presentation.SaveCopyAs(xml, PptFileType.Xml, false);
				}

				Original = xml;
			}

			//C.A.T. is case-sensitive for real.  That is why pkg is lower-cased here.
			mUntranslatables.Add(new Regex(@"\<pkg:binaryData\b[^>]*\>.*?\</pkg:binaryData\>", RegexOptions.Singleline | RegexOptions.IgnoreCase));
			// Removes whole master parts such as p:sldMaster or p:notesMaster. The backreference
			// makes the closing tag match the opening one.
			mUntranslatables.Add(new Regex(@"\<(p:[a-z]+Master)\b[^>]*\>.*?\</\1\>", RegexOptions.Singleline | RegexOptions.IgnoreCase));

			mUntranslatables.Add(new Regex(@"\<w:instrText\b[^>]*\>.*?\</w:instrText\>", RegexOptions.Singleline | RegexOptions.IgnoreCase));

			LoadNamespace();
		}

		/// <summary>
		/// Unlike the Word parser, there is no skeleton fallback here, so the Original file must
		/// exist when this runs.
		/// </summary>
		private void LoadNamespace()
		{
			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, Original);
			NamespaceManager = new XmlNamespaceManager(doc.NameTable);

			if (doc.DocumentElement != null)
			{
				XmlNode root = doc.DocumentElement;
				NamespaceManager.AddNamespace("docwrapper", doc.DocumentElement.NamespaceURI);
				NamespaceManager.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);
				foreach (XmlAttribute attr in root.Attributes)
				{
					if (attr.Prefix == "xmlns")
					{
						NamespaceManager.AddNamespace(attr.LocalName, attr.Value);
					}
				}

				if (!NamespaceManager.HasNamespace("p"))
				{
					NamespaceManager.AddNamespace("p", "http://schemas.openxmlformats.org/presentationml/2006/main");
				}

				// "p" is added just before this so the p:presentation lookup can resolve. That
				// node's declarations are read as well.
				if (root.Attributes.Count < 3)
				{
					root = root.SelectSingleNode("descendant::p:presentation", NamespaceManager);
				}

				if (root != null)
				{
					foreach (XmlAttribute attr in root.Attributes)
					{
						if (attr.Prefix == "xmlns")
						{
							NamespaceManager.AddNamespace(attr.LocalName, attr.Value);
						}
					}
				}

				if (!NamespaceManager.HasNamespace("a"))
				{
					NamespaceManager.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
				}

				if (!NamespaceManager.HasNamespace("dc"))
				{
					NamespaceManager.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
				}

				if (!NamespaceManager.HasNamespace("cp"))
				{
					NamespaceManager.AddNamespace("cp", "http://schemas.openxmlformats.org/package/2006/metadata/core-properties");
				}

				if (!NamespaceManager.HasNamespace("dgm"))
				{
					NamespaceManager.AddNamespace("dgm", "http://schemas.openxmlformats.org/drawingml/2006/diagram");
				}
			}
		}

		/// <summary>
		/// Mirrors the Word conversion: x.pptx.xml becomes x.pptx, and x.pptx is first moved to
		/// x.pptx.xml.
		/// </summary>
		internal override IUrl PostProcess(IUrl restoredFile, string targetLanguage)
		{
			//We always load from xml at the beginning of a parse.  That means at this point there should at least be
			//an XML file.

			if (restoredFile.HasExtensionIn("xml;ppt;pptx"))
			{
				IUrl xmlFile;
				IUrl nonxml;
				if (restoredFile.HasExtensionIn("xml"))
				{
					xmlFile = restoredFile;
					nonxml = restoredFile.RemoveExtension();
				}
				else
				{
					xmlFile = restoredFile.AddExtension("xml");
					if (xmlFile.DoesFileExist())
					{
						FileSystem.Shared.DeleteFile(xmlFile);
					}
					FileSystem.Shared.MoveFile(restoredFile, xmlFile);

					nonxml = restoredFile;
				}

				//We now have two files: nonxml is the file that we want to make.  xmlFile should exist if we need to actually replace ppts.
				PptFileType format = DeterminePowerPointType(nonxml);

				// Any extension other than ppt or pptx keeps the XML file as the result.
				if (format == PptFileType.Xml)
				{
					return xmlFile;
				}

				// Conversion, and deletion of the XML file, happen only when PowerPoint is
				// installed.
				if (PptApplication.IsPowerPointInstalled())
				{
					PptApplication app = new PptApplication();
					Presentation = app.OpenPresentation(xmlFile, true);
					Presentation.SaveCopyAs(nonxml, format, true);
					FileSystem.Shared.DeleteFile(xmlFile, true);
				}

				return nonxml;
			}
			else
			{
				return restoredFile;
			}
		}

		/// <summary>
		/// Drops nodes inside slide masters, notes masters and slide layouts, matching what the
		/// skeleton side excludes.
		/// </summary>
		protected override IList<XmlNode> NodesForExtraction(XmlDocument doc)
		{
			IList<XmlNode> retval = base.NodesForExtraction(doc);
			//Now we need to remove any nodes that belong to a Slide Master or a Notes Master or a Slide Layout.
			//We should do this for anything that matches the same exclusion defined in PostProcessForReplacementNode in
			//the skeleton parser, as any text we find here would correspond to what was a <RelevantText> node.

			int i = 0;
			string masterOrLayoutXpath = "ancestor::p:sldMaster | ancestor::p:notesMaster | ancestor::p:sldLayout";

			// The index advances only when nothing is removed, because RemoveAt shifts later items
			// down.
			while (i < retval.Count)
			{
				XmlNode n = retval[i];
				XmlNode masterOrLayoutNode = n.SelectSingleNode(masterOrLayoutXpath, NamespaceManager);

				if (masterOrLayoutNode != null)
				{
					retval.RemoveAt(i);
				}
				else
				{
					i++;
				}
			}

			return retval;
		}

		/// <summary>
		/// Maps the extension to a save format. Anything other than ppt or pptx counts as XML.
		/// </summary>
		private PptFileType DeterminePowerPointType(IUrl nonxml)
		{
			if (nonxml.HasExtensionIn("ppt"))
			{
				return PptFileType.Ppt;
			}
			else if (nonxml.HasExtensionIn("pptx"))
			{
				return PptFileType.Pptx;
			}
			else
			{
				return PptFileType.Xml;
			}
		}
	}
}
