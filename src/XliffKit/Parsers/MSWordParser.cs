/*
 * Converts a Word document into WordML XML through an MsWordWrapper so its paragraphs and document
 * title can be extracted, then converts the translated XML back. The constructor saves a non-XML
 * original as a sibling .xml file, points Original at it, sets the skeleton path and builds the
 * namespace table every XPath query here depends on. PreProcess writes each embedded w:binData
 * blob to a file beside the original and leaves only its filename in the node; PostProcess
 * reverses this before asking Word to save the XML in the target format. The wrapper is created
 * lazily and quit at the end of both the constructor and PostProcess.
 */
using System.Text.RegularExpressions;
using System.Xml;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.MsWordInteropKit;

namespace TELTATRO.XliffKit
{
	/// <summary>
	/// Defines a MS Word parser.
	/// </summary>
	public class MSWordParser : Parser
	{
		/// <summary>
		/// Filled once in the constructor and exposed through Untranslatables.
		/// </summary>
		private List<Regex> mUntranslatables = new List<Regex>();
		private MsWordWrapper mWordWrapper;

		protected override string Xpath
		{
			get { return "/descendant::w:p[descendant::w:t] | /descendant::o:Title"; }
		}

		/// <summary>
		/// Creates a wrapper on first access; because callers set mWordWrapper to null after Quit,
		/// the next access starts a fresh one.
		/// </summary>
		protected MsWordWrapper Wrapper
		{
			get
			{
				if (mWordWrapper != null)
				{
					return mWordWrapper;
				}

				mWordWrapper = new MsWordWrapper();
				return mWordWrapper;
			}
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

		public MSWordParser(IUrl url, string sourceLanguage)
			: base(url, sourceLanguage)
		{
			try
			{
				// A .xml input is used as is; anything else is converted into name.ext.xml, e.g.
				// report.docx becomes report.docx.xml, and an existing conversion is reused rather
				// than redone.
				if (!url.HasExtensionIn("xml"))
				{
					IUrl xmlURL = url.AddExtension("xml");
					// Nothing is converted when the source file is missing, yet Original still
					// points at the .xml path, which is why LoadNamespace can fall back to the
					// skeleton.
					if (url.DoesFileExist() && !xmlURL.DoesFileExist())
					{
						Wrapper.SaveAsXml(url, xmlURL);
					}

					Original = xmlURL;
				}


				//Add our replacements
				mUntranslatables.Add(new Regex("<w:binData[^>]*>.*?</w:binData>", RegexOptions.Singleline | RegexOptions.IgnoreCase));
				// Singleline lets .*? run across line breaks, and the lazy match stops at the
				// first closing tag so two neighbouring elements are not merged into one span.
				mUntranslatables.Add(new Regex("<w:fldData[^>]*>.*?</w:fldData>", RegexOptions.Singleline | RegexOptions.IgnoreCase));
				mUntranslatables.Add(new Regex("<w:instrText[^>]*>.*?</w:instrText>", RegexOptions.Singleline | RegexOptions.IgnoreCase));

				// The skeleton is named after the XML file, e.g. report.docx.xml.skl, so it is set
				// only after Original has been redirected.
				Skeleton = Original.AddExtension("skl");
				//HACK: I'm not happy about this.   the issue is that to make the xpath queries work correctly we need to inject the namespaces we
				//loaded from the XML file into the SkeletonParser.   This could break badly if we start to need other namespaces for replacement.
				LoadNamespace();

			}
			finally
			{
				// Runs even when conversion throws, and quits Word only if the conversion above
				// actually created the wrapper.
				if (mWordWrapper != null)
				{
					Wrapper.Quit(false);
					mWordWrapper = null;
				}
			}
		}

		protected override XmlDocument PreProcess(XmlDocument doc)
		{
			ReplaceBinDatas(doc);

			return doc;
		}

		private void ReplaceBinDatas(XmlDocument doc)
		{
			XmlNodeList binDataNodes = doc.DocumentElement.SelectNodes("//w:binData", NamespaceManager);
			int nodeIndex = 0;
			foreach (XmlNode binData in binDataNodes)
			{
				string filename = binData.GetAttributeString("w:name", nodeIndex.ToString()).Replace("wordml://", string.Empty);
				string content = binData.InnerXml;
				byte[] blob = Convert.FromBase64String(content);
				File.WriteAllBytes(Original.ToFolder().AddFileEscaped(filename).ToFileSystemPath(), blob);
				// The bulky base64 text is replaced by the short file name, which RestoreBinDatas
				// later reads to find the file again.
				binData.InnerText = filename;
				nodeIndex = nodeIndex + 1;
			}
		}

		private void RestoreBinDatas(XmlDocument doc)
		{
			XmlNodeList binDataNodes = doc.DocumentElement.SelectNodes("//w:binData", NamespaceManager);
			foreach (XmlNode binData in binDataNodes)
			{
				string filename = binData.InnerText;
				if (string.IsNullOrEmpty(filename))
				{
					// When the node text is empty the name is rebuilt from w:name the same way
					// ReplaceBinDatas built it.
					filename = binData.GetAttributeString("w:name", filename).Replace("wordml://", string.Empty);
				}

				var realPath = Original.ToFolder().AddFileEscaped(filename);
				// InsertLineBreaks makes the re-encoded base64 wrap every 76 characters.
				binData.InnerXml = Convert.ToBase64String(File.ReadAllBytes(realPath.ToFileSystemPath()), Base64FormattingOptions.InsertLineBreaks);
			}
		}

		/// <summary>
		/// Builds NamespaceManager from the xmlns declarations on the root element, then adds
		/// standard Word, Office and VML prefixes only where the document did not declare them, so
		/// the document's own mappings take precedence.
		/// </summary>
		private void LoadNamespace()
		{
			IUrl original = Original;
			// Falls back to the skeleton when the converted XML does not exist, as happens when
			// the constructor had no source to convert.
			if (!original.DoesFileExist())
			{
				original = Skeleton;
			}

			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, original);
			NamespaceManager = new XmlNamespaceManager(doc.NameTable);

			if (doc.DocumentElement == null)
			{
				return;
			}

			XmlNode root = doc.DocumentElement;
			// docwrapper names whatever namespace the root element itself is in.
			NamespaceManager.AddNamespace("docwrapper", doc.DocumentElement.NamespaceURI);
			NamespaceManager.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);

