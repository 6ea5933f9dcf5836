/*
 * Adds an "add new item" link under a cascaded lookup field control on New and Edit forms, and
 * after the new item form closes it finds the item just created and passes it back to the control.
 * The owning control calls CreateChildControls to build the anchor, UpdateLinkNewFormUrl to point
 * it at the lookup list's new form, Render to wrap its own output in a two-row table with the link
 * below, and OnLoad to handle the return postback. On SharePoint 2010 the form opens in a dialog
 * whose OK result posts back with the NewItemAdded argument. Otherwise a registered script
 * navigates to the form with a Source parameter. The created item is found by querying the lookup
 * list for the current user's items created within the last minute, newest first.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.HtmlControls;
using Jaldevex.Common;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;

namespace Jaldevex.CascadedLookup
{
    /// <summary>
    /// Implements add new item button
    /// </summary>
    internal class AddNewButtonImpl
    {
        /// <summary>
        /// New Item added argument
        /// </summary>
        private const string ARGUMENT_NewItemAdded = "NewItemAdded";

        /// <summary>
        /// Link to add new items 
        /// </summary>
        HtmlAnchor _linkAddNew;

        /// <summary>
        /// Lookup field control
        /// </summary>
        BaseFieldControl _lookupField = null;

        /// <summary>
        /// Implements add new item 
        /// </summary>
        /// <param name="lookupField"></param>
        public AddNewButtonImpl(BaseFieldControl lookupField)
        {
            // Every member reads this control's Page, ControlMode and Field. Several casts also
            // expect it to implement ICascadedLookupItemsAdding, and its Field to be a
            // CascadedLookupField.
            _lookupField = lookupField;
        }

        #region Methods

        /// <summary>
        ///  Create child 
        /// </summary>
        internal void CreateChildControls()
        {
            TryCatch.Run(() =>
            {
                if (AllowItemsAdding)
                {
                    // The anchor is created only for the UsingNewItemForm add type. Render and
                    // RenderAddNewContent touch _linkAddNew only under the same condition.
                    if (this.CascadedLookup.LookupAddItemType == CascadedLookupAddNewItemType.UsingNewItemForm)
                    {
                        _linkAddNew = new HtmlAnchor();
                        // A null or empty configured text falls back to the field's default link
                        // text.
                        string label = string.IsNullOrEmpty(this.CascadedLookup.AddNewLinkText)
                             ? CascadedLookupField.PROPERTY_AddNewLinkText_DEFAULT : this.CascadedLookup.AddNewLinkText;
                        _linkAddNew.InnerHtml = label;
                        _linkAddNew.Attributes.Add("class", "ms-addnew");
                        _linkAddNew.Style.Add(HtmlTextWriterStyle.Cursor, "pointer");
                        _linkAddNew.Target = "_self";
                        HttpRequest Request = _lookupField.Page.Request;
                        // On SharePoint 2010 no script is registered and the anchor is not added
                        // to Controls. It is written out directly by RenderAddNewContent, and its
                        // click handler is set in UpdateLinkNewFormUrl.
                        if (!Jaldevex.Common.Utility.IsSharePoint2010)
                        {
                            string scriptKey = "CascadedLookupAddNewItem";
                            // The block is keyed by type and name, so several lookup controls on
                            // one form register the function only once.
                            if (!_lookupField.Page.ClientScript.IsClientScriptBlockRegistered(typeof(CascadedLookupField), scriptKey))
                            {
                                // The script appends Source with the current page URL, using '?'
                                // or '&' depending on the URL. For example, "NewForm.aspx" becomes
                                // "NewForm.aspx?Source=…" and "NewForm.aspx?RootFolder=a" gets
                                // "&Source=…". Returning false cancels the anchor's own
                                // navigation.
                                _lookupField.Page.ClientScript.RegisterClientScriptBlock(
                                typeof(CascadedLookupField), scriptKey, 
                                @"
function AddNewItemNavigate(url)
{
    var ch=url.indexOf('?') >=0 ? '&' : '?';
	var srcUrl=escapeProperly(STSPageUrlValidation(window.location.href));
	if (srcUrl !=null && srcUrl !='')
		url+=ch+'Source='+srcUrl;
	STSNavigate(url);
    return false;
}", true);
                            }
                            _lookupField.Controls.Add(_linkAddNew);
                        }
                    }
                }
            });
        }
 

        /// <summary>
        /// Determines whether event target this instance.
        /// </summary>
        internal bool IsEventTarget()
        {
            // True only when adding is allowed, the request is a postback, __EventTarget equals
            // the control's EventTarget and __EventArgument equals NewItemAdded, both compared
            // without regard to case.
            bool result = false;
            if (AllowItemsAdding)
            {
                Page page = _lookupField.Page;
                if (page != null)
                {
                    if (page.IsPostBack)
                    {
                        string eventTarget = page.Request["__EventTarget"];
                        string eventArgument = _lookupField.Page.Request["__EventArgument"];
                        result = string.Equals(eventTarget, ((ICascadedLookupItemsAdding)(_lookupField)).EventTarget, StringComparison.InvariantCultureIgnoreCase)
                            && string.Equals(eventArgument, ARGUMENT_NewItemAdded, StringComparison.InvariantCultureIgnoreCase);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// On Load handler
        /// </summary>
        internal void OnLoad()
        {
            // This also requires _linkAddNew to exist, so CreateChildControls must have run with
            // the UsingNewItemForm add type before OnLoad.
            if (IsEventTarget())
            {
                if (_linkAddNew != null)
                {

                    if (IsEventTarget())
                    {
                        // The callback receives the lookup field's web and list. The query asks
                        // only for the ID field, since the item is handed back whole.
                        CommonLookupField.OpenLookupWeb(this.CascadedLookup, (web, list, field) =>
                        {
                            SPQuery query = new SPQuery()
                            {
                                ViewFields = QueryBuilder.BuildViewFieldsPart(new[] { "ID" }),
                            };

                            // Author and Created are resolved by internal name so the query can
                            // filter on the creator and the creation time.
                            SPField authorField = Utility.GetFieldByInternalName(list.Fields, "Author");
                            SPField createdField = Utility.GetFieldByInternalName(list.Fields, "Created");

                            #region Build Query

                            string operandCurrentUser = QueryBuilder.BuildQueryOperandCurrentUser(authorField, QueryBuilder.ArithmeticOperator.Eq);
                            // This is a one-minute window in UTC. A postback at 10:30:20 matches
                            // items whose Created is at or after 10:29:20, so older items by the
                            // same user are excluded.
                            DateTime earlTime = DateTime.UtcNow.AddMinutes(-1);
                            string operandDate = QueryBuilder.BuildQueryOperand(createdField,
                                SPUtility.CreateISO8601DateTimeFromSystemDateTime(earlTime),
                                QueryBuilder.ArithmeticOperator.Geq);

                            string queryOperands = QueryBuilder.UnionOperands("And",
                                operandCurrentUser,
                                operandDate);

                            // RecursiveAll includes items stored inside folders of the lookup
                            // list.
                            query.ViewAttributes = @"Scope=""RecursiveAll""";
                            // Items are ordered newest first, so index 0 below is the most recent
                            // match.
                            query.Query = string.Format(
                            @"
<Where>
    {0}
</Where>
<OrderBy><FieldRef Name='Created' Ascending='FALSE'/></OrderBy>",
                                queryOperands);

                            #endregion

                            SPListItemCollection newItems = list.GetItems(query);
                            // If nothing matches in the window, OnItemAdded is not called and the
                            // postback changes nothing.
                            SPListItem newItem = (newItems != null && newItems.Count > 0)
                                ? newItems[0]
                                : null;
                            if (newItem != null)
                            {
                                ((ICascadedLookupItemsAdding)_lookupField).OnItemAdded(newItem);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Callback that writes the field control's own markup, so Render can place it inside the
        /// wrapper table.
        /// </summary>
        public delegate void RenderDelegate(HtmlTextWriter writer);

        /// <summary>
        /// When adding is allowed, the output is a table. Its first row holds a single two-column
        /// cell with the control's own markup, and its second row holds the add-new content.
        /// Otherwise only the control's own markup is written.
        /// </summary>
        internal void Render(HtmlTextWriter writer, RenderDelegate render)
        {
            TryCatch.Run(() =>
            {
                if (AllowItemsAdding)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "1");
                    writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "1");
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
                    writer.RenderBeginTag(HtmlTextWriterTag.Table);
                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                    writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    if (CascadedLookup.LookupAddItemType == CascadedLookupAddNewItemType.UsingNewItemForm)
                    {
                        // The link is hidden while the control renders itself, so it does not show
                        // up inside that markup. It is made visible again so RenderAddNewContent
                        // writes it exactly once, in the second row.
                        _linkAddNew.Visible = false;
                        render(writer);
                        _linkAddNew.Visible = true;
                    }
                    else
                    {
                        render(writer);
                    }
                    // These close the first cell and row. The later end tags close the second
                    // cell, the second row and finally the outer table.
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    RenderAddNewContent(writer);
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                }
                else
                {
                    render(writer);
                }
            });
        }

        /// <summary>
        /// RenderAddNewContent
        /// </summary>
        /// <param name="writer"></param>
        internal void RenderAddNewContent(HtmlTextWriter writer)
        {
            // Writes a one-row inner table. For UsingNewItemForm the row gets a cell with an icon,
            // a non-breaking space and the link. For other add types the row stays empty.
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            //Width of the button that covers all available space
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "99%");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);

            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            if (this.CascadedLookup.LookupAddItemType == CascadedLookupAddNewItemType.UsingNewItemForm)
            {

                //Column with icon
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/rect.gif");
                writer.AddAttribute(HtmlTextWriterAttribute.Alt, string.Empty);
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.Write("&nbsp;");
                _linkAddNew.RenderControl(writer);
                writer.RenderEndTag();

            }

            writer.RenderEndTag();

            writer.RenderEndTag();

        }

        /// <summary>
        /// Updates the link new form URL.
        /// </summary>
        /// <param name="newFormURL">New form URL.</param>
        internal void UpdateLinkNewFormUrl(string newFormURL)
        {
            // Relies on the _linkAddNew that CreateChildControls created, so it must be called
            // after it.
            if (AllowItemsAdding)
            {
                HttpRequest Request = _lookupField.Page.Request;
                string url = newFormURL;
                if (Jaldevex.Common.Utility.IsSharePoint2010)
                {
                    // The dialog's callback posts back to the control's EventTarget with
                    // NewItemAdded only when the result is 1, that is, when the form was saved.
                    // That postback makes IsEventTarget true on the next load. The doubled braces
                    // produce literal braces in string.Format, and the URL is encoded for the
                    // single-quoted script literal.
                    _linkAddNew.Attributes.Add("onclick",
                    string.Format(
                        @"OpenPopUpPageWithTitle( '{0}', function(result, arg){{if(result == 1){{__doPostBack('{1}','{2}')}}}} );return false;",
                        SPHttpUtility.EcmaScriptStringLiteralEncode(url),
                        ((ICascadedLookupItemsAdding)_lookupField).EventTarget,
                        ARGUMENT_NewItemAdded
                        ));
                }
                else
                {
                    // Outside 2010 the link keeps a real HRef, and its click runs the
                    // AddNewItemNavigate script registered in CreateChildControls.
                    _linkAddNew.HRef = url;
                    _linkAddNew.Attributes.Add("onclick", string.Format("javascript:return AddNewItemNavigate('{0}', true);", SPHttpUtility.EcmaScriptStringLiteralEncode(url)));
                }
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Indicates whether display the add new button.
        /// </summary>
        private bool AllowItemsAdding
        {
            get
            {
                // True only in New or Edit mode when the field's add type is not None. Display and
                // any other mode always return false.
                if (_lookupField.ControlMode == Microsoft.SharePoint.WebControls.SPControlMode.New
                    || _lookupField.ControlMode == Microsoft.SharePoint.WebControls.SPControlMode.Edit)
                {
                    if (CascadedLookup.LookupAddItemType == CascadedLookupAddNewItemType.None)
                        return false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Cascade lookup field
        /// </summary>
        private CascadedLookupField CascadedLookup
        {
            get
            {
                // A direct cast, so a field that is not a CascadedLookupField throws
                // InvalidCastException.
                return (CascadedLookupField)_lookupField.Field;
            }
        }

        #endregion 
    }
}
