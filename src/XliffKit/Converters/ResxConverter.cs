/*
 * Picks for translation only the `value` of resx `data` entries lacking both `type` and `mimetype`
 * attributes, i.e. plain string resources.
 */
using System;
using System.Xml;

using TELTATRO.CoreKit;

namespace TELTATRO.XliffKit
{
	public class ResxConverter : XmlConverter
	{
        protected override String Xpath
		{
			get { return @"//data[not(@type) and not(@mimetype)]/value"; }
        }

		#region Construction/Destruction
		
		public ResxConverter(IUrl url, String sourceLanguage, XmlDocument filter) : 
			base(url, sourceLanguage, filter)
		{
		}
		
		#endregion
		
	}
}
