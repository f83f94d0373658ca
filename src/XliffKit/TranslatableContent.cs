using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;
using System.Text.RegularExpressions;
using System.Xml;

namespace TELTATRO.XliffKit
{
	/// <summary>
	/// Xliff &lt;source&gt;, &lt;target&gt;, or &lt;seg-source&gt; content
	/// </summary>
	/// <remarks>
	/// Most of the source and target content that is in Xliff files is broken up into pieces.
	/// Each piece is like an invisible table cell in which each cell has its own formatting,
	/// cross-reference codes, and state.  This object represents a single group of these
	/// pieces, called a Segment.
	/// </remarks>
	public class TranslatableContent : Segment, IList<Segment>, IEnumerator<Segment>, INotifyCollectionChanged
	{
		private TargetState mState;
		private ObservableCollection<Segment> mSegments;

		#region IList<Segment>
		public int IndexOf(Segment item)
		{
			return Segments.IndexOf(item);
		}

		public void Insert(int index, Segment item)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		public virtual Segment this[int index]
		{
			get
			{
				if (index < 0)
				{
					throw new ArgumentOutOfRangeException("index");
				}

				// If the index is less than Count we can't just let it fall off the end, we have to
				// create the needed segments so that the requested index exists.
				while (index >= Segments.Count)
				{
					// New segments are numbered Count + 1, which keeps IDs 1-based and in order.
					Segment seg = new Segment(Segments.Count + 1, null, Datatype);
					// The first segment created takes over the container's own string, and the
					// container's string is cleared so the text is held once.
					if (Segments.Count == 0)
					{
						seg.TokenizedString = TokenizedString;
						TokenizedString = null;
					}
					Segments.Add(seg);
				}

				return Segments[index];
			}
			set
			{
				if (index < 0) return;

				// Any index at or past the end appends at the end rather than at index, and sets
				// value.ID to the new 1-based position.
				if (index >= Segments.Count)
				{
					index = Segments.Count;
					value.ID = index + 1;
					Segments.Add(value);
				}
				else
				{
					// Only ID, TokenizedString and Datatype carry over. Status, MatchPercent,
					// Comment and Accepted of value are not copied.
					Segments[index] = new Segment(value.ID, value.TokenizedString, value.Datatype);
				}
			}
		}

		public void Add(Segment item)
		{
			Segments.Add(item);
		}

		public void Clear()
		{
			Segments.Clear();
			// Content and OutputContent fall back to this string when there are no segments, so
			// both return empty text after Clear.
			TokenizedString = TELTATRO.TextUtilitiesKit.TokenizedString.Empty;
		}

		public bool Contains(Segment item)
		{
			return Segments.Contains(item);
		}

		public void CopyTo(Segment[] array, int arrayIndex)
		{
			throw new NotSupportedException();
		}

		public override int Count
		{
			get { return Segments.Count; }
		}

		public bool IsReadOnly
		{
			get { return true; }
		}

		public bool Remove(Segment item)
		{
			return Segments.Remove(item);
		}
		#endregion

		#region IEnumerator
		/// <summary>
		/// This object is its own enumerator and GetEnumerator resets it, so only one enumeration
		/// can run at a time. A nested foreach over the same object leaves the outer one at its
		/// end.
		/// </summary>
		public IEnumerator<Segment> GetEnumerator()
		{
			Reset();
			return this;
		}

		// Enumerator stuff.
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			Reset();
			return this;
		}

		private int mIndexer = -1;

		// Sets the lowest possible point for the indexer.
		public void Reset()
		{
			mIndexer = -1;
		}

		public Segment Current
		{
			get { return Segments[mIndexer]; }
		}

		public void Dispose()
		{
		}

		object System.Collections.IEnumerator.Current
		{
			get { return Current; }
		}

		// This will never go beyond the supplied bounds.
		public bool MoveNext()
		{
			// Increments first, so the first call moves from -1 to 0.
			return (mIndexer += 1) < Count;
		}
		#endregion

		#region Data

		public ContentElementType Type { get; protected set; }

		public ObservableCollection<Segment> Segments
		{
			get { return mSegments; }
			private set
			{
				if (mSegments != null)
				{
					mSegments.CollectionChanged -= ObserveSegmentCollectionChanged;
				}
				mSegments = value;
				if (mSegments != null)
				{
					mSegments.CollectionChanged += ObserveSegmentCollectionChanged;
				}
			}
		}

