using System;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Jaldevex.Common.Pages
{
    /// <summary>
    /// This is who may want to create SPList master page editing custom fields.<para/>
    /// Only need to change web.config in the Layouts folder which the new page inherits so
    /// the new master page can be used.
    /// </summary>
    public class ListPageBase : LayoutsPageBase
    {
        SPList m_List;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);



            ThrowIfNoListQueryString();

            // Reading List here checks the query string and the list before the page continues.
            this.PageTarget  = this.List;
        }

        /// <summary>
        /// Only the presence of the List parameter is checked; the Guid format is checked when List
        /// is first read.
        /// </summary>
        public static void ThrowIfNoListQueryString()
        {
            // List ID required to Initialize field
            string[] listIds = HttpContext.Current.Request.QueryString.GetValues("List");
            if ((listIds == null) || (listIds.Length == 0))
            {
                throw new SPException(SPResource.GetString("InvalidQueryString", new object[] { "List" }));
            }
        }

        protected SPList List
        {
            get
            {
                if (m_List == null)
                {
                    // GetList with true throws when the list does not exist, and a List value that
                    // is not a Guid throws a FormatException.
                    m_List = base.Web.Lists.GetList(new Guid(this.Request.QueryString.GetValues("List")[0]), true);
                }
                return m_List;
            }
        }

        protected string ListEditPageLayoutsRelativeUrl
        {
            get
            {
                return "listedit.aspx?List=" + SPHttpUtility.UrlKeyValueEncode(this.List.ID);
            }
        }


    }
}
