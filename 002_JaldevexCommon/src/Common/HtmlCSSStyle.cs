/*
 * A style element control that is given the attribute type="text/css" when it is constructed.
 */
using System.Web.UI.HtmlControls;

namespace Jaldevex.Common.Common
{
	public class HtmlCSSStyle : HtmlGenericControl
	{
		public HtmlCSSStyle() : base("style")
		{
			SetAttribute("type", "text/css");
		}
	}
}