		/// <summary>
		/// Gives the segments enumerated so they can be used with a foreach statement
		/// </summary>
		public IEnumerable<Segment> SegmentEnumerable
		{
			get
			{
				// With no segments, this object stands in as the lone segment.
				if (Segments == null || Segments.Count == 0)
				{
					// This makes this Segment a pseudo-collection with itself as its lone segment
					yield return this;
				}

				foreach (Segment seg in Segments)
				{
					yield return seg;
				}
			}
		}

		/// <summary>
		/// Carries out differentiation between fuzzy and 100+% matches.
		/// </summary>
		public override ITokenizedString TokenizedString
		{
			get { return base.TokenizedString; }

			set
			{
				// A target that already has text, still needs translation, and receives a
				// different non-empty string is marked FuzzyMatch.
				if (!TokenizedString.Equals(TELTATRO.TextUtilitiesKit.TokenizedString.Empty) && value != null &&
						!value.Equals(TELTATRO.TextUtilitiesKit.TokenizedString.Empty) && Type == ContentElementType.Target &&
						State == TargetState.NeedsTranslation && !TokenizedString.Equals(value))
				{
					Status = SegmentStatus.FuzzyMatch;
					RaisePropertyChanged("Status");
				}

				base.TokenizedString = value;
			}
		}

		public override string Content
		{
			get
			{
				if (Segments == null || Segments.Count == 0)
				{
					return base.Content;
				}

				return JoinSegments(s => s.Content);
			}
			set { base.Content = value; }
		}

		public override string OutputContent
		{
			get { return GetOutputContent(GlobalVariables.InTrial); }
		}

		protected virtual string ElementName
		{
			get
			{
				switch (Type)
				{
					case ContentElementType.Source:
						return "source";

					case ContentElementType.Target:
					case ContentElementType.AltTarget:
						return "target";

					case ContentElementType.SegSource:
					case ContentElementType.AltSegSource:
						return "seg-source";

					default:
						return string.Empty;
				}
			}
		}

		/// <summary>
		/// The state of the target element.  When all segments share the same status,
		/// the state is derived from that status.
		/// </summary>
		public virtual TargetState State
		{
			get
			{
				if (Type != ContentElementType.Target)
				{
					return TargetState.NotApplicable;
				}

				// The attribute is reread on every call, so the result follows the current XML and
				// segment statuses.
				mState = TextToState(Root.GetAttributeString("state"));

				// SegmentEnumerable yields this object when there are no segments. The list is
				// therefore never empty, and the container's own Status then decides.
				List<Segment> segments = SegmentEnumerable.ToList();
				if (segments.Count > 0)
				{
					bool sameStatus = true;
					for (int i = 1; i < segments.Count; i++)
					{
						if (segments[i].Status != segments[i - 1].Status)
						{
							sameStatus = false;
							break;
						}
					}

					// A shared status overrides the state attribute. Mixed statuses keep the
					// attribute, falling back to NeedsTranslation only when it is absent.
					if (sameStatus)
					{
						mState = SegmentStatus2TargetState(segments[0].Status);
					}
					else if (mState == TargetState.NotSet)
					{
						mState = TargetState.NeedsTranslation;
					}
				}

				return mState;
			}
		}

		#endregion
		public TranslatableContent(ContentElementType type, ITokenizedString content)
		{
			Type = type;

			XmlDocument doc = new System.Xml.XmlDocument();
			// Type is set first because ElementName is derived from it.
			Root = doc.CreateElement(ElementName, XliffNamespaces.Namespace_1_2);

			Segments = new ObservableCollection<Segment>();

			switch (type)
			{
				case ContentElementType.Source:
				case ContentElementType.AltSegSource:
				case ContentElementType.AltTarget:
					// It's real simple, no segmentation, straight up TokenizedString assigning
					Root.InnerXml = content.TaggedString.ToXmlText();
					break;

				case ContentElementType.Target:
				case ContentElementType.SegSource:
					// Empty content leaves the target or seg-source with no segments.
					if (!content.IsEmpty)
					{
						Segment seg = new Segment(1, content);
						Segments.Add(seg);
					}
					break;
			}
		}

