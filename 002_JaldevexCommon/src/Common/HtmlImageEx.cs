/*
 * Extends HtmlImage with a ToolTip that is written out as the title attribute. It always emits an
 * alt attribute and gives an image with no source a placeholder src. For Internet Explorer 6
 * clients, it shows PNG sources through the AlphaImageLoader style filter over a blank GIF.
 * RenderAttributes makes all these changes to Attributes and Style first, then calls the base
 * class to write the markup.
 */
using System;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI;

namespace Jaldevex.Common.Common
{
    public class HtmlImageEx : HtmlImage
    {
        /// <summary>
        /// The empty default means no title attribute is emitted unless ToolTip is set to a
        /// non-empty value.
        /// </summary>
        private string _tooltip = "";

        public string ToolTip
        {
            get
            {
                return _tooltip;
            }
            set
            {
                _tooltip = value;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
        }

        protected override void RenderAttributes(HtmlTextWriter writer)
        {
            string source = this.Src;
            HttpContext current = HttpContext.Current;
            if (string.IsNullOrEmpty(source))
            {
                // When there is no HttpContext, for example when rendering outside a request, the
                // src attribute is simply empty.
                if (current == null)
                {
                    this.Attributes["src"] = "";
                }
                else
                {
                    // An empty source becomes "" over secure connections or in Safari, and
                    // "javascript:''" otherwise; a request without a User-Agent is not Safari.
                    string sURL = (this.Page != null && this.Page.Request != null 
                        && (this.Page.Request.IsSecureConnection || (this.Page.Request.UserAgent ?? "").IndexOf("Safari") > -1))
                        ? "" : "javascript:''";
                    this.Attributes["src"] = sURL;
                }
            }
            else if (current != null && BrowserCompatibility.IsIE6(current))
            {
                // This is the index just past the last dot, and a source with no dot gives 0,
                // which the first test rejects. For example, "img/logo.PNG" has its last dot at 8,
                // so the index is 9 and the suffix "PNG" lowercases to "png". "img." gives an
                // index equal to the length and is also rejected.
                int pngExtInd = source.LastIndexOf('.') + 1;
                if (0 < pngExtInd &&
                    pngExtInd < source.Length &&
                    source.Substring(pngExtInd).ToLowerInvariant() == "png")
                {
                    // The URL is resolved for the client before it goes into the filter, so
                    // app-relative paths such as "~/x.png" still load through the filter.
                    string resolvedUrl = base.ResolveClientUrl(source);
                    base.Style[HtmlTextWriterStyle.Filter] = string.Format("progid:DXImageTransform.Microsoft.AlphaImageLoader(src='{0}',sizingMethod=scale);", resolvedUrl);
                    // The blank GIF src is written straight to the writer, and the PNG reaches the
                    // browser only through the filter's src.
                    writer.WriteAttribute("src", "/_layouts/images/blank.gif");
                    this.Attributes["src"] = "";
                }
            }

            // Setting alt to "" when it is missing makes sure the attribute is always present in
            // the output.
            if (string.IsNullOrEmpty(this.Alt))
            {
                this.Attributes["alt"] = "";
            }
            if (!string.IsNullOrEmpty(ToolTip))
            {
                this.Attributes["title"] = ToolTip;
            }

            base.RenderAttributes(writer);
        }
    }

}
