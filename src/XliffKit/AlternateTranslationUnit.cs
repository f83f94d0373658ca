using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit
{
	/// <summary>
	/// Wraps one alt-trans element that offers a candidate translation. When it is built from XML,
	/// the target child is required, while source and seg-source are optional.
	/// </summary>
	public class AlternateTranslationUnit : TranslationUnit
	{
		#region Properties List

		/// <summary>
		/// Orbit-specific segment ID attribute (mid). Trados outputs start at 0; an empty or 0 ID leaves the attribute unset.
		/// </summary>
		/// <value>int</value>
		public override string ID
		{
			get
			{
				return Root.GetAttributeString("mid", null);
			}
			protected set
			{
				 // An empty ID, or one that reads as the integer 0, removes the mid attribute
				 // rather than writing it. The getter then returns null.
				 if(String.IsNullOrEmpty(value) || value.GetIntValue(-1) == 0)
                {
                    XmlNodeWrapper.SetAttribute(Root, "mid", null);
                    return;
                }
				XmlNodeWrapper.SetAttribute(Root, "mid", value);
			}
		}

		/// <summary>
		/// The match quality expressed as an integer percentage.
		/// If this is the string translation memory value for exact matches, it is unclear what value to return.
		/// </summary>
		public int MatchQuality
		{
			get
			{
				return Root.GetAttributeInt("match-quality", 0);    // it's possible for the attribute to have the value "gen"
			}
			set
			{
				Root.SetAttribute("match-quality", value);
			}
		}

		/// <summary>
		/// The Origin of the alternate.
		/// </summary>
		/// <value>The origin of the unit.  Usually the name of the file this unit came from.</value>
		public string Origin
		{
			get
			{
				return Root.GetAttributeString("origin", null);
			}
			set
			{
				XmlNodeWrapper.SetAttribute(Root, "origin", value);
			}
		}
		#endregion
		#region Constructors
		/// <summary>
		/// Creates a translation unit from just the Translation Unit id.
		/// </summary>
		/// <param name="id">The identifier.</param>
		public AlternateTranslationUnit(string id)
		{
			// Create a new trans-unit element with no namespace
			XmlDocument doc = new XmlDocument();
			Root = doc.CreateElement("alt-trans", XliffStructure.kXliffNamespace);
			// ID is assigned only after Root exists, because the setter writes the mid attribute
			// onto Root.
			ID = id;
		}

		/// <summary>
		/// Creates new alternate Translation Unit with the data in the passed in Xml element.
		/// </summary>
		/// <param name="transunit"></param>
		public AlternateTranslationUnit(XmlElement transunit)
		{
			Root = transunit;

			// The direct child lookup is tried first. The XPath query for an unprefixed child is
			// the fallback when it returns nothing.
			var sourceElement = Root.LookupChild("source") as XmlElement ?? Root.SelectSingleNode("./source") as XmlElement;
			if (sourceElement != null)
			{
				Source = new SourceTranslatableContent(sourceElement);
			}

			var segSourceElement = Root.LookupChild("seg-source") as XmlElement ?? Root.SelectSingleNode("./seg-source") as XmlElement;
			if (segSourceElement != null)
			{
				// Empty child nodes are stripped before the content wrapper is built, so it is
				// built only from the remaining nodes.
				RemoveEmptyChildNodes(segSourceElement);
				SegSource = new AlternateTranslatableContent(segSourceElement);
			}
			
			var targetElement = Root.LookupChild("target") as XmlElement ?? Root.SelectSingleNode("./target") as XmlElement;
			// Target is the one mandatory part. Without it, construction fails before any target
			// content is built.
			if (targetElement == null) throw new ArgumentOutOfRangeException("transunit", "Required target child element missing from alt-trans.");
			RemoveEmptyChildNodes(targetElement);
			Target = new AlternateTranslatableContent(targetElement);
		}

		/// <summary>
		/// Creates new tokenized unit based on tokens and quality.
		/// </summary>
		/// <param name="segmentID">The id of the segment this unit relates to.</param>
		/// <param name="source">The original tokenized string.</param>
		/// <param name="target">The target tokenized string.</param>
		/// <param name="quality">The score determining the match between source and target.</param>
		public AlternateTranslationUnit(string segmentID, ITokenizedString source, ITokenizedString target, int quality) : this(segmentID)
		{
		    // The chained constructor has already created Root and applied the mid rule for
		    // segmentID.
		    SegSource = new AlternateTranslatableContent(ContentElementType.AltSegSource, source);
			Target = new AlternateTranslatableContent(ContentElementType.AltTarget, target);
			MatchQuality = quality;
		}

		/// <summary>
		/// Creates a new tokenized unit based on tokens and quality.
		/// </summary>
		/// <param name="source">The original tokenized string.</param>
		/// <param name="target">The target tokenized string.</param>
		/// <param name="quality">The score determining the match between source and target.</param>
		public AlternateTranslationUnit(ITokenizedString source, ITokenizedString target, int quality) : this(String.Empty)
		{
		    // Chaining with an empty ID leaves mid unset. Source is only added for a non-null
		    // source, whereas SegSource and Target are always built.
		    if (source != null) Source = new AlternateTranslatableContent(ContentElementType.AltSource, source);
			SegSource = new AlternateTranslatableContent(ContentElementType.AltSegSource, source);
			Target = new AlternateTranslatableContent(ContentElementType.AltTarget, target);
			MatchQuality = quality;
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Returns an Xml Element representation of us.
		/// </summary>
		/// <param name="scrambleIfTrial">Scrambles the external text if this is a trial version.</param>
		/// <returns></returns>
		public override XmlElement ToXml(bool scrambleIfTrial)
		{
            // Clearing InnerXml removes child nodes only. The mid, match-quality and origin
            // attributes stay on Root, and repeated calls do not duplicate children.
            Root.InnerXml = ""; // get rid of source and target
			
			// Add source and target elements and their segment children
			if (Source != null)
			{
				// Children are re-appended in a fixed order: source, then seg-source, then target.
				Root.AppendChildWithClone(Source.ToXml());
			}

			if(SegSource != null)
			{
				Root.AppendChildWithClone(SegSource.ToXml());
			}

		    if (Target != null)
		    {
		        // Only the target receives the scramble flag. Source and seg-source are always
		        // written as they are.
		        Root.AppendChildWithClone(Target.ToXml(scrambleIfTrial));
		    }

			return Root;
		}

		/// <summary>
		/// An instance description of this type to support the debugger interface.
		/// </summary>
		/// <returns>A String instance description of this type.</returns>
		public override string ToString()
		{
			return String.Format("ALT {0}: {1} {2} {3}", ID, Source, SegSource, Target);
		}
		#endregion
	}
}