		public TranslatableContent(ContentElementType type) : this(type, TELTATRO.TextUtilitiesKit.TokenizedString.Empty)
		{
		}

		/// <summary>
		/// Initializes a new SegmentCollection instance.
		/// </summary>
		/// <param name="item">The element to use when initializing this collection.</param>
		/// <param name="datatype">The datatype.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// The item param is missing expected child nodes.
		/// </exception>
		public TranslatableContent(XmlElement item, string datatype) : base(item, datatype)
		{

			Type = TypeFromName(item.Name);
			Segments = new ObservableCollection<Segment>();

			// If there are no children, or there is a child structure but it doesn't
			// include the "mrk" element indicating Segmentation ...
			if ((item.ChildNodes.Count == 0) || (!item.FirstChild.Name.Equals("mrk") &&
					(item.GetElementsByTagName("mrk").Count == 0)))
			{
				Segment seg = new Segment(1, TELTATRO.TextUtilitiesKit.TokenizedString.CreateFromXliff(item.InnerXml), datatype);
				Segments.Add(seg);
			}
			else // if this <source> element contains segments ...
			{
				// Add each segment to the segment collection, but validate that the children
				// are in the correct order and that they are not interlaced with whitepace nodes
				// at the tail of an empty mrk
				foreach (XmlNode node in Root.ChildNodes)
				{
					// Rejects a bare text child, and also an empty element followed by a text
					// sibling.
					if ((string.IsNullOrEmpty(node.InnerXml) && (node.NextSibling != null
						&& (node.NextSibling.NodeType == XmlNodeType.Text))) || node.NodeType == XmlNodeType.Text)
					{
						throw new ArgumentOutOfRangeException("item", "Malformed <mrk> nodes found.");
					}

					// SignificantWhitespace between mrk elements is skipped. Other children become
					// segments in document order.
					if (node.NodeType != XmlNodeType.SignificantWhitespace)
					{
						Segments.Add(new Segment(node as XmlElement, datatype));
					}
				}
			}

			// If the element is "Translated" or "Final",
			// then we will need to coerce all the segments to ACCEPTED because they
			// are not always marked correctly in XLIFF exports.
			string stateText = Root.GetAttributeString("state");

			TargetState state = TextToState(stateText);
			if (state == TargetState.Translated || state == TargetState.Final)
			{
				// Here we test to see if we need to abort coercion because the segments
				// are already coerced somehow.  Then we don't need to set them again.
				if (Segments[0].Status != SegmentStatus.Accepted)
				{
					foreach (Segment segment in Segments)
					{
						segment.Status = SegmentStatus.Accepted;
					}
				}
			}
		}

		protected TranslatableContent()
		{
			Segments = new ObservableCollection<Segment>();
		}

		public override string ToString()
		{
			return string.Format("{0} {1}", ElementName, Content);
		}

		/// <summary>
		/// Export the XmlDocument representing this object.
		/// </summary>
		/// <param name="scrambleIfTrial">if set to <c>true</c> [scramble if trial].</param>
		/// <returns>
		/// XmlElement
		/// </returns>
		public override XmlElement ToXml(bool scrambleIfTrial)
		{
			// Source content is written as one tagged string, and segments are not exported.
			if (Type == ContentElementType.Source)
			{
				Root.InnerXml = TokenizedString.TaggedString;
				return Root;
			}

			// Existing children are dropped and rebuilt from Segments in order.
			Root.InnerText = string.Empty;
			foreach (Segment segment in Segments)
			{
				XmlElement xml = segment.ToXml(scrambleIfTrial);

				// Segment status and match percent are written only outside source elements. The
				// target state alone could not restore them, as several statuses share one state.
				if (this.Root.Name.Contains("source") == false)
				{
					xml.SetTorbeTraAttribute("segmentStatus", segment.Status);
				}
				if (this.Root.Name.Contains("source") == false)
				{
					xml.SetTorbeTraAttribute("matchPercent", segment.MatchPercent);
				}

				xml.SetAttributeString("comment", segment.Comment);
				Root.AppendChildWithClone(xml);
			}

			if (this.Root.Name.Contains("source") == false)
			{
				// State is read after the children are rebuilt and combines the state attribute
				// with the segment statuses.
				Root.SetAttributeString("state", StateToText(State));
			}

			return Root;
		}

