using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit
{
	/// <summary>
	/// Defines a translation unit (trans-unit), with its source and target.
	/// </summary>
	public class TranslationUnit : ICloneable, INotifyPropertyChanged
	{
		#region Properties List
		
		/// <summary>
		/// If the source given by the client can be translated.
		/// By default it is <b>true</b>
		/// </summary>
		public bool CanTranslate { get; set; }

		/// <summary>
		/// Whether the translation unit has been approved.
		/// </summary>
		/// <value>Value parsed from the approved attribute. Default false.</value>
		public bool Approved { get; set; }

		/// <summary>
		/// The root element of the unit.
		/// </summary>
		protected XmlElement Root { get; set; }

		private TranslatableContent mSegSource;
		/// <summary>
		/// The underlying segmented and tokenized source content for Original and SourceString properties.
		/// </summary>
		public TranslatableContent Source { get; set; }

		/// <summary>
		/// The underlying segmented source content for Original and SourceString properties.
		/// </summary>
		/// <value>When set attaches a new CollectionChange event handler and fires PropertyChange.</value>
		public TranslatableContent SegSource
		{
			get { return mSegSource; }
			set
			{
				if (mSegSource != null)
				{
					// The equality check runs only when content is already set, so assigning null
					// over null still raises PropertyChanged.
					if (mSegSource.Equals(value)) return;
					// Detach before replacing so discarded content no longer reports SegmentCount
					// changes for this unit.
					mSegSource.CollectionChanged -= SegSourceOnCollectionChanged;
				}
				mSegSource = value;
				if (mSegSource != null) mSegSource.CollectionChanged += SegSourceOnCollectionChanged;
				OnPropertyChanged("SegSource");
			}
		}

		private TranslatableContent mTarget;
		/// <summary>
		/// The underlying Target content for Translation and TranslationString properties.
		/// </summary>
		/// <value>When set attaches a new CollectionChange event handler and fires PropertyChange.</value>
		public TranslatableContent Target
		{
			get { return mTarget; }
			set
			{
				if (mTarget != null)
				{
					if (mTarget.Equals(value)) return;
					// Detach before replacing so discarded content no longer raises events into
					// this unit.
					mTarget.CollectionChanged -= TargetOnCollectionChanged;
				}
				mTarget = value;
				if (mTarget != null) mTarget.CollectionChanged += TargetOnCollectionChanged;
				OnPropertyChanged("Target");
			}
		}

		private string mID;

		/// <summary>
		/// The id parsed from the Xliff trans-unit element's id attribute.
		/// </summary>
		public virtual string ID
		{
			get
			{
				// Caches the attribute value; an empty id is read from Root again on every call.
				if (!String.IsNullOrEmpty(mID)) return mID;
				mID = Root.GetAttributeString("id", null);
				return mID;
			}
			protected set
			{
				// Writes both the cache and the id attribute so Root stays in step with ID.
				mID = value;
				XmlNodeWrapper.SetAttribute(Root, "id", mID);
			}
		}

		/// <summary>
		/// The value from the segmented source node's content.  This value substitutes out the Trials text.
		/// </summary>
		public string Original
		{
			get { return GetOriginal(true); }
		}

		/// <summary>
		/// The value from the segmented Target node's content.  This value substitutes out any Trial text.
		/// </summary>
		public string Translation
		{
			get { return GetTranslation(true); }
		}

		/// <summary>
		/// The content to be used to add segments to an alternate translation.
		/// For a targetless unit, the content is based on the Source or SegSource.
		/// </summary>
		public TranslatableContent TranslationContent
		{
			get
			{
				// Each empty target segment is replaced by the source segment at the same index
				// (SegSource first, else Source), so the result has one segment per target
				// segment. For example, target ["Hola", empty] with seg-source ["Hi", "Bye"] gives
				// ["Hola", "Bye"].
				TranslatableContent translationContent = new TranslatableContent(ContentElementType.Target);
				var index = 0;
				foreach (var targetSegment in Target.Segments)
				{
					if (targetSegment.IsEmpty)
					{
						// A Doc-To-Help link tag keeps its own target when that target carries
						// tagged text, rather than taking the source segment.
						if (IsDocToHelpLinkTag && !String.IsNullOrEmpty(targetSegment.TokenizedString.TaggedString))
							translationContent.Segments.Add(targetSegment);
						else
							translationContent.Segments.Add(SegSource == null ? Source[index] : SegSource[index]);
					}
					else
						translationContent.Segments.Add(targetSegment);
					index++;
				}

				translationContent.SetDatatype(Target.Datatype);
				return translationContent;
			}
		}

		/// <summary>
		/// For tracking and updating the phase-name attribute in trans-unit and alt-trans elements
		/// </summary>
		public string Phase { get; set; }

		/// <summary>
		/// The number of segments parsed from the translation unit.
		/// </summary>
		public int SegmentCount
		{
			get
			{
				// Without a seg-source the unit counts as one segment, even when there is no
				// source; zero is possible only for a seg-source with no segments.
				if (SegSource == null) return 1;
				return SegSource.Segments.Count;
			}
		}

		/// <summary>
		/// The specific restype value.
		/// </summary>
		public string Restype { get; set; }

		/// <summary>
		/// Whether the translation unit is TorbeTra Flare excluded (i.e., it should be invisible to the end user in the Flare help system).
		/// </summary>
		public bool IsExcluded { get; set; }

		/// <summary>
		/// Whether the translation unit is TorbeTra Flare hidden text (i.e., it is markup for content to be toggled visible by the end user in the Flare help system).
		/// </summary>
		public bool IsHiddentext { get; set; }

		/// <summary>
		/// Whether the translation unit is a Doc-To-Help variable (e.g., "[variable]"), non-localizable and non-translatable
		/// </summary>
		public bool IsDocToHelpVariable { get; set; }
		
		/// <summary>
		/// Whether the translation unit is a Doc-To-Help keyword (e.g., ";keyword1, keyword2"), localizable and translatable
		/// </summary>
		public bool IsDocToHelpKeyword { get; set; }
		
		/// <summary>
		/// Whether the translation unit is a Doc-To-Help group (e.g., "group1;group2"), non-localizable and non-translatable
		/// </summary>
		public bool IsDocToHelpGroup { get; set; }
		
		/// <summary>
		/// Whether the translation unit is a Doc-To-Help topic title, localizable and translatable
		/// </summary>
		public bool IsDocToHelpTopicTitle { get; set; }
		
		/// <summary>
		/// Whether the translation unit is a Doc-To-Help hyperlink, substitutable and thus non-localizable and non-translatable, but requires a target unit to prevent Doc-To-Help generated targets
		/// </summary>
		public bool IsDocToHelpLinkTag { get; set; }
		
		/// <summary>
		/// A List of Alternate translations.
		/// </summary>
		public IList<AlternateTranslationUnit> Alternates { get; protected set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Creates a translation unit from just this and the unit id.
		/// </summary>
		public TranslationUnit()
		{
			// Set base values.
			Alternates = null;
			Source = null;
			Target = null;
			SegSource = null;
			mID = null;
			CanTranslate = true;
			IsExcluded = false;
			IsHiddentext = false;
		}

		/// <summary>
		/// Creates a translation unit from just the Translation Unit id.
		/// </summary>
		/// <param name="id">The identifier.</param>
		public TranslationUnit(string id)
		{
			// Create a new trans-unit element with no namespace
			XmlDocument doc = new XmlDocument();
			// Created in the XLIFF namespace so the namespace check in the element constructor
			// leaves such a Root as it is.
			Root = doc.CreateElement("trans-unit", XliffStructure.kXliffNamespace);
			ID = id;
			Restype = String.Empty;
			Phase = "pretrans";

			//Alternates required for every translation unit.
			Alternates = new List<AlternateTranslationUnit>();
			
			// Set base values.
			CanTranslate = true;
			IsExcluded = false;
			IsHiddentext = false;
		}

		/// <summary>
		/// Creates new Translation Unit with the data in the passed in Xml element.
		/// </summary>
		/// <param name="transunit">The trans-unit element for this translation unit.</param>
		public TranslationUnit(XmlElement transunit)
		{
			// If the root has a namespace, but it is not set to XLIFF's then create a new transunit node without namespace
			// and copy the old one into the new one
			Root = transunit;
			// For a foreign namespace, Root becomes a copy in a new document, so later changes to
			// Root do not reach the caller's element.
			if (Root.NamespaceURI != XliffStructure.kXliffNamespace)
			{
				XNamespace ns = XliffStructure.kXliffNamespace;
				var element = XElement.Parse(transunit.OuterXml);
				// Only the root's name moves into the XLIFF namespace; descendants keep the names
				// they had.
				element.Name = ns + element.Name.LocalName;
				var localDoc = new XmlDocument();
				Root = localDoc.ReadNode(element.CreateReader()) as XmlElement;
			}

			// fill in known known values.  Everything else defaults.
			mID = Root.GetAttributeString("id", null);
			// A missing translate attribute means translatable; ToXml writes the attribute only
			// when it is false.
			CanTranslate = Root.GetAttributeBool("translate", true);
			Approved = Root.GetAttributeBool(XliffStructure.kXliffApprovedAttribute, false);
			Restype = Root.GetAttributeString(XliffStructure.kTransUnitRestypeAttribute, String.Empty);
			// Absent phase stays empty here, unlike the id constructor's "pretrans", and an empty
			// phase is not written back.
			Phase = Root.GetAttributeString(XliffStructure.kTransUnitPhaseNameAttribute, String.Empty);
			IsExcluded = Root.GetTorbeTraAttributeBool(XliffStructure.kTransUnitIsExcludedAttribute, false);
			IsHiddentext = Root.GetTorbeTraAttributeBool(XliffStructure.kTransUnitIsHiddentextAttribute, false);
			IsDocToHelpVariable = Root.GetTorbeTraAttributeBool("is-d2h-variable", false);
			IsDocToHelpKeyword = Root.GetTorbeTraAttributeBool("is-d2h-keyword", false);
			IsDocToHelpGroup = Root.GetTorbeTraAttributeBool("is-d2h-group", false);
			IsDocToHelpTopicTitle = Root.GetTorbeTraAttributeBool("is-d2h-topic-title", false);
			IsDocToHelpLinkTag = Root.GetTorbeTraAttributeBool("is-d2h-link-tag", false);

			// Now dig deeper.  I perform a deep Select in the second elements as the CatapultProjectXliffUnit similarly creates an additional source/target pair (but not a seg-source/target pair).
			string restype = Restype;
			var sourceElement = Root.LookupChild("source") as XmlElement ?? Root.SelectSingleNode("./source") as XmlElement;
			if (sourceElement != null)
			{
				Source = new SourceTranslatableContent(sourceElement);
			}

			var segSourceElement = Root.LookupChild("seg-source") as XmlElement ?? Root.SelectSingleNode("./seg-source") as XmlElement;
			if (segSourceElement != null)
			{
				// Only non-element children with zero-length text are dropped; whitespace-only
				// text has length and is kept.
				RemoveEmptyChildNodes(segSourceElement);
				try
				{
					SegSource = new TranslatableContent(segSourceElement, restype);
				}
				catch (ArgumentOutOfRangeException)
				{
					// The message adds the unit id so the failing unit can be found; the original
					// exception is not kept as the inner exception.
					throw new ArgumentOutOfRangeException("item", "Malformed <mrk> node found in Translation Unit " + mID + " in the segmented source element");
				}
			}
			else
			{
				if (sourceElement != null)
				{
					Source.Segments.Add(Source);
				}
			}

			var targetElement = Root.LookupChild("target") as XmlElement ?? Root.SelectSingleNode("./target") as XmlElement;
			if (targetElement != null)
			{
				RemoveEmptyChildNodes(targetElement);
				try
				{
					Target = new TranslatableContent(targetElement, restype);
				}
				catch (ArgumentOutOfRangeException)
				{
					throw new ArgumentOutOfRangeException("item", "Malformed <mrk> node found in Translation Unit " + mID + " in the target element");
				}
			}
			else
			{
				// A missing target becomes empty content, so Target is not null after this
				// constructor; GetTranslation and TranslationContent read it without a check.
				Target = new TranslatableContent(ContentElementType.Target);
			}

			// If I'm an alt-trans, skip the alts section
			if (Root.Name == XliffStructure.kXliffAltTransElementName) return;

			//Alternates required for every translation unit
			var alts = Root.LookupChildren(XliffStructure.kXliffAltTransElementName);
			// Reached only for non-alt-trans roots; an alt-trans root has returned already and
			// Alternates stays null.
			Alternates = new List<AlternateTranslationUnit>(
				alts.Cast<XmlNode>().Select(node => new AlternateTranslationUnit(node as XmlElement)));
		}
		#endregion

		/// <summary>
		/// Adds any Targets and optionally Sources from the oldUnit to the Alternates.
		/// </summary>
		/// <param name="oldUnit">The translation unit from an existing xliff file to be added as an Alternate for this unit.</param>
		/// <param name="similarity">The similarity between this unit and the oldUnit.</param>
		/// <param name="origin">The file name of the file where the oldUnit was parsed.</param>
		internal void AddAlternates(TranslationUnit oldUnit, int similarity, string origin)
		{
			// Only an empty seg-source gives zero, because SegmentCount reports 1 when there is no
			// seg-source.
			if (oldUnit.SegmentCount == 0) return; // Catches case where original and translation were blank
			if (oldUnit.SegmentCount == 1)
			{
				var oldSource = (oldUnit.SegSource ?? oldUnit.Source).TokenizedString;
				var oldTarget = oldUnit.Target.TokenizedString;
				// A pair whose source equals its target adds nothing to the alternates.
				if (oldSource.Equals(oldTarget)) return; // catches AlternateTranslationUnit created by SegSource added to both AlternateContent SegSource and Target
				var alternate = new AlternateTranslationUnit(oldSource, oldTarget, similarity){
					Origin = origin};
				Alternates.Add(alternate);
			}
			else
			{
				// Reads Target by the seg-source index, so the target needs at least as many
				// segments. Alternate ids are 1-based: the third segment gets "3".
				for (int i = 0; i < oldUnit.SegmentCount; i++)
				{
					var oldSource = oldUnit.SegSource[i].TokenizedString;
					var oldTarget = oldUnit.Target[i].TokenizedString;
					if (!oldSource.Equals(oldTarget))
					{
						var alternate = new AlternateTranslationUnit((i + 1).ToString(CultureInfo.InvariantCulture),
							oldSource, oldTarget, similarity){
								Origin = origin};
						Alternates.Add(alternate);
					}
				}
			}
		}

		/// <summary>
		/// Clears the Alternates.
		/// </summary>
		internal void ClearAlternates()
		{
			Alternates.Clear();
		}

		/// <summary>
		/// Returns an Xml Element representation of us.
		/// </summary>
		/// <returns></returns>
		public XmlElement ToXml()
		{
			return ToXml(false);
		}

		/// <summary>
		/// Returns an Xml Element representation of us.
		/// </summary>
		/// <param name="scrambleIfTrial">Scrambles the external text if this is a trial version.</param>
		/// <returns></returns>
		public virtual XmlElement ToXml(bool scrambleIfTrial)
		{
			// RemoveAll clears attributes as well as children, so a flag that is now false is
			// dropped rather than left over from the parsed element.
			Root.RemoveAll();
			XmlNodeWrapper.SetAttribute(Root, XliffStructure.kXliffIDAttribute, ID);

			if (!string.IsNullOrEmpty(Restype))
				XmlNodeWrapper.SetAttribute(Root, XliffStructure.kTransUnitRestypeAttribute, Restype);

			if (!string.IsNullOrEmpty(Phase))
				XmlNodeWrapper.SetAttribute(Root, XliffStructure.kTransUnitPhaseNameAttribute, Phase);

			if (!this.CanTranslate)
			{
			   	XmlNodeWrapper.SetAttribute(Root, "translate", XliffStructure.kXliffNoValue);
			}
			
			if (this.Approved)
			{
				XmlNodeWrapper.SetAttribute(Root, XliffStructure.kXliffApprovedAttribute, XliffStructure.kXliffYesValue);
			}

			// Flags are written only when true; a missing attribute reads back as false in the
			// element constructor.
			if (IsExcluded)
			{
				Root.SetTorbeTraAttribute(XliffStructure.kTransUnitIsExcludedAttribute, XliffStructure.kXliffYesValue);
			}

			if (IsHiddentext)
			{
				Root.SetTorbeTraAttribute(XliffStructure.kTransUnitIsHiddentextAttribute, XliffStructure.kXliffYesValue);
			}
			if (IsDocToHelpVariable)
			{
				Root.SetTorbeTraAttribute("is-d2h-variable", XliffStructure.kXliffYesValue);
			}
			if (IsDocToHelpKeyword)
			{
				Root.SetTorbeTraAttribute("is-d2h-keyword", XliffStructure.kXliffYesValue);
			}
			if (IsDocToHelpGroup)
			{
				Root.SetTorbeTraAttribute("is-d2h-group", XliffStructure.kXliffYesValue);
			}
			if (IsDocToHelpTopicTitle)
			{
				Root.SetTorbeTraAttribute("is-d2h-topic-title", XliffStructure.kXliffYesValue);
			}
			if (IsDocToHelpLinkTag)
			{
				Root.SetTorbeTraAttribute("is-d2h-link-tag", XliffStructure.kXliffYesValue);
			}
			
			// Children are appended as source, seg-source, target, then alt-trans elements.
			XmlNode node = Source.ToXml();
			Root.AppendChildWithClone(node);

			if (SegSource != null)
			{
				node = SegSource.ToXml();
				Root.AppendChildWithClone(node);
			}

			if (Target != null)
			{
				node = Target.ToXml(scrambleIfTrial);
				Root.AppendChildWithClone(node);
			}

			XmlNodeWrapper.SetAttribute(Root, "id", ID);

			foreach (AlternateTranslationUnit atu in Alternates)
			{
				Root.AppendChildWithClone(atu.ToXml());
			}

			return Root;
		}

		#region V4 Additions
		/// <summary>
		/// An instance description of this type to support the debugger interface.
		/// </summary>
		/// <returns>A String instance description of this type.</returns>
		public override string ToString()
		{
			return String.Format("{0}: {1} {2} {3}", ID, Source, SegSource, Target);
		}

		/// <summary>
		/// Implements the code that uses the extensions member to handle the
		/// translation or original text display.
		/// </summary>
		/// <param name="scrambleIfTrial">Determines whether trial text should be scrambled, assuming the system is in a trial mode</param>
		/// <returns>The original text for use in the UI selected with the content extension method.</returns>
		public string GetOriginal(bool scrambleIfTrial)
		{
			// Seg-source is preferred; Source is used only when there is no seg-source.
			return (SegSource ?? Source).GetOutputContent(scrambleIfTrial);
		}

		/// <summary>
		/// Implements the code that uses the extensions member to handle the
		/// translation or original text display.
		/// </summary>
		/// <param name="scrambleIfTrial">Determines whether trial text should be scrambled, assuming the system is in a trial mode</param>
		/// <returns>The translation text for use in the UI selected with the content extension method.</returns>
		public string GetTranslation(bool scrambleIfTrial)
		{
			// Empty target segments are filled with the matching source segment only while the
			// output is built, then set back to empty.
			List<int> emptySegmentIndices = new List<int>();

			int index = 0;
			foreach (var s in Target.Segments)
			{
				// check to see if this is an empty segment in which case use the SegSource
				if (s.IsEmpty)
				{
					// save the index for later
					emptySegmentIndices.Add(index);

					// Notifications stay off from the fill until after the reset, so neither
					// temporary change raises events.
					s.DisableNotifications = true;

					s.TokenizedString = SegSource != null ? 
						SegSource.Segments[index].TokenizedString 
						: Source.Segments[index].TokenizedString;
				}
				index++;
			}
			
			// Get the target string assuming that the seg-source has the specified
			// text for the empty segments that are found in the <target> section.
			string result = Target.GetOutputContent(scrambleIfTrial);

			// And now we revert the s.TokenizedString
			index = 0;
			foreach (var s in Target.Segments)
			{
				if (emptySegmentIndices.Contains(index))
				{
					// Restores the segment to empty so the fill is never seen outside this method.
					s.TokenizedString = TokenizedString.Empty;
					s.DisableNotifications = false;
				}
				index++;
			}

			return result;
		}

		/// <summary>
		/// Parses the id value for the id value
		/// </summary>
		/// <param name="idString"></param>
		/// <returns></returns>
		private int IDFromString(string idString)
		{
			// Returns -1 for a null or empty id, an id that does not match the format, or digits
			// that do not parse.
			if (String.IsNullOrEmpty(idString))
			{
				return -1;
			}

			// The rest of the format string is used as regex text without escaping.
			string pattern = XliffFile.kIDFormatString.Replace("{0}", @"(\d*)");
			Regex r = new Regex(pattern, RegexOptions.Compiled);
			var m = r.Match(idString);

			if (!m.Success)
			{
				return -1;
			}

			return m.Groups[1].Value.GetIntValue(-1);
		}

		/// <summary>
		/// Maps an id number to the Id string stored in the XML files.
		/// </summary>
		/// <param name="id">The unique number of a unit within a file.</param>
		/// <returns>The id string for this translation unit that appears in the file.</returns>
		public static string StringFromID(int id)
		{
			// Produces the id form that IDFromString parses.
			return String.Format(XliffFile.kIDFormatString, id);
		}
		#endregion

		#region ICloneable stuff
		/// <summary>
		/// Creates a copy of this object.
		/// </summary>
		/// <returns>A new and independent copy of this objcet.</returns>
		public virtual object Clone()
		{
			// Round-trips through XML, so the clone is rebuilt from the serialized content and
			// alternates.
			return new TranslationUnit(ToXml());
		}
		#endregion

		/// <summary>
		/// Removes the non-element child nodes that have no text.
		/// </summary>
		/// <param name="element"></param>
		protected void RemoveEmptyChildNodes(XmlElement element)
		{
			// ToList takes a snapshot first because ChildNodes is live and removing during
			// enumeration would change it.
			var nodes = element.ChildNodes.Cast<XmlNode>().Where(xn => xn.NodeType != XmlNodeType.Element && xn.InnerText.Length == 0).ToList();
			foreach (var node in nodes)
				element.RemoveChild(node);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			// Copied to a local so an unsubscribe between the null check and the call cannot leave
			// a null handler.
			var handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}

		private void SegSourceOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
		{
			// Adding or removing seg-source segments changes SegmentCount, so that property is
			// reported.
			OnPropertyChanged("SegmentCount");
		}

		private void TargetOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
		}
	}
}
