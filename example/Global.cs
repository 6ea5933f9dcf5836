using System;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

namespace Jaldevex.Example
{
    /// <summary>
    /// Gives each request its SharePoint context and serves a list's pages
    /// (/Lists/&lt;title&gt;/AllItems.aspx, NewForm.aspx, EditForm.aspx, DispForm.aspx).
    /// </summary>
    public class Global : HttpApplication
    {
        private static readonly Regex ListPage = new Regex(@"/Lists/([^/]+)/(AllItems|NewForm|EditForm|DispForm)\.aspx$", RegexOptions.IgnoreCase);

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            SPContext.Current = new SPContext(ExampleSite.Web.Site.OpenWeb(Request.Path));
            Request.Browser.Adapters[typeof(DropDownList)] = typeof(DropDownListAdapter);
            if (Request.Path == "/")
            {
                Context.RewritePath("~/Default.aspx");
                return;
            }
            if (Request.Path.EndsWith("/_layouts/listform.aspx", StringComparison.OrdinalIgnoreCase))
            {
                // SharePoint's list form page: on to the form of the PageType for the list of ListId.
                SPList list = SPContext.Current.Web.Lists[new Guid(Request.QueryString["ListId"])];
                Response.Redirect(list.Forms[(PAGETYPE)int.Parse(Request.QueryString["PageType"])].ServerRelativeUrl + "?" + Request.QueryString, false);
                CompleteRequest();
                return;
            }
            if (Request.Path.EndsWith("/_layouts/FldEditEx.aspx", StringComparison.OrdinalIgnoreCase))
            {
                // SharePoint's edit-column page for a field of a custom type: the host's edit-column page.
                Context.RewritePath("~/_layouts/FldEdit.aspx", null, Request.QueryString.ToString());
                return;
            }
            int layouts = Request.Path.IndexOf("/_layouts/", StringComparison.OrdinalIgnoreCase);
            if (layouts > 0)
            {
                // A sub-web's layouts page: the site's own, in that web's context.
                Context.RewritePath("~" + Request.Path.Substring(layouts), null, Request.QueryString.ToString());
                return;
            }
            Match match = ListPage.Match(Request.Path);
            if (match.Success)
            {
                string query = "List=" + HttpUtility.UrlEncode(match.Groups[1].Value) + "&Form=" + match.Groups[2].Value;
                if (Request.QueryString.Count > 0)
                {
                    query += "&" + Request.QueryString;
                }
                Context.RewritePath(match.Groups[2].Value == "AllItems" ? "~/ListView.aspx" : "~/ListForm.aspx", null, query);
            }
        }

        /// <summary>The request's user, where SharePoint would sign one in: the user name of a Basic Authorization header.</summary>
        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            string authorization = Request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string user = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':')[0];
                Context.User = new GenericPrincipal(new GenericIdentity(user), new string[0]);
            }
        }
    }
}