		/// <summary>
		/// Discerns the ContentElementType from the name of the element.
		/// </summary>
		/// <remarks>
		/// This method is virtual to enable the different derived objects to determine for
		/// themselves which subset of the members of ContentElementType are meaningful for them.
		/// </remarks>
		/// <param name="name">The name of the XmlElement the derived object is representing.</param>
		/// <returns>
		/// A value drawn from the members of ContentElementType.
		/// </returns>
		protected virtual ContentElementType TypeFromName(string name)
		{
			switch (name)
			{
				case "source":
					return ContentElementType.Source;

				case "target":
					return ContentElementType.Target;

				case "seg-source":
					return ContentElementType.SegSource;

				case "sub":
					return ContentElementType.Subflow;

				default:
					return ContentElementType.Undefined;
			}
		}

		protected string StateToText(TargetState value)
		{
			// NotApplicable has no text form, so null is returned.
			if (value == TargetState.NotApplicable)
			{
				return null;
			}

			// Inserts a hyphen at each lower-to-upper case change. Example:
			// NeedsReviewLocalization gives "needs-review-localization", written as
			// "needs-review-l10n".
			Regex regex = new Regex(@"([a-z])([A-Z])", RegexOptions.Compiled);
			string output =
					regex.Replace(value.ToString(),
						m => string.Format("{0}-{1}", m.Groups[1].Value, m.Groups[2].Value)).ToLower();

			return output.Replace("localization", "l10n");
		}

		protected TargetState TextToState(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return TargetState.NotSet;
			}

			// Convert the known entry to the acceptable XmlAttributeName
			// and try parsing it again.
			text = text.Replace("l10n", "localization");
			// Reverses StateToText, so "needs-review-l10n" becomes "needsreviewlocalization" and
			// then parses ignoring case.
			text = text.Replace("-", "");
			if (text.EqualsIgnoreCase("NeedsReview"))
			{
				// This is not the best way of handling it, because it assumes (at least in
				// our case) that it means the last word in the TorbeTra's longer phrase:
				// "Needs Review Localization".  However, it is the best we got at this point.
				text = "NeedsReviewLocalization";
			}

