/*
 * Represents one XLIFF segment, either an "mrk" element with mtype "seg" or a source element, and
 * keeps that XML element (Root) alongside a tokenized form of its text. The tokenized string is
 * built from Root the first time it is read and is then the working copy: Split, Join and the
 * TokenizedString setter change only the tokenized string, and ToXml writes it back into Root.
 * Status, match percent, comment and acceptance are plain fields that raise PropertyChanged when
 * set. The status colors are stored in the shared registry and fall back to built-in defaults;
 * SegmentColor turns the current status into a color string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.ComponentModel;
using System.Drawing;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlKit.DOM;
using TELTATRO.XmlKit.Queries;
using TELTATRO.XmlKit.XPath;
using TELTATRO.TextUtilitiesKit;
using System.Linq;

using Comment = TELTATRO.TextUtilitiesKit.Comment;

namespace TELTATRO.XliffKit
{
           //--------------------------------------------------------------------------------------
        //
        //  Class: Segment
        //
        //  Note: Class for segments in a xliff formatted file.  Xliff formatted file means that the inline tags 
        //	are highly regular.  
        //
        //  History:
        //      14-Jun-2011 - New
        //
        //--------------------------------------------------------------------------------------
        #region Class definition
    public class Segment: INotifyPropertyChanged, ISplittable<Segment>, IJoinable<Segment>
    {
        #region static data members
        
        //
		// the status colors.  These are the default colors.
		//
        public static readonly Color kUntranslatedColor = Color.White;
        /// <summary>
        /// Each color property reads an int from the shared registry under a "TM/..." key, with -1
        /// meaning nothing is stored, and then returns the built-in ARGB default. The setter stores
        /// ToArgb() as a string. Opaque white has an ARGB value of -1, so storing it reads back as
        /// the default.
        /// </summary>
        public static Color kContextMatchColor
        {
            get
            {
                int storedColor = Registry.Shared.GetInt("TM/ContextMatchColor",-1);
                if (storedColor == -1)
					return Color.FromArgb(0xFF, 0x99, 0xDD, 0x85);
				return Color.FromArgb(storedColor);

            }
            set { Registry.Shared.SetAttribute("TM/ContextMatchColor", value.ToArgb().ToString()); }
        }
		public static Color kRepetitionColor
		{
			get
			{
                int storedColor = Registry.Shared.GetInt("TM/RepetitionColor",-1);
                if (storedColor == -1)
					return Color.FromArgb(0xFF, 0xDE, 0xC9, 0x86);
				return Color.FromArgb(storedColor);

            }
            set { Registry.Shared.SetAttribute("TM/RepetitionColor", value.ToArgb().ToString()); }
        }
		public static Color kMTColor
		{
			get
			{
                int storedColor = Registry.Shared.GetInt("TM/MTColor",-1);
                if (storedColor == -1)
					return Color.FromArgb(0xFF, 0xF7, 0x42, 0x42);
				return Color.FromArgb(storedColor);

            }
            set { Registry.Shared.SetAttribute("TM/MTColor", value.ToArgb().ToString()); }
        }
		public static Color kExactMatchColor
		{
			get
			{
                int storedColor = Registry.Shared.GetInt("TM/ExactMatchColor",-1);
                if (storedColor == -1)
					return Color.FromArgb(0xFF, 132, 197, 220);
				return Color.FromArgb(storedColor);

            }
            set { Registry.Shared.SetAttribute("TM/ExactMatchColor", value.ToArgb().ToString()); }
        }
		public static Color kFuzzyMatchColor
		{
			get
			{
                int storedColor = Registry.Shared.GetInt("TM/FuzzyMatchColor", -1);
                if (storedColor == -1)
					return Color.FromArgb(255, 221, 133, 153);
				return Color.FromArgb(storedColor);

            }
            set { Registry.Shared.SetAttribute("TM/FuzzyMatchColor", value.ToArgb().ToString()); }
        }
		public static Color kApprovedColor
		{
			get
			{
                int storedColor = Registry.Shared.GetInt("TM/ApprovedColor", -1);
                if (storedColor == -1)
					return Color.FromArgb(0xFF, 0xD3, 0xD3, 0xD3);
				return Color.FromArgb(storedColor);

            }
            set { Registry.Shared.SetAttribute("TM/ApprovedColor", value.ToArgb().ToString()); }
        }
		#endregion
		#region instance data members
        /// <summary>
        /// Suppresses only the four notifications raised by the TokenizedString setter. The other
        /// setters notify regardless of this flag.
        /// </summary>
        internal bool DisableNotifications { get; set; }
        
        /// <summary>
        /// Cache for the TokenizedString getter. It is null until that getter first builds it from
        /// Root.InnerXml, and it stays null when Root is null.
        /// </summary>
        ITokenizedString                        mTokenizedString = null;	
		SegmentStatus							mStatus;
		int										mMatchPercent = 0;
		
		string									mComment;
		bool									mAccepted = false;
		#endregion
		
		#region Object properties
        protected XmlElement Root { get; set; }

        public int          ID { get; internal set; }

        public string       TUID { get; set; }

		/// <summary>
		/// For a color made with FromArgb, Color.Name is its hex ARGB, so a default context match
		/// gives "#ff99dd85". Untranslated uses the known color White, whose Name is "White", so no
		/// "#" is added.
		/// </summary>
		public string  SegmentColor
		{
			get
			{
				switch (Status)
				{
					case SegmentStatus.Accepted:
						return "#" + kApprovedColor.Name;
					case SegmentStatus.ContextMatch:
						return "#" + kContextMatchColor.Name;
					case SegmentStatus.Repetition:
						return "#" + kRepetitionColor.Name;
					case SegmentStatus.ExactMatch:
						return "#" + kExactMatchColor.Name;
					case SegmentStatus.FuzzyMatch:
						return "#" + kFuzzyMatchColor.Name;
					case SegmentStatus.MachineTranslated:
						return "#" + kMTColor.Name;
					case SegmentStatus.Untranslated:
						return kUntranslatedColor.Name;
					default:
						return Color.White.Name;
				}
			}
		}
		
		//if true, the segment has been accepted
		public bool		Accepted
		{
			get { return mAccepted; }
			set 
			{
				mAccepted = value;
				RaisePropertyChanged("Accepted");
			}
		}

		/// <summary>
		/// Only the constructor that takes an XmlElement fills this, from the "comment" attribute.
		/// ToXml does not write it back.
		/// </summary>
		public string	Comment
		{
			get { return mComment; }
			set 
			{
				mComment = value; 
				RaisePropertyChanged("Comment"); 
			}
		}
		
		//true if we need a space after this segment when joining;
		public bool		NeedsSpacerAfter
		{
			get
			{
				//if this text is ending with a full-width sentence terminator we do not need a spacer
				string	content = OutputContent;
				if (String.IsNullOrEmpty(content)) return false;
				char	lastChar = content[content.Length - 1];
				switch (lastChar)
				{
					case '\u3002':		//period
					case '\uFF01':		//exclamation point
					case '\uFF1F':		//question mark
						return false;
				}
				//also, if the last character(s) are <br />, we don't need a spacer
				if (content.ToLowerInvariant().EndsWith("<br />")) return false;
				return (true); 
			}
		}

		/// <summary>
		/// The getter reads from the tokenized string. The setter rebuilds that string from the
		/// given XLIFF using Datatype and also writes the value straight into Root, so Root must
		/// not be null.
		/// </summary>
		public virtual string	Content
		{
			get { return TokenizedString.XliffString; }
			set { TokenizedString = TELTATRO.TextUtilitiesKit.TokenizedString.CreateFromXliff(value, Datatype); Root.InnerXml = value; }
		}

        public virtual string OutputContent
        {
            get
            {
                if (GlobalVariables.InTrial)
                    return TokenizedString.ScrambledString;
                else 
        			return TokenizedString.TaggedString;

            }
        }
       
        /// <summary>
        /// Root is tested first, so TokenizedString is dereferenced only when Root exists. In that
        /// case the getter rebuilds the string instead of returning null.
        /// </summary>
        public bool IsEmpty { get { return (Root == null || TokenizedString.IsEmpty); } }
        
        public string DisplayString
        {
            get { return TokenizedString.DisplayString; }
        }

		/// <summary>
		/// Returns null only when nothing is cached and Root is null. Setting this does not touch
		/// Root, so the XML is updated only by ToXml or the Content setter. Setting null makes the
		/// next read rebuild the string from Root.
		/// </summary>
		public virtual ITokenizedString TokenizedString
		{
			get
			{
				if (mTokenizedString == null)
				{
					if (Root == null) return null;
					mTokenizedString = TELTATRO.TextUtilitiesKit.TokenizedString.CreateFromXliff(Root.InnerXml, Datatype);
				}
				return mTokenizedString;
			}
			set
			{
				mTokenizedString = value;
                if (DisableNotifications == false)
                {
                    RaisePropertyChanged("TokenizedString");
                    RaisePropertyChanged("DisplayString");
                    RaisePropertyChanged("Content");
                    RaisePropertyChanged("OutputContent");
                }
            }
		}
		
		/// <summary>
		/// The getter throws ApplicationException when there is no Root. Both accessors use the
		/// diff-status helpers on Root.
		/// </summary>
		public virtual XmlDiffStatus	DiffStatus
		{
			get
			{
				if (Root == null)
					throw new ApplicationException();
				return (Root.GetDiffStatus());
			}
			set
			{
				Root.SetDiffStatus(value);
			}
		}
		
		public virtual int		Count { get { return 1; } }
		
		public string		Datatype { get; protected set; }
		
        /// <summary>
        /// SegmentColor is raised as well because it is computed from Status.
        /// </summary>
        public SegmentStatus Status
        {
            get => mStatus;
            set  
			{ 
				mStatus = value;
				RaisePropertyChanged("Status");  
				RaisePropertyChanged("SegmentColor");  
			} 
		}
        
		//makes the distinction between different types of modifications
		public int MatchPercent
        { 
            get => mMatchPercent;
            set  { mMatchPercent = value; RaisePropertyChanged("MatchPercent");  } 
		}
		
		#endregion
		#region Object methods &constructors
		//
		// For a normal segment we wrap the content in an XLIFF "mrk" element of type "seg".
		//
		// We use the XLIFF 1.2 namespace for the element.
        public Segment(int id, ITokenizedString content, string type)
        {
			// Each segment gets its own XmlDocument, so Root belongs to no caller's document until
			// it is imported there. A null content gives an empty mrk. Datatype is set last, and
			// the lazy getter reads it only when content was null.
			XmlDocument lDocument = new XmlDocument();
			XmlElement lMrk = lDocument.CreateElement("mrk", "urn:oasis:names:tc:xliff:document:1.2");
			lMrk.InnerXml = content == null? String.Empty : content.XliffString;
			lMrk.SetAttributeString("mtype", "seg");
			lMrk.SetAttributeString("mid", id.ToString(CultureInfo.InvariantCulture));
			Root = lMrk;
			
			ID = id;
			TokenizedString = content;
			Datatype = type;
			
        }

        public Segment(int id, ITokenizedString content) : this(id, content, null) { }

        /// <summary>
        /// Adopts the given element as Root instead of copying it. A missing mid gives ID 1, and a
        /// missing status gives Untranslated. Elements with several child nodes are left for the
        /// lazy TokenizedString getter to parse.
        /// </summary>
        public Segment(XmlElement seg, string datatype)
        {
            
            Root = seg; // make sure the root internal element points to the seg.
            ID = seg.GetAttributeInt("mid",1);
            Status = seg.GetAttributeEnum("TorbeTra:segmentStatus", SegmentStatus.Untranslated);
            MatchPercent = seg.GetAttributeInt("TorbeTra:matchPercent", 0);
			Datatype = datatype;
			Comment = seg.GetAttributeString("comment", "");

			//
			// If we have only a single child and it is a  text node, we should be able to extract the text content
			// from the XML contents.
			//
			if (seg.ChildNodes.Count == 1 && seg.FirstChild.NodeType == XmlNodeType.Text)
			{
				// For a "source" element holding one text node, the text is reassigned as
				// InnerText. Tokenizing is left until the getter is first read.
				if (seg.Name == "source")	// we don't need any tags or entities here but we do need to prevent whitespace collapse, so just use the inner text.
				{
					Root.InnerText = seg.InnerText;
				}
				else
				{	// for trans-units we are a bit more careful because of the tags and markup, so split into separate strings.
					TokenizedString = TELTATRO.TextUtilitiesKit.TokenizedString.CreateFromXliff(seg.InnerXml, Datatype);
				}
			}

			// Acceptance is derived only from the stored status attribute.
			if (Status == SegmentStatus.Accepted)
				Accepted = true;
			else
				Accepted = false;
        }

        //this is used for derived classes
        protected Segment() { Root = null; ID = -1; }
		
        /// <summary>
        /// Cast fails with InvalidCastException while ToList enumerates if any item is not a
        /// Segment.
        /// </summary>
        public void Join(IEnumerable<IJoinable> others)
        {
            Join(others.Cast<Segment>());
        }

        public event JoinEventHandler JoinEvent;
	
		public	event SplitEventHandler	SplitEvent;

		ISplittable ISplittable.Split(int idx) { return (Split(idx)); }
	
        /// <summary>
        /// The index counts characters of the decoded comparison text. When XML entities make the
        /// raw text longer than the decoded text, the loop walks both in step. It adds to shift
        /// each raw character that differs from the decoded one, other than ';', and moves idx by
        /// shift so the cut lands in the raw string.
        /// </summary>
        public Segment Split(int idx)
        {
            // if we had "a" represented as a&#97; in the RTF and the <source> has "a" in it, then an error
            // occures when trying to split the source.
            if (XmlNodeCreator.FromXmlText(TokenizedString.ComparisonString).Length != TokenizedString.ComparisonString.Length)
            {
                string decoded = XmlNodeCreator.FromXmlText(TokenizedString.ComparisonString);
                int shift = 0;
                bool inEntity = false;
                for (int i = 0; i < TokenizedString.ComparisonString.Length; i++)
                {
                    if (inEntity == false && i - shift == idx && (i == 0 || TokenizedString.ComparisonString[i - 1] != '&' || i - shift > idx + 1))
                    {
                        break;
                    }
                    else if (TokenizedString.ComparisonString[i] != decoded[i - shift])
                    {
                        if (TokenizedString.ComparisonString[i] != ';')
                        {
                            shift++;
                            inEntity = true;
                        }
                    }
                    else
                    {
                        inEntity = false;
                    }

                }
                idx += shift;

            }

            // Takes the tail before the first half is truncated, so both halves come from the
            // original string.
            ITokenizedString secondHalf = TokenizedString.Substring(idx);

            //if we are splitting auto-number fields, this would actually create an empty trans-unit...which we want to discourage
            if (Root.ParentNode != null && (Root.ParentNode.Name == "seg-source" || Root.Name == "source")
                && (secondHalf.DisplayString == TELTATRO.TextUtilitiesKit.TokenizedString.Empty.DisplayString || secondHalf.DisplayString == DisplayString))
            {
                return null;
            }

            // The new segment gets ID + 1, a fresh mrk and the same Datatype. IDs of later
            // segments are not renumbered here.
            Segment next = new Segment(ID + 1, secondHalf, Datatype);
            TokenizedString = TokenizedString.Substring(0, idx);
	        RaisePropertyChanged("TokenizedString");
	        // Fires after this segment has been truncated, so handlers see the final first half
	        // and the new second half.
	        if (SplitEvent != null)
	        {
	        	SplitEventArgs	args = new SplitEventArgs();
	        	args.FirstHalf = this;
	        	args.SecondHalf = next;
	        	SplitEvent(this, args);
	       	}
	        return (next);
        }
	
		//
		// Join this object with the others.
		//
        public void Join(IEnumerable<Segment> others)
        {
            List<Segment> joined = others.ToList();
            foreach (Segment other in joined)
            {
                TokenizedString = ((ITokenizedString)TokenizedString.Clone()).Append(other.TokenizedString,NeedsSpacerAfter);
            }
            RaisePropertyChanged("TokenizedString");
            JoinEvent?.Invoke(this, new JoinEventArgs { Joinables = joined });
        }
 
        public override string ToString()
        {
            return String.Format("Segment {0}: [{1}]", ID, Content);
        }
		
		public XmlElement	ToXml() { return ToXml(false); }

        /// <summary>
        /// Overwrites Root's content and mid in place and returns Root itself, not a copy.
        /// Scrambling happens only when it is requested and the application is in trial mode.
        /// </summary>
        public virtual XmlElement ToXml(bool scrambleIfTrial)
        {
            if (scrambleIfTrial && GlobalVariables.InTrial)
                Root.InnerXml = TokenizedString.ScrambledXliffString;
            else
                Root.InnerXml = TokenizedString.XliffString;
            
            Root.SetAttribute("mid", ID);
            return (Root);
        }

        /// <summary>
        /// Depends on Content and ID, so the value changes after Split, Join, a Content assignment
        /// or a change of ID.
        /// </summary>
        public override int GetHashCode()
        {
            return (Content.GetHashCode() + ID);
        }

		public event PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// Copying to a local through ?. means the handler is read once, so a handler removed in
		/// the meantime causes no null dereference.
		/// </summary>
		protected void RaisePropertyChanged(string p)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
		}
		
		#endregion
	}
	#endregion
	
        	
}
