// Stand-in for SharePoint 2010's web part pages (Microsoft.SharePoint.WebPartPages): not SharePoint,
// only the types and members this project calls.
using System;
using System.Web.UI;

namespace Microsoft.SharePoint.WebPartPages
{
    public enum ViewType { None = 0, Html = 1, Grid = 2, Calendar = 3, Recurrence = 4, Chart = 5, Gantt = 6 }

    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
    }

    public class ListViewWebPart : WebPart
    {
        public string ListName { get; set; }
        public string ViewGuid { get; set; }
        public Guid WebId { get; set; }
        public ViewType ViewType { get; set; }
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