			TargetState state;
			// Enum.TryParse also accepts numeric text such as "2". Any other unknown word gives
			// Unknown.
			return Enum.TryParse(text, true, out state) ? state : TargetState.Unknown;
		}

		private static TargetState SegmentStatus2TargetState(SegmentStatus status)
		{
			// The mapping loses detail: FuzzyMatch and MachineTranslated both give
			// NeedsReviewTranslation, and Repetition, ExactMatch and ContextMatch all give
			// NeedsReviewAdaptation.
			switch (status)
			{
				case SegmentStatus.Untranslated:
					return TargetState.NeedsTranslation;
				case SegmentStatus.Accepted:
					return TargetState.Translated;
				case SegmentStatus.FuzzyMatch:
					return TargetState.NeedsReviewTranslation;
				case SegmentStatus.MachineTranslated:
					return TargetState.NeedsReviewTranslation;
				case SegmentStatus.Repetition:
					return TargetState.NeedsReviewAdaptation;
				case SegmentStatus.ExactMatch:
					return TargetState.NeedsReviewAdaptation;
				case SegmentStatus.ContextMatch:
					return TargetState.NeedsReviewAdaptation;
				default:
					return TargetState.Unknown;
			}
		}

		/// <summary>
		/// Gets the spaced string.
		/// </summary>
		/// <param name="lookup">The lookup.</param>
		/// <returns></returns>
		public string GetSpacedString(IEnumerable<KeyValuePair<string, string>> lookup)
		{
			return GetSpacedString(lookup, false);
		}

		/// <summary>
		/// Gets the spaced string.
		/// </summary>
		/// <param name="lookup">The lookup.</param>
		/// <returns></returns>
		public string GetSpacedString(IEnumerable<KeyValuePair<string, string>> lookup, bool scramble)
		{
			Func<Segment, string> segmentText;

			if (scramble)
			{
				// Spaces between segments are added by JoinSegments in both branches.
				segmentText = seg => seg.TokenizedString.GetScrambledStringWithCrossReferences(lookup);
			}
			else
			{
				segmentText =
						seg => seg.TokenizedString.GetTaggedStringWithCrossReferences(lookup, seg.NeedsSpacerAfter);
			}

			return JoinSegments(segmentText);
		}

		/// <summary>
		/// For purposes of sending the localized <see cref="Content" /> upwards, this method
		/// examines it and decides whether to SCRAMBLE it or not.
		/// </summary>
		/// <param name="scrambleIfTrial">
		/// if set to <c>true</c> it's okay to save it scrambled - but only if <see cref="GlobalVariables.InTrial"/>
		/// is <c>true</c>.  The caller must call this because it needs to know whether the scramble was applied.
		/// </param>
		/// <returns></returns>
		public string GetOutputContent(bool scrambleIfTrial)
		{
			// Scrambling needs both the caller's permission and InTrial.
			bool scramble = scrambleIfTrial && GlobalVariables.InTrial;

			if (Segments == null || Segments.Count == 0)
			{
				// base.OutputContent scrambles only when InTrial is set, which scramble already
				// implies.
				return scramble ? base.OutputContent : TokenizedString.TaggedString;
			}

			return GetSpacedString(null, scramble);
		}

		private string JoinSegments(Func<Segment, string> segmentText)
		{
			var content = new StringBuilder();

			bool needsSpace = false;
			// Enumerates through this object, so it resets the shared enumerator.
			foreach (var seg in this)
			{
				if (needsSpace)
				{
					content.Append(" ");
				}

				content.Append(segmentText(seg));

				needsSpace = seg.NeedsSpacerAfter;
			}
			return content.ToString();
		}
		#region Join

		protected void Join(TranslatableContent other)
		{
		}
		#endregion

		#region Scan/Review/Forget

		public void SetDatatype(string datatype)
		{
			Datatype = datatype;
		}
		#endregion

		#region INotifyCollectionChanged
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		/// <summary>
		/// Observes collection changes to the Segments Collection.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		protected virtual void ObserveSegmentCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			switch (args.Action)
			{
				case NotifyCollectionChangedAction.Add:
					foreach (Segment seg in args.NewItems)
					{
						seg.PropertyChanged += seg_PropertyChanged;
						seg.SplitEvent += seg_SplitEvent;
						seg.JoinEvent += seg_JoinEvent;
					}
					break;

				case NotifyCollectionChangedAction.Remove:
				case NotifyCollectionChangedAction.Replace:
					foreach (Segment seg in args.OldItems)
					{
						seg.PropertyChanged -= seg_PropertyChanged;
						seg.SplitEvent -= seg_SplitEvent;
						seg.JoinEvent -= seg_JoinEvent;
					}
					if (args.Action == NotifyCollectionChangedAction.Replace)
					{
						// Replace detaches handlers from the old items, then attaches them to the
						// new ones through the Add case.
						goto case NotifyCollectionChangedAction.Add;
					}
					break;
				default:
					break;
			}

			RaiseCollectionChanged(args);

			/// Incase an item is added or removed, making the display count
			/// not the same, we need to update the Count
			RaisePropertyChanged("Count");
		}

		private void seg_SplitEvent(object sender, SplitEventArgs e)
		{
			int index = Segments.IndexOf(e.FirstHalf as Segment);
			// Inserts right after the first half; the collection's Add notification hooks the new
			// segment's events.
			Segments.Insert(++index, e.SecondHalf as Segment);
			// IDs after the insert move up by one. Example: splitting 2 in 1, 2, 3 gives 1, 2, 3
			// (new), 4.
			for (int i = ++index; i < Segments.Count; i++)
			{
				Segments[i].ID++;
			}
		}

		private void seg_JoinEvent(object sender, JoinEventArgs e)
		{
			foreach (Segment seg in e.Joinables)
			{
				Segments.Remove(seg);
			}
			// Later segments are renumbered consecutively from the sender. Example: joining 3 into
			// 2 in 1, 2, 3, 4 gives 1, 2, 3.
			for (int i = Segments.IndexOf(sender as Segment) + 1; i < Segments.Count; i++)
			{
				Segments[i].ID = Segments[i - 1].ID + 1;
			}
		}

		private void seg_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}

		protected virtual void RaiseCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (CollectionChanged != null)
			{
				CollectionChanged(this, e);
			}
		}
		#endregion
	}

	public class SourceTranslatableContent : TranslatableContent
	{
		/// <summary>
		/// Source content is the raw inner XML of the root, not a joined segment list.
		/// </summary>
		public override string Content
		{
			get { return Root.InnerXml; }
			set { Root.InnerXml = value; }
		}

		/// <summary>
		/// Gets the output content, which in this class it is not scrambled.
		/// </summary>
		/// <value>
		/// The output content.
		/// </value>
		public override string OutputContent
		{
			// Never scrambled, whatever InTrial is.
			get { return Content; }
		}

		protected override string ElementName
		{
			get { return "source"; }
		}

		/// <summary>
		/// n/a for source
		/// </summary>
		public override TargetState State
		{
			get { return TargetState.NotApplicable; }
		}

		public override Segment this[int index]
		{
			get
			{
				//SourceTranslatableContent doesn't have segments, just the one "segment"
				if (index > 0)
				{
					throw new ArgumentOutOfRangeException("index");
				}

				// Index 0 and negative indexes both return this object.
				return this;
			}

			set
			{
				//SourceTranslatableContent doesn't have segments, just the one "segment"
				ID = value.ID;
				// The index is ignored: value's ID, string and datatype are copied into this
				// object.
				TokenizedString = value.TokenizedString;
				Datatype = value.Datatype;
			}
		}

		public SourceTranslatableContent(ITokenizedString content)
			: this(ContentElementType.Source, content)
		{
		}

		public SourceTranslatableContent(ContentElementType type, ITokenizedString content)
		{
			// Type must be set before CreateElement, since derived classes compute ElementName
			// from it.
			Type = type;

			XmlDocument doc = new System.Xml.XmlDocument();
			Root = doc.CreateElement(ElementName, XliffNamespaces.Namespace_1_2);

			// It's real simple, no segmentation, straight up TokenizedString assigning
			Root.InnerXml = content.XliffString;

			TokenizedString = content;
		}

		/// <summary>
		/// Should never be called, but required to be defined because
		/// generic and non-generic methods use this ctor.
		/// </summary>
		public SourceTranslatableContent()
			: this(TELTATRO.TextUtilitiesKit.TokenizedString.Empty)
		{
		}

		public SourceTranslatableContent(XmlElement item)
		{
			Type = ContentElementType.Source;
			// The element is adopted as is, and TokenizedString is built from it on first read.
			Root = item;
		}

		public override XmlElement ToXml(bool scrambleIfTrial)
		{
			// Returns the root untouched. Changes made through TokenizedString are not written
			// back; only those made through Content are.
			return Root;
		}
	}

	public class AlternateTranslatableContent : SourceTranslatableContent
	{
		/// <summary>
		/// Should never be called, but required to be defined because
		/// generic and non-generic methods use this ctor.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="content"></param>
		public AlternateTranslatableContent(ContentElementType type, ITokenizedString content)
			: base(type, content)
		{
		}

		protected override string ElementName
		{
			get
			{
				switch (Type)
				{
					case ContentElementType.Source:
					case ContentElementType.AltSource:
						return "source";

					case ContentElementType.Target:
					case ContentElementType.AltTarget:
						return "target";

					case ContentElementType.SegSource:
					case ContentElementType.AltSegSource:
						return "seg-source";

					default:
						return string.Empty;
				}
			}
		}

		public AlternateTranslatableContent(XmlElement item)
		{
			// Uses this class's mapping, so elements load as AltSource, AltTarget or AltSegSource.
			Type = TypeFromName(item.Name);

			// The implicit base constructor has already made a placeholder "source" root with an
			// empty string. Both are replaced here, Root last.
			TokenizedString = TELTATRO.TextUtilitiesKit.TokenizedString.CreateFromXliff(item.InnerXml);

			Root = item;
		}

		public override XmlElement ToXml(bool scrambleIfTrial)
		{
			return Root;
		}

		protected override ContentElementType TypeFromName(string name)
		{
			switch (name)
			{
				case "source":
					return ContentElementType.AltSource;

				case "target":
					return ContentElementType.AltTarget;

				case "seg-source":
					return ContentElementType.AltSegSource;

				default:
					return ContentElementType.Undefined;
			}
		}
	}
}
