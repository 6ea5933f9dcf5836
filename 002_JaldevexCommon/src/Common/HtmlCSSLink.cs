/*
 * An HtmlLink that presets type to text/css and rel to Stylesheet, and renders itself as one
 * self-closing tag.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;


namespace Jaldevex.Common.Common
{
    /// <summary>
    /// 生成CSS样式引用链接
    /// </summary>
    public class HtmlCSSLink : HtmlLink
    {
        public HtmlCSSLink()
        {
            this.SetAttribute("type", "text/css");
            this.SetAttribute("rel", "Stylesheet");


        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.WriteBeginTag(this.TagName);
            this.RenderAttributes(writer);
            // Closes the tag itself, so no child content and no separate end tag are written.
            writer.Write(@" />");
        }

    }



}
