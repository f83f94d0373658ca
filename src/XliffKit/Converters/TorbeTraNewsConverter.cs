/*
 * Extracts the Caption and Body children of every Headline element anywhere in the document
 * through the XPath-driven base converter.
 */
using System;
using System.Xml;

using TELTATRO.CoreKit;

namespace TELTATRO.XliffKit
{
	public class TorbeTraNewsConverter : XmlConverter
	{
		#region Properties
		
		protected override String Xpath
		{
			get
			{
				return "//Headline/Caption | //Headline/Body";
			}
		}
		#endregion
		
		#region Construction/Destruction
		
		public TorbeTraNewsConverter(IUrl url, String sourceLanguage, XmlDocument filter) : 
			base(url, sourceLanguage, filter)
		{
		}
		
		#endregion

	}
}