			foreach (XmlAttribute attr in root.Attributes)
			{
				if (attr.Prefix == "xmlns")
				{
					NamespaceManager.AddNamespace(attr.LocalName, attr.Value);
				}
			}

			if (!NamespaceManager.HasNamespace("w"))
			{
				NamespaceManager.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
			}

			// A root with fewer than three attributes is treated as a wrapper around the document,
			// so declarations are read from the nested w:document instead; this lookup works only
			// because w was guaranteed just above.
			if (root.Attributes.Count < 3)
			{
				root = root.SelectSingleNode("descendant::w:document", NamespaceManager);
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

			// Each HasNamespace check keeps a prefix the document already mapped instead of
			// overwriting it with the default URI.
			if (!NamespaceManager.HasNamespace("o"))
			{
				NamespaceManager.AddNamespace("o", "urn:schemas-microsoft-com:office:office");
			}

			if (!NamespaceManager.HasNamespace("v"))
			{
				NamespaceManager.AddNamespace("v", "urn:schemas-microsoft-com:vml");
			}

			if (!NamespaceManager.HasNamespace("ve"))
			{
				NamespaceManager.AddNamespace("ve", "http://schemas.openxmlformats.org/markup-compatibility/2006");
			}

			if (!NamespaceManager.HasNamespace("r"))
			{
				NamespaceManager.AddNamespace("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
			}

			if (!NamespaceManager.HasNamespace("m"))
			{
				NamespaceManager.AddNamespace("m", "http://schemas.openxmlformats.org/officeDocument/2006/math");
			}

			if (!NamespaceManager.HasNamespace("w10"))
			{
				NamespaceManager.AddNamespace("w10", "urn:schemas-microsoft-com:office:word");
			}

			if (!NamespaceManager.HasNamespace("wne"))
			{
				NamespaceManager.AddNamespace("wne", "http://schemas.microsoft.com/office/word/2006/wordml");
			}

			if (!NamespaceManager.HasNamespace("wp"))
			{
				NamespaceManager.AddNamespace("wp", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
			}
		}

		/// <summary>
		/// Turns restored XML back into the requested Word format. A name.ext.xml input targets
		/// name.ext; a name.ext input is first renamed to name.ext.xml, replacing any stale copy;
		/// files with other extensions are returned untouched.
		/// </summary>
		internal override IUrl PostProcess(IUrl restoredFile, string targetLanguage)
		{
			IUrl retval = restoredFile;
			try
			{
				if (restoredFile.HasExtensionIn("xml;doc;docx;rtf"))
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

					//We now have two files: nonxml is the file that we want to make.  xmlFile should exist if we need to actually replace the document.
					XmlDocument doc = new XmlDocument();
					XmlDocumentWrapper.Load(doc, xmlFile);

					// Embedded files must be put back as base64 and saved before Word opens the
					// XML.
					RestoreBinDatas(doc);
					XmlDocumentWrapper.Save(doc, xmlFile);

					//HACK: workaround until word office formats are 100% trustworthy
					MsWordWrapper.FileFormat format;
					// The target extension is matched case-insensitively against FileFormat names,
					// e.g. docx parses to Docx; an empty or unrecognised extension leaves the XML
					// file as the result.
					if (string.IsNullOrEmpty(nonxml.Extension) || !Enum.TryParse(nonxml.Extension, true, out format))
					{
						retval = xmlFile;
					}
					else
					{
						if (format != MsWordWrapper.FileFormat.Xml)
						{
							// Only Docx, Doc and Rtf are checked for a suitable Word installation;
							// any other format keeps isInstalled false and the XML file is
							// returned.
							bool isInstalled = false;
							switch (format)
							{
								case MsWordWrapper.FileFormat.Docx:
									isInstalled = Wrapper.IsMinimumDocxVersionInstalled(null);
									break;
								case MsWordWrapper.FileFormat.Doc:
								case MsWordWrapper.FileFormat.Rtf:
									isInstalled = Wrapper.IsMinimumWordMLVersionInstalled(null);
									break;
							}

							if (isInstalled)
							{
								Wrapper.OpenCurrentDocument(xmlFile, true);

								try
								{
									Wrapper.SaveCurrentDocumentAs(nonxml, format);
								}
								catch (Exception)
								{
									// A failed DOCX save is retried once as DOC under the same
									// name with a .doc extension, e.g. out.docx becomes out.doc;
									// failures for every other format propagate.
									if (format == MsWordWrapper.FileFormat.Docx)
									{
										//Presumably there was an issue.   Let's try doc instead.
										Wrapper.ExecContext.SetStatus("Failed to save as DOCX; trying DOC");
										nonxml = nonxml.ToExtension("doc");
										Wrapper.SaveCurrentDocumentAs(nonxml, MsWordWrapper.FileFormat.Doc);
									}
									else
									{
										throw;
									}
								}

								//If we make it here then save was good.  If it failed it should have thrown an exception.
								FileSystem.Shared.DeleteFile(xmlFile);
								// The XML is deleted only after a save succeeded, and the returned
								// path is the .doc name when the fallback was used.
								retval = nonxml;
							}
							else
							{
								retval = xmlFile;
							}
						}
						else
						{
							//Format was XML so this works.
							retval = xmlFile;
						}
					}
				}
			}
			finally
			{
				// Runs even when saving throws; clearing the field makes the next Wrapper access
				// create a new wrapper.
				Wrapper.Quit(false);
				mWordWrapper = null;
			}

			return retval;
		}
	}
}
