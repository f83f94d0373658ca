/*
 * Extension helpers for MIF documents and nodes. They select marker text nodes by marker type,
 * rewrite book-component and cross-reference file paths after files move folders, write a node
 * with its own header, detach trailing children, and strip file extensions. The link updaters read
 * stored paths through MifDIPath2UrlConverter, write them back as relative paths with
 * MifDIPathBuilder, and save the document to its SourceUrl.
 */
namespace TELTATRO.XliffKit {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using TELTATRO.CoreKit;
	using TELTATRO.MifKit;
	

	public static class ExtensionMethods {

		/// <summary>
		/// Only type 2 is accepted; every other value returns false, including the -1 default used
		/// when MType is absent.
		/// </summary>
		static bool IsAcceptableMType(int mtype) {
			if (mtype == 2) return true;
			if (mtype == 3) return false;
			if (mtype >= 11 && mtype <= 25) return false;
			return false;
		}

		static bool IsAcceptableMTypeName(string mtypename) {
			if (string.IsNullOrEmpty(mtypename)) return false;
			switch (mtypename) {
				case "Index":
					return true;
			}
			return false;
		}

		public static IEnumerable<MifNode> Markers(this MifDocument mifdoc) {
			string Marker = "Marker";
			string MType = "MType";
			string MTypeName = "MTypeName";
			string MText = "MText";
			// A marker qualifies by its numeric MType or by the MTypeName "Index", and is paired
			// with its MText child, which may be null.
			var markers = from markernode in mifdoc.RootNode.CollectDescendantsByTagName(Marker) where IsAcceptableMType(markernode.GetChildIntValue(MType, -1)) || IsAcceptableMTypeName(markernode.GetChildStringValue(MTypeName, string.Empty)) select new { markernode, mtextnode = markernode.GetChildByTagName(MText)};
			// Markers lacking MText or with empty text are dropped, so only non-empty text nodes
			// are yielded; the whole query runs lazily on enumeration.
			var nonnull = markers.Where(a => a.mtextnode != null && !string.IsNullOrEmpty(a.mtextnode.ValueInUnicode));
			return from a in nonnull select a.mtextnode;
		}


		public static IEnumerable<string> SplitTerms(this string p) {
			return new StringList(p, ';');
		}

		static public IEnumerable<KeyValuePair<IUrl, IUrl>> UpdateLinks(this MifDocument book, IUrl oldFolder) {
			return UpdateLinks(book, oldFolder, true);
		}

		/// <summary>
		/// Points each .fm or .mif BookComponent at the book's own folder, saves the book, and maps
		/// where each chapter was found to its new location; derived components, those with a
		/// DeriveType child, are left out of the map when includeDerived is false.
		/// </summary>
		static public IEnumerable<KeyValuePair<IUrl, IUrl>> UpdateLinks(this MifDocument book, IUrl oldFolder, bool includeDerived) {
			Dictionary<IUrl, IUrl> moved = new Dictionary<IUrl, IUrl>();

			IUrl bookUrl = book.SourceUrl;
			IUrl destinationFolder = bookUrl.ToFolder();
			string BookComponent = "BookComponent";
			string FileName = "FileName";
			string DeriveType = "DeriveType";
			IEnumerable<MifNode> bookcomponents = from child in book.RootNode.ChildNodes.Cast<MifNode>() where child.EqualNoCase(BookComponent) select child;
			// Builds three candidates: the bare file name in oldFolder, the stored path resolved
			// against the book's folder, and the stored path resolved against oldFolder.
			var query = from child in bookcomponents let isDerived = (child.GetChildByTagName(DeriveType) != null) let filename = child.GetChildStringValue(FileName, null) where filename != null && (filename.EndsWith(".fm") || filename.EndsWith(".mif")) let cnv = new MifDIPath2UrlConverter(filename) let fromDestination = new Url(destinationFolder, cnv.UrlSource) let fromCurrent = new Url(oldFolder, cnv.UrlSource) let chapterInOldFolder = new Url(oldFolder, fromCurrent.Name) select new { IsDerived = isDerived, BookComponent = child, Chapter = chapterInOldFolder, Alternate = fromCurrent, FromDestination = fromDestination };
			foreach (var arg in query) {
				IUrl chapter = arg.Chapter;
				// Lookup order is oldFolder by name, then the book's folder, then the full path
				// under oldFolder; if none exists, the first candidate is still used.
				if (!chapter.DoesFileExist()) {
					if (arg.FromDestination.DoesFileExist()) {
						chapter = arg.FromDestination;
					} else if (arg.Alternate.DoesFileExist()) {
						chapter = arg.Alternate;
					}
				}
				// Only the file name survives, so a component stored as sub/ch1.fm becomes ch1.fm
				// beside the book.
				IUrl newLocation = destinationFolder.AddFileEscaped(chapter.Name);
				string relativePath = MifDIPathBuilder.Format(newLocation.ToRelative(destinationFolder));
				arg.BookComponent.SetChildStringValue(FileName, relativePath);
				if (!arg.IsDerived || includeDerived) moved[chapter] = newLocation;
			}
			// The book is saved even when no component matched.
			book.Save(bookUrl);
			return moved;
		}

