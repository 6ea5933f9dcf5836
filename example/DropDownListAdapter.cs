using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.Adapters;

namespace Jaldevex.Example
{
    /// <summary>
    /// Renders a drop-down as ASP.NET does: a disabled one with the disabled attribute (Mono gives it
    /// only the aspNetDisabled class), and its options leaving its disabled items out (Mono's
    /// DropDownList renders them too).
    /// </summary>
    public class DropDownListAdapter : WebControlAdapter
    {
        protected override void RenderBeginTag(HtmlTextWriter writer)
        {
            if (!((DropDownList)Control).Enabled)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            }
            base.RenderBeginTag(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            DropDownList list = (DropDownList)Control;
            foreach (ListItem item in list.Items)
            {
                if (!item.Enabled)
                {
                    continue;
                }
                writer.WriteBeginTag("option");
                if (item.Selected)
                {
                    writer.WriteAttribute("selected", "selected");
                }
                writer.WriteAttribute("value", item.Value, true);
                writer.Write(HtmlTextWriter.TagRightChar);
                writer.Write(HttpUtility.HtmlEncode(item.Text));
                writer.WriteEndTag("option");
                writer.WriteLine();
                Page.ClientScript.RegisterForEventValidation(list.UniqueID, item.Value);
            }
        }
    }
}
