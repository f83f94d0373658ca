/*
 * Extracts the Caption and Body children of every Headline element, wherever it sits in the
 * document; all other parsing is the base Parser's.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.XliffKit
{
	//---------------------------------------------------------------------
	public class TorbeTraNewsParser : Parser
	{
		//---------------------------------------------------------------------
		protected override string Xpath
		{
			get {
				return "//Headline/Caption | //Headline/Body";
			}
		}

		//---------------------------------------------------------------------
		public TorbeTraNewsParser (IUrl url, string sourceLanguage) : base (url, sourceLanguage) { }
	}
}
