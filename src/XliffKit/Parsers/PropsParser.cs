/*
 * Turns property documents into translation units, and reaches images through the property file
 * paired with them. Original swaps an image path for that file, so the base loading, Xpath
 * selection and PostProcess all act on it; shape units get restypes naming their shape type.
 */
using System;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing;

using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.MoviePlayerKit;
using TELTATRO.AppKit;

namespace TELTATRO.XliffKit
{
	//---------------------------------------------------------------------
	public class PropsParser : Parser
	{
		//---------------------------------------------------------------------
		internal override IUrl Original
		{
			get
			{
				// For an image extension the getter returns FileSystem.Shared's property file for
				// it, not the path that was assigned.
				if (base.Original.HasExtensionIn ("png;bmp;tif;tiff;jpg;jpeg;gif;wdp;hdp"))
					return FileSystem.Shared.GetFilePropertyFile (base.Original);
				else
					return base.Original;
			}
			set
			{
				base.Original = value;
			}
		}
		protected override string Xpath
		{
			get
			{
				// Shapes typed Image or Group are skipped, while the two Shape attributes become
				// units of their own.
				return "/descendant::Text | /descendant::Variable | /descendant::Shape[@Type!='Image' and @Type!='Group'] | /descendant::Shape/@InputCorrectEntries | /descendant::Shape/@TypedText";
			}
		}
		protected override IEnumerable<Regex> Untranslatables
		{
			get	{
				// Keeps [%= ... %] runs out of translation, ignoring case.
				yield return new Regex (@"\[%=[^%]+%\]", RegexOptions.Compiled|RegexOptions.IgnoreCase|RegexOptions.Singleline);
			}
		}
		public override bool HasMarkup
		{
			get
			{
				return true;
			}
		}
		public PropsParser (IUrl url, string sourceLanguage) : base (url, sourceLanguage) {	}

		//---------------------------------------------------------------------
		protected override string RestypeForNode (XmlNode node)
		{
			if (node.Name == "Shape") {
				// Type="Button" gives x-shape-button; a missing or empty Type leaves plain
				// x-shape.
				StringBuilder sb = new StringBuilder ("x-shape");

				string shapeType = XmlNodeWrapper.GetAttributeString (node, "Type", string.Empty);
				if (!string.IsNullOrEmpty (shapeType)) {
					sb.Append ("-");
					sb.Append (shapeType.ToLower ());
				}
				return sb.ToString ();
			}

			return base.RestypeForNode (node);
		}
		protected override string CapitalizeForDisplay (string str)
		{
			// Bubble and Button map to themselves so the base method is not applied to them; the
			// other listed names gain a space.
			switch (str) {
				case "Bubble":
					return "Bubble";
				case "Rollovercaption":
					return "Rollover Caption";
				case "Button":
					return "Button";
				case "Inputcorrectentries":
					return "Input Correct Entries";
				case "Typedtext":
					return "Typed Text";
			}
			return base.CapitalizeForDisplay (str);
		}

		//---------------------------------------------------------------------
		internal override IUrl PostProcess (IUrl restoredFile, string targetLanguage)
		{
			// Other originals get the base post-processing unchanged.
			if (!Original.HasExtensionIn (FileSystem.PropertyFileExtension)) {
				return base.PostProcess (restoredFile, targetLanguage);
			}

			if (restoredFile == null)
				throw new ApplicationException ();

			SaveCaptureBitmap (restoredFile);

			return restoredFile;
		}

		//---------------------------------------------------------------------

		//---------------------------------------------------------------------
		protected override Regex GetIdFinder()
		{
			// Splits the ID format around {0} into the text before and after the number; the
			// pattern accepts these or the escaped alternatives, capturing the digits as id and
			// flagging the alternative prefix as rtf.
			StringList prefixAndSuffix = new StringList (XliffFile.kIDFormatString.Split (new string[] {"{0}"}, 3, StringSplitOptions.RemoveEmptyEntries));
			StringBuilder regFormat = new StringBuilder ();
			regFormat.AppendFormat ("({0}|(?<rtf>{1}))", prefixAndSuffix [0], Regex.Escape (@"\u30779?\u1511?\u3618?\u3604?"));
			regFormat.Append (@"(?<id>\d+)");
			regFormat.AppendFormat ("({0}|{1})", prefixAndSuffix [1], Regex.Escape (@"\u3605?\u3623?\u-30835?"));

			return new Regex (regFormat.ToString ());
		}
	}
}
