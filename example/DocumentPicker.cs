using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Jaldevex.Common;
using Microsoft.SharePoint;

namespace Jaldevex.Example
{
    /// <summary>
    /// The library's picker as a caller uses it: the hidden input of PickerBase with the chosen
    /// objects, their links and a Browse button that opens the dialog (pickerbase.js).
    /// </summary>
    public class DocumentPicker : PickerBase
    {
        public bool MultiSelect { get; set; }

        /// <summary>The serialized SPObject the dialog's tree starts at; empty for the site.</summary>
        public string Root { get; set; }

        /// <summary>The chosen objects, serialized.</summary>
        public SPObjectCollection Items { get { return Data; } }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Data.Serialize());
        }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            writer.Write("<span id=\"" + ClientID + "_items\">");
            foreach (string value in Data)
            {
                using (SPObject obj = SPObject.Deserialize(value, SPContext.Current.Site.ID))
                {
                    writer.Write("<a href=\"" + HttpUtility.HtmlAttributeEncode(obj.Url) + "\">" + HttpUtility.HtmlEncode(obj.Title) + "</a> ");
                }
            }
            string browse = string.Format("pickerBaseBrowse('{0}', '{1}', '{2}', '{3}', {4}, {5}, {6})", ClientID, HttpUtility.JavaScriptStringEncode(DialogUrl),
                SPContext.Current.Site.ID, HttpUtility.JavaScriptStringEncode(Root), (int)AllowChoose, MultiSelect ? "true" : "false", (int)Filter);
            writer.Write("</span> <input type=\"button\" value=\"Browse...\" onclick=\"" + HttpUtility.HtmlAttributeEncode(browse) + "\" />");
        }
    }

    /// <summary>The picker's dialog: the tree of its markup on the dialog master.</summary>
    public class DocumentPickerDialog : PickerPageBase
    {
        protected BrowseTreeView Tree;

        protected override BrowseTreeView BrowseTreeViewControl { get { return Tree; } }
    }

    /// <summary>Two pickers, one object and several files of the library; a post-back lists the chosen objects.</summary>
    public class PickDocumentsPage : Page
    {
        protected DocumentPicker Single;
        protected DocumentPicker Multiple;
        protected PlaceHolder Chosen;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            using (SPObject library = new SPObject(SPContext.Current.Web.Lists["Documents"]))
            {
                Multiple.Root = library.Serialize();
            }
            Single.ItemsChange += ShowItems;
            Multiple.ItemsChange += ShowItems;
        }

        private void ShowItems(object sender, EventArgs e)
        {
            DocumentPicker picker = (DocumentPicker)sender;
            Chosen.Controls.Add(new LiteralControl("<h2>" + picker.ID + "</h2><ul>"));
            foreach (string value in picker.Items)
            {
                using (SPObject obj = SPObject.Deserialize(value, SPContext.Current.Site.ID))
                {
                    Chosen.Controls.Add(new LiteralControl("<li>" + HttpUtility.HtmlEncode(obj.Title) + " " + HttpUtility.HtmlEncode(obj.Url) + "</li>"));
                }
            }
            Chosen.Controls.Add(new LiteralControl("</ul>"));
        }
    }
}
