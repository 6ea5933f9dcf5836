/*
 * Hidden web control that, once the page finishes pre-rendering, rewrites the list schema XML
 * carried by list view web parts on the page. Fields whose type starts with "Jaldevex." are
 * reshaped by the column database implementations of its sibling controls. The first instance to
 * reach PreRenderComplete with no flag collects itself and the WebControls after it, and flags
 * them all. It then passes the two Manage* methods as callbacks for classic and XSLT list view web
 * parts. Both callbacks parse the schema, run each matching Field node through
 * ConfigureListSchemaXml, and write the result back only when some implementation reports a
 * change.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace Jaldevex.Common
{
    /// <summary>
    /// A column can be added to list homepage by this control.
    /// NOTE: This Control will not display in UI.
    /// </summary>
    public abstract class ColumnSiteAction : WebControl
    {
        /// <summary>
        /// Created on the first read of DatabaseImpl through the subclass factory, then kept for
        /// the life of the control.
        /// </summary>
        private ColumnDatabaseImpl _databaseImpl;
        /// <summary>
        /// Filled in Page_PreRenderComplete before any list view is processed;
        /// ConfigureListSchemaXml reads it, so that method must not run before the list is
        /// collected.
        /// </summary>
        private List<WebControl> _siblingActions;

        protected abstract ColumnDatabaseImpl CreateDataBaseImpl();

        /// <summary>
        /// Configures List schema xml
        /// </summary>
        /// <param name="xml">The input schema xml of list.</param>
        /// <param name="list">The list</param>
        /// <param name="view">The view</param>
        /// <param name="xmlDoc">The document that receives the schema xml</param>
        /// 
        /// <returns>
        /// changed or not in this method
        /// </returns>
        private bool ConfigureListSchemaXml(string xml, SPList list, SPView view, XmlDocument xmlDoc)
        {
            // Becomes true if any implementation call returns true for any field, even when the
            // other calls return false.
            bool changed = false;

            TryCatch.RunWithoutException(delegate
            {
                // With no resolver set, LoadXml does not fetch external DTDs or entities
                // referenced by the schema text.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(xml);
                var fieldsNode = xmlDoc.SelectSingleNode("//Fields");
                // Only fields shown in the view are considered; a view field that is missing from
                // the Fields node or is not of a Jaldevex type is left untouched.
                foreach (string innerFieldName in view.ViewFields)
                {
                    var fieldNode = fieldsNode.SelectSingleNode(String.Format("Field[@Name='{0}']", innerFieldName));

                    if (fieldNode != null)
                    {
                        var type = XMLUtility.GetNodeAttribute(fieldNode, "Type");
                        if (IsJaldevexColumn(type))
                        {
                            SPField innerField = Utility.GetFieldByInternalName(list.Fields, innerFieldName);
                            if (innerField != null)
                            {
                                // Every collected sibling gets a turn at every matching field. For
                                // example, with two siblings and view fields A (type Jaldevex.X)
                                // and B (type Text), A's node is passed to both implementations
                                // and B's to none.
                                for (int i = 0; i < _siblingActions.Count; i++)
                                {
                                    WebControl action = _siblingActions[i];
                                    // Both the property and the method are found by name through
                                    // reflection, so any WebControl that exposes them takes part
                                    // and other controls are skipped. Renaming either member
                                    // silently drops that control from the pass.
                                    var databaseImplProperty = action.GetType().GetProperty("DatabaseImpl");
                                    if (databaseImplProperty != null)
                                    {
                                        object databaseImplValue = databaseImplProperty.GetValue(action, null);
                                        if (databaseImplValue != null)
                                        {
                                            var configureSchemaXmlMethod = databaseImplValue.GetType().GetMethod("ConfigureSchemaXml");
                                            if (configureSchemaXmlMethod != null)
                                            {
                                                // The implementation edits fieldNode in place inside
                                                // xmlDoc; the callers serialize xmlDoc afterwards,
                                                // so edits survive only through that shared
                                                // document.
                                                object output = configureSchemaXmlMethod.Invoke(databaseImplValue, new object[] { innerField, fieldNode });
                                                // A null or non-bool return counts as no change.
                                                if (output != null && output is bool && (bool)output)
                                                {
                                                    changed = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            });

            return changed;
        }

        /// <summary>
        /// Gets the the next sibling column actions.
        /// </summary>
        /// 
        /// <returns>
        /// All of next sibling column actions after current one
        /// </returns>
        private List<WebControl> GetNextSiblingColumnActions()
        {
            var webControls = new List<WebControl>();

            var siblings = this.Parent.Controls;
            // IndexOf returns -1 when this control is not in its parent's collection, which yields
            // an empty list.
            int position = siblings.IndexOf(this);

            if (-1 != position)
            {
                // Starting at position includes this control itself, and every WebControl after it
                // is taken whatever its type; the reflection checks in ConfigureListSchemaXml
                // filter out those without a database implementation.
                for (int i = position; i < siblings.Count; i++)
                {
                    var webControl = siblings[i] as WebControl;
                    if (webControl != null)
                    {
                        webControls.Add(webControl);
                    }
                }
            }

            return webControls;
        }

        /// <summary>
        /// Determines whether the specified field type is jaldevex column.
        /// </summary>
        /// <param name="fieldType">Type of the field.</param>
        /// 
        /// <returns>
        /// Yes or No
        /// </returns>
        protected virtual bool IsJaldevexColumn(string fieldType)
        {
            // The prefix match ignores case, so "jaldevex.X" also matches. Null or empty types
            // never match.
            return !String.IsNullOrEmpty(fieldType) && fieldType.StartsWith("Jaldevex.", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Manages the configuration of list view web part in the database mode.
        /// </summary>
        /// <param name="webpart">The list view web part.</param>
        /// <param name="web">The web.</param>
        /// <param name="list">The list.</param>
        /// <param name="view">The view.</param>
        private void ManageListViewColumnsInDatabaseView(ListViewWebPart webpart, SPWeb web, SPList list, SPView view)
        {
            TryCatch.Run(delegate
            {
                // The schema is touched only in database mode, judged either from the view
                // together with the request query string or from the web part itself.
                if (Utility.ListView.IsInDatabaseMode(view, this.Page.Request.QueryString) ||
                    Utility.ListView.IsInDatabaseMode(webpart))
                {
                    string xml = "";
                    FieldInfo piSchemaXML = null;

                    TryCatch.RunWithoutException(delegate
                    {
                        // The schema string is held in a non-public instance field of
                        // ListViewWebPart, which is read and written by reflection. If the field
                        // is not found, xml stays empty and nothing is rewritten.
                        piSchemaXML = typeof(ListViewWebPart).GetField("listSchemaXML",
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        if (piSchemaXML != null)
                        {
                            xml = piSchemaXML.GetValue(webpart) as string;
                        }
                    });

                    if (!String.IsNullOrEmpty(xml))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        if (ConfigureListSchemaXml(xml, list, view, xmlDoc))
                        {
                            // The web part's schema is replaced only when some field changed.
                            piSchemaXML.SetValue(webpart, xmlDoc.OuterXml);
                        }
                    }
                }
            });
        }

        private void ManageXsltListViewColumnsInDatabaseView(BaseXsltListWebPart webpart, SPWeb web, SPList list, SPView view)
        {
            TryCatch.Run(delegate
            {
                // Unlike the classic path, only the view and the query string decide database mode
                // here.
                if (Utility.ListView.IsInDatabaseMode(view, this.Page.Request.QueryString))
                {
                    // The schema is embedded in script emitted through Literal controls; only
                    // literals holding the RenderActiveX call are patched.
                    var literals = ControlUtility.GetChildControlsByType<Literal>(webpart);
                    for (int i = 0; i < literals.Count; i++)
                    {
                        var literalControl = literals[i];
                        if (literalControl != null)
                        {
                            string literalText = literalControl.Text;
                            if (literalText.Contains("<script>\nRenderActiveX("))
                            {
                                // The markers are searched for in their JavaScript-escaped form,
                                // as they appear inside the script string. The ListSchema param
                                // starts the span to replace, and the ControlName param, searched
                                // from that point on, ends it.
                                int indexStartPos = literalText.IndexOf("\\u003cparam name=\\u0022ListSchema\\u0022");
                                if (0 < indexStartPos)
                                {
                                    int indexEndPos = literalText.IndexOf("\\u003cparam name=\\u0022ControlName\\u0022", indexStartPos);
                                    if (0 < indexEndPos)
                                    {
                                        // The schema to edit is taken from the list itself in the
                                        // current UI culture, not from the text found in the
                                        // literal.
                                        string xml = list.SchemaXmlInCurrentUICulture;
                                        XmlDocument xmlDoc = new XmlDocument();
                                        if (ConfigureListSchemaXml(xml, list, view, xmlDoc))
                                        {
                                            StringBuilder sbLeftPart = new StringBuilder();
                                            sbLeftPart.Append(literalText.Substring(0, indexStartPos));

                                            StringBuilder sbMiddlePart = new StringBuilder();
                                            sbMiddlePart.Append("<param name=\"ListSchema\" value=\"");
                                            // The schema is HTML-encoded for the value attribute,
                                            // then the whole param tag is ECMAScript-encoded so it
                                            // matches the escaped form of the surrounding script
                                            // string.
                                            sbMiddlePart.Append(SPHttpUtility.HtmlEncode(xmlDoc.OuterXml));
                                            sbMiddlePart.Append("\">");
                                            sbLeftPart.Append(SPHttpUtility.EcmaScriptStringLiteralEncode(sbMiddlePart.ToString()));

                                            // Text from the ControlName marker onward is kept, so
                                            // only the old ListSchema param is replaced.
                                            sbLeftPart.Append(literalText.Substring(indexEndPos));

                                            literalControl.Text = sbLeftPart.ToString();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            });
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The control keeps no state between requests and renders nothing. Its work waits
            // until PreRenderComplete, after the web parts have built their child controls.
            this.EnableViewState = false;
            this.Page.PreRenderComplete += new EventHandler(Page_PreRenderComplete);
        }

        /// <summary>
        /// Handles the PreRenderComplete event of the Page control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void Page_PreRenderComplete(object sender, EventArgs e)
        {
            TryCatch.Run(delegate
            {
                // The flag set below makes every collected control, this one included, skip this
                // block when its own handler runs. As a result the schema is rewritten once per
                // group of siblings, not once per control.
                if (String.IsNullOrEmpty(Attributes["IsConfiguredFieldSchemaXml"]))
                {
                    _siblingActions = GetNextSiblingColumnActions();
                    for (int i = 0; i < _siblingActions.Count; i++)
                    {
                        _siblingActions[i].Attributes["IsConfiguredFieldSchemaXml"] = "true";
                    }

                    Utility.ListView.GoToAllListViewWebPart(this.Page, ManageListViewColumnsInDatabaseView);
                    Utility.ListView.GoToAllXsltListViewWebPart(this.Page, ManageXsltListViewColumnsInDatabaseView);
                }
            });
        }

        /// <summary>
        /// No control rendering.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
        }

        /// <summary>
        /// Gets the database implement .
        /// </summary>
        public ColumnDatabaseImpl DatabaseImpl
        {
            get
            {
                if (_databaseImpl == null)
                {
                    // The factory runs once per instance as long as it returns non-null; a null
                    // result makes the next read call it again.
                    _databaseImpl = CreateDataBaseImpl();
                }

                return _databaseImpl;
            }
        }
    }
}
