// Stand-in for SharePoint 2010's web part pages (Microsoft.SharePoint.WebPartPages): not SharePoint,
// only the types and members this project calls.
using System;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
    public enum ViewType { None = 0, Html = 1, Grid = 2, Calendar = 3, Recurrence = 4, Chart = 5, Gantt = 6 }

    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
    }

    /// <summary>A list view web part; in the grid (datasheet) view it hands the grid its list's schema.</summary>
    public class ListViewWebPart : WebPart
    {
        /// <summary>The schema the grid gets; callers read and change it by reflection before it renders.</summary>
        private string listSchemaXML;

        /// <summary>The list's id (braced Guid form).</summary>
        public string ListName { get; set; }
        public string ViewGuid { get; set; }
        public Guid WebId { get; set; }
        public ViewType ViewType { get; set; }

        /// <summary>Takes the schema of its list, in the web of WebId or else the request's web.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            SPWeb web = WebId == Guid.Empty ? SPContext.Current.Web : SPContext.Current.Site.OpenWeb(WebId);
            listSchemaXML = web.Lists[new Guid(ListName)].SchemaXmlInCurrentUICulture;
        }

        /// <summary>The stand-in has no grid: in the grid view it writes out the schema the grid would get.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            if (ViewType == ViewType.Grid)
            {
                writer.Write("<pre class=\"ms-listschema\">" + HttpUtility.HtmlEncode(listSchemaXML) + "</pre>");
            }
        }
    }

    public class DataFormWebPart : WebPart
    {
        public DataSourceControl DataSource { get; set; }
    }

    public class ListFormWebPart : WebPart
    {
    }

    public class BaseXsltListWebPart : DataFormWebPart
    {
        public Guid ListId { get; set; }
        public string ViewGuid { get; set; }
        public Guid WebId { get; set; }
    }
}
