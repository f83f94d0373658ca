/*
 * Extracts every Variable element carrying a Name attribute; VariableSetParser inherits this
 * selection unchanged under its own type name.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.XliffKit
{
	//---------------------------------------------------------------------
	public class TargetParser : Parser
	{
		//---------------------------------------------------------------------
		protected override string Xpath
		{
			get
			{
				return "/descendant::Variable[@Name]";
			}
		}
		//---------------------------------------------------------------------
		public TargetParser (IUrl url, string sourceLanguage) : base (url, sourceLanguage) { }
	}

	//---------------------------------------------------------------------
	public class VariableSetParser : TargetParser
	{
		/// <summary>
		/// Adds nothing, so variable set files are parsed exactly like target files.
		/// </summary>
		public VariableSetParser (IUrl url, string sourceLanguage) : base (url, sourceLanguage) {}
	}
}
