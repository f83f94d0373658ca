/*
 * Enumerations used by the XLIFF code for content element kinds, target states, text direction
 * changes, segment statuses and segment types; they carry no behaviour.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using System.Windows.Forms;
using System.Xml.Serialization;
using TELTATRO.CoreKit;
using TELTATRO.HtmlKit;
using TELTATRO.MifKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;
using TELTATRO.CatapultProjectKit;

namespace TELTATRO.XliffKit
{
	public enum ContentElementType
	{
		Undefined,
		Source,
		Target,
		SegSource,
		Subflow,
		AltSource,
		AltSegSource,
		AltTarget
	}

	public enum TargetState
	{
		NotSet,
		NotApplicable,
		Final,
		NeedsAdaptation,
		NeedsLocalization,
		NeedsReviewAdaptation,
		NeedsReviewLocalization,
		NeedsReviewTranslation,
		NeedsTranslation,
		New,
		SignedOff,
		Translated,
		Unknown
	}

	public enum DirectionChange
	{
		LeaveTheSame,
		LTRToRTL,
		RTLToLTR
	}

    public enum SegmentStatus
    {
        Untranslated,
        ExactMatch,
        FuzzyMatch,
        Accepted,
        Loading,
        ContextMatch,
        Repetition,
        MachineTranslated,
        /// <summary>
        /// These aliases share the value of Untranslated, and Translated shares Accepted's, so a
        /// switch can list only one name per value and converting any of them to a string yields a
        /// single name.
        /// </summary>
        Unprocessed = Untranslated,
        UnTranslated = Untranslated,
        New = Untranslated,
        Translated = Accepted
    }

    public enum SegmentType
    {
        SegSource,
        Target,
        Others
    }
}
