/*
 * Manages filter documents stored as files in a per-user Filters folder, each named as a file-type
 * prefix, the delimiter and the filter's name, plus the mcfilter extension. The type string given
 * to the constructor picks the prefix, and ConvertFilterName joins it to bare names before paths
 * are built, so listing, loading, saving, importing and deleting work on filters of that one type.
 * A file that fails to load can be rebuilt from a template, and XML documents are matched to a
 * filter by comparing their DOCTYPE or schema location to each filter's dtdOrSchema setting.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

using System.Xml;
using System.IO;
using TELTATRO.TextUtilitiesKit;

namespace TELTATRO.XliffKit
{
	public class FilterController : Controller
	{
		public static readonly string FilterExtension = "mcfilter";
		/// <summary>
		/// Read from the registry on each access, defaulting to true; when false, a filter that
		/// fails to load is not rebuilt from the template.
		/// </summary>
		bool RecreateFilter => Registry.Shared.GetBool("FileFilters/RecreateFilter",true);

		/// <summary>
		/// Type string that FileTypePrefix maps to a prefix; ImportFilter can replace it with the
		/// prefix read from an imported filter.
		/// </summary>
		string mFiletype;
		readonly string FilterNameDelimiter = "_";
		public static string CustomizableFilter => "xml;doc;docx;txt;strings;xls;xlsx";

		public FilterController(string fileType)
            
		{
		    mFiletype = fileType;
		}

		public static IUrl FilterFolderLocation
		{
			// Creates the Filters folder if it is missing, so callers can list, copy or save into
			// it without checking first.
			get { if (!Url.CompanyUserApplicationDataPath.AddFolder("Filters").DoesExist())
                        FileSystem.Shared.TryCreateDirectory(Url.CompanyUserApplicationDataPath.AddFolder("Filters"));
			    return Url.CompanyUserApplicationDataPath.AddFolder("Filters");}
		}

		public List<string> ExistingFilters
		{
			get
			{
				List<string> filterList = new List<string>();
				// With no file type set the list stays empty; an unrecognised type gives an empty
				// prefix, which the check below also rejects.
				if (!string.IsNullOrEmpty(mFiletype))
				{
					DirectoryInfo dirInfo = new DirectoryInfo(FilterFolderLocation.ToFileSystemPath());

					foreach (FileInfo fi in dirInfo.GetFiles())
					{
						if (fi.Name.EndsWith(FilterExtension) && fi.Name.StartsWithIgnoreCase(FileTypePrefix) && !string.IsNullOrEmpty(FileTypePrefix))
						{
							// Drops everything up to the first delimiter and then the extension,
							// so the list holds the bare names that ConvertFilterName expects.
							Url url = new Url(fi.Name.Substring(fi.Name.IndexOf(FilterNameDelimiter) + 1));
							filterList.Add(url.RemoveExtension().Name);
						}
					}
				}
				return filterList;
			}
		}


		
		public void LoadFilter(XmlDocument filterDoc, string filename,bool append)
		{
			try
			{
			    // With append true, filename is a bare name that still needs the type prefix; with
			    // false it is used as the full stored name.
			    if (append)
			        XmlDocumentWrapper.Load(filterDoc,
			                                FilterFolderLocation.AddFile(ConvertFilterName(filename)).AddExtension(
			                                    FilterExtension));
			    else
			        XmlDocumentWrapper.Load(filterDoc, FilterFolderLocation.AddFile(filename).AddExtension(FilterExtension));
			}
			catch
			{
				// recreate default filter if file didn't load correctly
				if  (RecreateFilter)
                {
				    // Any load failure lands here; the template is saved under the prefixed name,
				    // replacing the bad file, then loaded again, and an error from that second
				    // load is not caught.
				    if (append)
				        filename = ConvertFilterName(filename);
                    Url url = new Url(FilterFolderLocation.AddFile(filename).AddExtension(FilterExtension));
					XmlDocumentWrapper.Save(GetTemplateDocument(filename,false), url);
					XmlDocumentWrapper.Load(filterDoc, FilterFolderLocation.AddFile(filename).AddExtension(FilterExtension));
				}
			}
		}

		public XmlDocument GetTemplateDocument(string filterName, bool append)
		{
			XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<TorbeTraFilter />";
			// With append true, a bare name such as Legal on an Excel controller becomes
			// Excel_Legal; callers holding an already prefixed name pass false.
			string mcFilterDocName = append ? ConvertFilterName(filterName) : filterName;
			XmlNodeWrapper.SetTorbeTraAttributeString(doc.DocumentElement, "file-filter", mcFilterDocName);			
			return doc;
		}

		public string CreateNewFilter(Control owner)
		{
			string filterName = string.Empty;
			// Existing names are passed to the dialog; the method returns the bare name, or an
			// empty string when the dialog is cancelled.
			using (var filterDialog = new NewFilenameDialog("Enter New Filter Name", "Filter Name", new StringList(ExistingFilters)))
			{
				if (filterDialog.Run(owner) == DialogResult.OK)
				{
					filterName = filterDialog.NewFilename;
					string mcFilterDocName = ConvertFilterName(filterName);
					var url = new Url(FilterFolderLocation.AddFile(mcFilterDocName).AddExtension(FilterExtension));
					XmlDocumentWrapper.Save(GetTemplateDocument(mcFilterDocName, false), url);
				}
			}
			return filterName;
		}

        //find this filter if an existing Xliff file is opened
        public static XmlDocument GetFilterForExistingXliff(IUrl currentTargetLocation, string targetlanguage)
        {
            var file = XliffFile.GetXliff(currentTargetLocation, targetlanguage);
            
            // Returns null when no XLIFF is found, it records no filter, or that filter file is
            // absent; the recorded name is used as the stored file name without adding a prefix.
            if (file == null)
                return null;
            
            XmlDocument filterDoc = new XmlDocument();
            if (!string.IsNullOrEmpty(file.Filter))
            {
                var existingFilter =
                    new Url(FilterFolderLocation.AddFile(file.Filter)).AddExtension(FilterExtension);
                if (FileSystem.Shared.DoesFileExist(existingFilter))
                {
                    XmlDocumentWrapper.Load(filterDoc, existingFilter);
                    return filterDoc;
                }
            }
            return null;
        }

        //find the appropriate filter for an XML based on the first part of the extension
        //does NOT check if the given filter matches - assumes the pass of the DTD test is
        //enough to determine a correct filter and simply returns the first time a filter
        //of the matching type is found
        public string FindFilterForXmlDocument(IUrl file, XmlDocument filter)
		{
	        var doc = new XmlDocument();

            try
            {
                doc.Load(file.ToFileSystemPath());
                //check to see if we have a doc type in this document
                var schemaLocation = XmlNodeWrapper.GetAttributeString(doc.DocumentElement, "xsi:schemaLocation", "");
                // Only documents with a DOCTYPE or an xsi:schemaLocation attribute on the root are
                // matched; others fall through to an empty result.
                if (doc.DocumentType != null || !string.IsNullOrEmpty(schemaLocation))
                {
                    string dtd = null;
                    if (doc.DocumentType != null)
                    {
                        dtd = doc.DocumentType.SystemId;
                        if (string.IsNullOrEmpty(dtd))
                            dtd = doc.DocumentType.PublicId;
                    }

                    //try to find a filter of this type
                    foreach (var fltr in ExistingFilters)
                    {
                        filter = new XmlDocument();
                        // Loading with the prefix added means a broken candidate may be rebuilt
                        // from the template, which has no settings node and is then skipped.
                        LoadFilter(filter, fltr, true);
                        var setnode = XmlNodeWrapper.LookupChild(filter.DocumentElement, "settings");
                        if (setnode == null) continue;
                        var docnode = XmlNodeWrapper.LookupChild(setnode, "dtdOrSchema");
                        if (docnode == null) continue;
                        var fltrDtd = new Url(XmlNodeWrapper.GetAttributeString(docnode, "referencedFile","")).Name;
                        // The name of referencedFile must equal the DOCTYPE id or the whole
                        // schemaLocation value; the first filter in directory listing order that
                        // matches wins.
                        if (!string.IsNullOrEmpty(fltrDtd) && (fltrDtd == dtd || schemaLocation == fltrDtd))
                            return fltr;
                    }
                }
            }
            catch
            {
                // Any load or parse error yields an empty string, the same as finding no match.
                return string.Empty;
            }
            return string.Empty;
        }

        public string FileTypePrefix
		{
			get
			{
				// Accepts single extensions, the joined extension lists and the prefixes
				// themselves, so a prefix read back from a filter maps to itself; docx and Word
				// both give Word.
				switch (mFiletype)
				{
					case "doc":
					case "docx":
                    case "doc;docx":
					case "Word":
						return "Word";
					case "xls":
					case "xlsx":
                    case "xls;xlsx":
                    case "Excel":
						return "Excel";
					case "txt":
					case "strings":
                    case "txt;strings":
					case "Text":
						return "Text";
					case "xml":
                    case "XML":
						return "XML";
					default:
						return string.Empty;
				}
			}
		}

		public string ImportFilter(Control owner)
		{
			string filterName = string.Empty;
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Title = "Select Filter";
				dialog.Filter = "TorbeTra Filter (*.mcfilter)|*.mcfilter";
				if (dialog.ShowDialog(owner) == DialogResult.OK)
				{
					filterName = this.ImportFilter(new Url(dialog.FileName), true);
				}
			}
			return filterName;
		}

		public string ImportFilter(IUrl originalFilter, bool convert)
		{
			string filterName = string.Empty;
			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, originalFilter);
			string fileFilter = XmlNodeWrapper.GetTorbeTraAttributeString(doc.DocumentElement, "file-filter", string.Empty);
			// The file-filter attribute must contain the delimiter, otherwise IndexOf returns -1
			// and Substring throws; Excel_Budget gives the prefix Excel.
			string prefix = fileFilter.Substring(0, fileFilter.IndexOf(FilterNameDelimiter));
			if (string.IsNullOrEmpty(mFiletype) || FileTypePrefix != prefix)
			{
				// Switches this controller to the imported filter's type, so the existence check
				// and the copy below use that prefix.
				mFiletype = prefix;
			}
			filterName = originalFilter.GetFileName();
		    // A name already listed returns null, whereas the dialog overload returns an empty
		    // string on cancel.
		    if (ExistingFilters.Contains(filterName))
			    return null;

			string filter = convert ? ConvertFilterName(filterName) : filterName;
		    var url = new Url(FilterFolderLocation.AddFile(filter).AddExtension(FilterExtension));
		    FileSystem.Shared.CopyFile(originalFilter, url);
			return filterName;
		}

		public void ExportFilter(Control owner, string filterName, XmlDocument filter)
		{
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				dialog.Title = "Export Filter";
				dialog.FileName = filterName;
				dialog.Filter = "TorbeTra Filter (*." + FilterExtension + ")|*." + FilterExtension;
				if (dialog.ShowDialog(owner) == DialogResult.OK)
				{
					Url url = new Url(dialog.FileName);
					// The attribute becomes the current prefix plus the chosen file's name, and
					// the passed document is changed in place before saving.
					string newFilterName = ConvertFilterName(new Url(dialog.FileName).GetFileName());
					XmlNodeWrapper.SetTorbeTraAttributeString(filter.DocumentElement, "file-filter", newFilterName);
					XmlDocumentWrapper.Save(filter, url);
				}
			}
		}

		public void UpdateFilter(string name, XmlDocument doc)
		{
			var url = new Url(FilterFolderLocation.AddFile(ConvertFilterName(name)).AddExtension(FilterExtension));
			XmlDocumentWrapper.Save(doc, url);
		}

		public void DeleteFilter(string filterName)
		{
			string filter = ConvertFilterName(filterName);
			FileSystem.Shared.TryDeleteFile(FilterFolderLocation.AddFile(filter).AddExtension(FilterExtension));
		}

		string ConvertFilterName(string filterName)
		{
			// Type txt and name Legal give Text_Legal; with an empty prefix the result starts with
			// the delimiter.
			return FileTypePrefix + FilterNameDelimiter + filterName;
		}
	}
}
