using System;
using System.IO;
using System.Web;
using System.Reflection;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Text;

using Microsoft.SharePoint.SoapServer.SoapXml;

namespace Jaldevex.Common.SOAP
{
    /// <summary>
	/// Summary description for Lists.
	/// </summary>
	public class SoapLists
	{
        public SoapLists()
		{
		}

	    public class MethodGetListAndViewExecutor
        {
            private HttpContext _context = null;
            private SPList _list = null;
            private SPView _view = null;

            public MethodGetListAndViewExecutor(HttpContext context)
            {
                _context = context;
            }

            /// <summary>
            /// Modify the XML for a list and view that is provided by 
            /// base SharePoint web services
            /// </summary>
            private void ConfigureListXml()
            {
                //Call columndataadapter to read schema xml
                ExecuteConfigureListXml("Jaldevex.ColumnDataAdapter.Lists, Jaldevex.ColumnDataAdapter, Version=1.0.0.0, Culture=neutral, PublicKeyToken=9b00604759555fc7");
                //Call columnpermissions to read schema xml
                ExecuteConfigureListXml("Jaldevex.ColumnPermissions.Lists, Jaldevex.ColumnPermissions, Version=1.0.0.0, Culture=neutral, PublicKeyToken=9b00604759555fc7");
            }

            /// <summary>
            /// Given a modification executor's assembly-qualified type name, load the type and 
            /// try to call the executor's appropriate schema modification method
            /// </summary>
            /// <param name="typeName">The type name to try executing</param>
            private void ExecuteConfigureListXml(string typeName)
            {
                // Type.GetType returns null when the add-in assembly cannot be resolved, so an
                // add-in that is not installed is skipped silently.
                var executorType = System.Type.GetType(typeName);
                if (executorType != null)
                {
                    // The method is invoked with a null target, so only a public static
                    // ConfigureListXml with four parameters fits this call.
                    var miConfigureListXml = executorType.GetMethod("ConfigureListXml");
                    if (miConfigureListXml != null)
                    {
                        // The last two slots are reread after the call, so the add-in can rewrite
                        // the list and view XML through ref or out parameters.
                        var insertions = new object[] { List, View, ListXml, ViewXml };
                        miConfigureListXml.Invoke(null, insertions);
                        ListXml = (string)insertions[2];
                        ViewXml = (string)insertions[3];
                    }
                }    
            }

            /// <summary>
            /// Gets a <see cref="SPList"/> object based on a list name or list identifier
            /// </summary>
            /// <param name="listName">The name or ID of the list</param>
            /// <returns>A <see cref="SPList"/> object or null if not found.</returns>
            private SPList GetList(string listName)
            {
                SPList result = null;
                var web = Web;

                // "UserInfo" names the site's user information list, which is returned directly
                // instead of being looked up among the web's lists.
                if (listName != "UserInfo")
                {
                    //listName may be a ListID or the name of a list.
                    try
                    {
                        // Treat it as a GUID first
                        result = web.Lists.GetList(new Guid(listName), true, false);
                    }
                    catch
                    {
                        // Treat it as a list name next
                        try
                        {
                            // Set before the by-name lookup; if that lookup also fails, null is
                            // returned and Invoke passes the base result through unchanged.
                            web.Lists.IncludeRootFolder = true;
                            result = web.Lists[listName];
                        }
                        catch
                        {
                        }
                    }

                    return result;
                }

                return web.SiteUserInfoList;
            }

            /// <summary>
            /// Gets the <see cref="SPView"/> of a list
            /// </summary>
            /// <param name="list">A SharePoint list</param>
            /// <param name="strViewID">View ID</param>
            /// <returns>A <see cref="SPView"/> or null if not found.</returns>
            private SPView GetView(SPList list, string strViewID)
            {
                SPView result = null;

                if (list != null)
                {
                    try
                    {
                        var views = list.Views;

                        // A given but unknown or malformed view ID throws and falls to the catch,
                        // yielding null rather than the default view.
                        if (!string.IsNullOrEmpty(strViewID))
                        {
                            return views[new Guid(strViewID)];
                        }

                        result = list.DefaultView;
                    }
                    catch
                    {
                    }
                }

                return result;
            }

            /// <summary>
            /// Finds the list and view for the given request and modifies the results 
            /// to include the schema definition for the Columns extensions for both.
            /// </summary>
            /// <param name="baseResult">The base results as returned by SharePoint</param>
            /// <param name="listName">Name of the list</param>
            /// <param name="viewName">ViewID of the list</param>
            /// <returns>Modified results with schema updated</returns>
            public SoapXmlElement Invoke(SoapXmlElement baseResult, string listName, string viewName)
            {
                SoapXmlElement result = baseResult;

                _list = GetList(listName);
                if (_list != null)
                {
                    _view = GetView(_list, viewName);
                    
                    // Without a view there is no view XML to rewrite, so the SharePoint response
                    // goes out as it was.
                    if (_view == null)
                        return result;

                    using (var sr = new StringReader(baseResult.OuterXml))
                    {
                        using (var xtr = new XmlTextReader(sr))
                        {
                            // Turns off external entity resolution while the service response is
                            // reparsed.
                            xtr.XmlResolver = null;
                            // The first Read lands on the wrapper element and the second on its
                            // first child, which is taken to be the list; the next sibling is
                            // taken to be the view.
                            xtr.Read();			//Outer Element
                            xtr.MoveToElement();
                            xtr.Read();			//First Subnode

                            var sb = new StringBuilder();

                            using (var sw = new StringWriter(sb))
                            {
                                using (var xtw = new XmlTextWriter(sw))
                                {
                                    xtw.WriteStartElement("ListAndView");
                                    ListXml = xtr.ReadOuterXml();
                                    // ReadOuterXml leaves the reader on the next sibling, so the
                                    // order of these two calls decides which fragment is the list
                                    // and which is the view.
                                    ViewXml = xtr.ReadOuterXml();

                                    // Modify the ListXml with a custom data source type for our columns
                                    ConfigureListXml();

                                    /* Output our modified list and view */
                                    xtw.WriteRaw(ListXml);
                                    // Both fragments go out raw, so whatever the add-ins return
                                    // must be well-formed XML for the rebuilt element to parse.
                                    xtw.WriteRaw(ViewXml);
                                    xtw.WriteEndElement();
                                }
                            }

                            result = new SoapXmlElement(sb.ToString());
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Gets the SharePoint list
            /// </summary>
            public SPList List
            {
                get { return _list; }
            }

            /// <summary>
            /// Gets or sets the XML representation of the SharePoint List
            /// </summary>
            public string ListXml { get; set; }

            /// <summary>
            /// Gets the SharePoint view
            /// </summary>
            public SPView View
            {
                get { return _view; }
            }

            /// <summary>
            /// Gets or sets the XML representation of the SharePoint View
            /// </summary>
            public string ViewXml { get; set; }

            /// <summary>
            /// Gets the SharePoint web object
            /// </summary>
            public SPWeb Web
            {
                get { return SPControl.GetContextWeb(_context); }
            }
        }
    }
}