		/// <summary>
		/// In a MIF, changes the "XRef > XRefSrcFile" file from the old folder to the current folder.
		/// </summary>
		static public void UpdateXRef(this MifDocument mif, IUrl oldFolder) {
			IUrl bookUrl = mif.SourceUrl;
			string XRefSrcFile = "XRefSrcFile";
			// Only absolute XRefSrcFile paths are rewritten, each to its file name relative to
			// oldFolder; relative paths are skipped.
			var query = from MifNode xrefsrc in mif.RootNode.CollectDescendantsByTagName(XRefSrcFile) let xrefdir = new MifDIPath2UrlConverter(xrefsrc.ValueInUnicode) let srcFilePath = new Url(xrefdir.UrlSource) where !srcFilePath.IsRelative let srcFile = new Url(oldFolder, xrefdir.UrlSource) let srcFileInOldFolder = new Url(oldFolder, srcFile.Name) select new { Node = xrefsrc, XRef = srcFileInOldFolder, Alternate = srcFile };
			int sum = 0;
			foreach (var a in query) {
				a.Node.ValueInUnicode = MifDIPathBuilder.Format(a.XRef.ToRelative(oldFolder));
				sum++;
			}
			// The MIF is saved only when at least one path changed.
			if (sum > 0) mif.Save(bookUrl);
		}

		/// <summary>
		/// Returns a string with the MIF encoding (including inner MIF) of the MIF statement and all its children.
		/// </summary>
		public static string ToRealOuterMif(this MifNode mif) {
			StringBuilder sb = new StringBuilder();
			sb.Append("<");
			sb.Append(mif.Name);
			sb.Append(" ");

			// Non-string values are written as they are; strings are escaped by MifWriter and
			// enclosed in the MIF backquote and apostrophe delimiters.
			if (mif.Value != null) {
				if (mif.ValueType != TELTATRO.MifKit.ValueType.String) {
					sb.Append(mif.Value);
				} else {
					sb.AppendFormat("`{0}'", MifWriter.GetUnicodeStringValue(mif.Value, true, true));
				}
			}

			sb.Append(mif.ToOuterMif());
			sb.Append(">");
			return sb.ToString();
		}

		public static IEnumerable<MifNode> DetachChildren(this MifNode parent) {
			return parent.DetachChildrenAfter(null);
		}

		public static IEnumerable<MifNode> DetachChildrenAfter(this MifNode parent, MifNode keeper) {
			List<MifNode> removed = new List<MifNode>();
			// Removes the last child until keeper is last; a null keeper empties the parent.
			// Inserting at 0 keeps the original order in the result.
			for (MifNode last = parent.ChildNodes.LastNode; last != keeper; last = parent.ChildNodes.LastNode) {
				removed.Insert(0, last);
				parent.RemoveChild(last);
			}
			return removed;
		}


		/// <summary>
		/// Returns the name of the file without any extensions.
		/// </summary>
		public static string NameWithoutAnyExtensions(this IUrl u) {
			if (u == null) return string.Empty;
			// Uses the first dot, so "ch1.backup.fm" gives "ch1"; a name with no dot or a leading
			// dot is returned whole.
			int dot = u.Name.IndexOf('.');
			if (dot <= 0) return u.Name;
			return u.Name.Substring(0, dot);
		}

	}
}
