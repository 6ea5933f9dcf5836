/*
 * Renders the site's three page kinds: a home page linking every list, a list view that tables
 * each item's visible fields, and an item form that builds SharePoint field controls in new, edit
 * or display mode. The list view and the form both find their list from the List query value. The
 * view links each row's ID to the display form and adds the grid web part when ShowInGrid is True.
 * The form builds its controls in OnInit so that they exist before postback data and events are
 * processed. Save validates every control before writing any value into the item and calling
 * Update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Jaldevex.Example
{
    /// <summary>The home page: the web's lists.</summary>
    public class HomePage : Page
    {
        protected PlaceHolder Lists;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            foreach (SPList list in SPContext.Current.Web.Lists)
            {
                // The URL and the title are encoded differently because one lands in an attribute
                // and the other in element text; each list becomes one li in the placeholder.
                Lists.Controls.Add(new LiteralControl("<li><a href=\"" + HttpUtility.HtmlAttributeEncode(list.DefaultViewUrl) + "\">" + HttpUtility.HtmlEncode(list.Title) + "</a></li>"));
            }
        }
    }

    /// <summary>A list's items: each field's value through field.GetFieldValueAsHtml.</summary>
    public class ListViewPage : Page
    {
        protected Literal Heading;
        protected HyperLink NewItem;
        protected HyperLink Settings;
        protected HyperLink Datasheet;
        protected PlaceHolder Items;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The List query value is passed to the collection's string indexer, and every link
            // and row below comes from this one list.
            SPList list = SPContext.Current.Web.Lists[Request.QueryString["List"]];
            Heading.Text = HttpUtility.HtmlEncode(list.Title);
            NewItem.NavigateUrl = list.Forms[PAGETYPE.PAGE_NEWFORM].ServerRelativeUrl;
            // TrimEnd avoids a double slash when the parent web's server-relative URL is the root
            // "/".
            Settings.NavigateUrl = list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/_layouts/listedit.aspx?List=" + HttpUtility.UrlEncode(list.ID.ToString("B"));

            // Visible fields are collected once so that the header and every row use the same
            // columns in the same order.
            List<SPField> fields = new List<SPField>();
            Table table = new Table { CssClass = "ms-listviewtable" };
            TableRow header = new TableRow();
            foreach (SPField field in list.Fields)
            {
                if (!field.Hidden)
                {
                    fields.Add(field);
                    header.Cells.Add(new TableHeaderCell { Text = HttpUtility.HtmlEncode(field.Title) });
                }
            }
            table.Rows.Add(header);

            string displayForm = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;
            foreach (SPListItem item in list.Items)
            {
                TableRow row = new TableRow();
                foreach (SPField field in fields)
                {
                    // The raw stored value is rendered per field type by GetFieldValueAsHtml and
                    // placed in the cell without further encoding.
                    string html = field.GetFieldValueAsHtml(item[field.InternalName]);
                    // Only the ID column becomes a link to the display form, so item 7 links to
                    // displayForm?ID=7; invariant culture keeps group separators out of the
                    // number.
                    if (field.InternalName == "ID")
                    {
                        html = "<a href=\"" + displayForm + "?ID=" + item.ID.ToString(CultureInfo.InvariantCulture) + "\">" + html + "</a>";
                    }
                    row.Cells.Add(new TableCell { Text = html });
                }
                table.Rows.Add(row);
            }
            Items.Controls.Add(table);

            // The datasheet view: the grid's web part for the list's default view.
            string view = list.DefaultView.ID.ToString("B");
            // The datasheet link reopens the same default view URL with ShowInGrid=True and the
            // view's braced GUID, and that request then adds the grid.
            Datasheet.NavigateUrl = list.DefaultViewUrl + "?ShowInGrid=True&View=" + HttpUtility.UrlEncode(view);
            if (Request.QueryString["ShowInGrid"] == "True")
            {
                // Added after the item table, so the grid appears in addition to the HTML table,
                // not instead of it.
                Items.Controls.Add(new ListViewWebPart { ListName = list.ID.ToString("B"), ViewGuid = view, ViewType = ViewType.Grid });
            }
        }
    }

    /// <summary>
    /// A list's new, edit and display item form: one form context for the request, one field
    /// control per visible field, and Save, which validates every control and writes its Value
    /// into the item.
    /// </summary>
    public class ListFormPage : Page
    {
        protected Literal Heading;
        protected PlaceHolder Fields;
        protected Button Save;
        protected HyperLink Edit;
        protected Button Delete;
        protected Label Error;

        private readonly List<BaseFieldControl> _controls = new List<BaseFieldControl>();
        private SPList _list;
        private SPListItem _item;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Posts back to the address it was opened at, whose path names the web.
            Form.Action = Request.RawUrl;
            SPContext context = SPContext.Current;
            _list = context.Web.Lists[Request.QueryString["List"]];
            string form = Request.QueryString["Form"];
            // NewForm gives New and EditForm gives Edit; any other value, or none, gives Display.
            SPControlMode mode = form == "NewForm" ? SPControlMode.New : form == "EditForm" ? SPControlMode.Edit : SPControlMode.Display;
            // New mode adds an unsaved item. The other modes need an ID query value, and
            // GetItemById throws for an ID that is not in the list.
            _item = mode == SPControlMode.New ? _list.Items.Add() : _list.GetItemById(int.Parse(Request.QueryString["ID"], CultureInfo.InvariantCulture));
            // The list, item and mode are set on the context before any FieldRenderingControl is
            // created, because those controls read them from SPContext.
            context.List = _list;
            context.ListItem = _item;
            context.FormContext.FormMode = mode;

            Heading.Text = HttpUtility.HtmlEncode(_list.Title);
            Table table = new Table { CssClass = "ms-formtable" };
            foreach (SPField field in _list.Fields)
            {
                // A read-only field, such as a dependent lookup, is shown in the display form only.
                BaseFieldControl control = field.Hidden || (field.ReadOnlyField && mode != SPControlMode.Display) ? null : field.FieldRenderingControl;
                if (control == null)
                {
                    continue;
                }
                // A fixed ID per internal name lets each control find its posted value again on
                // postback.
                control.ID = "Field_" + field.InternalName;
                TableRow row = new TableRow();
                // Required fields get a trailing asterisk in their label.
                row.Cells.Add(new TableCell { Text = HttpUtility.HtmlEncode(field.Title) + (field.Required ? " *" : ""), CssClass = "ms-formlabel" });
                TableCell cell = new TableCell { CssClass = "ms-formbody" };
                cell.Controls.Add(control);
                row.Cells.Add(cell);
                table.Rows.Add(row);
                _controls.Add(control);
            }
            Fields.Controls.Add(table);

            // Save shows only in New and Edit, while Edit and Delete show only in Display; the
            // handlers are attached in OnInit so that postback events reach them.
            Save.Visible = mode != SPControlMode.Display;
            Save.Click += OnSave;
            Edit.Visible = mode == SPControlMode.Display;
            Edit.NavigateUrl = _list.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl + "?ID=" + _item.ID.ToString(CultureInfo.InvariantCulture);
            Delete.Visible = mode == SPControlMode.Display;
            Delete.Click += OnDelete;
        }

        /// <summary>Deletes the item; the lookups' relationship behaviour may refuse it.</summary>
        private void OnDelete(object sender, EventArgs e)
        {
            try
            {
                // A SharePoint exception is shown in the Error label and the page stays; only a
                // successful delete redirects to the list's default view.
                _item.Delete();
            }
            catch (SPException ex)
            {
                Error.Text = HttpUtility.HtmlEncode(ex.Message);
                return;
            }
            Response.Redirect(_list.DefaultViewUrl);
        }

        private void OnSave(object sender, EventArgs e)
        {
            // The page's validators, such as an entity editor's, ran before Save.
            bool valid = IsValid;
            foreach (BaseFieldControl control in _controls)
            {
                // Every control is validated even after one has failed, so each shows its own
                // message; &= keeps the result false once any check fails.
                control.Validate();
                valid &= control.IsValid;
            }
            if (!valid)
            {
                return;
            }
            // Values are written only after all checks pass, so a failed save leaves the item
            // untouched; Update then commits them together.
            foreach (BaseFieldControl control in _controls)
            {
                _item[control.FieldName] = control.Value;
            }
            _item.Update();
            // IsDlg=1 marks a page opened in a dialog; otherwise Save returns to the list's
            // default view.
            if (Request.QueryString["IsDlg"] == "1")
            {
                // Opened in a dialog: Save closes it with OK.
                ClientScript.RegisterStartupScript(GetType(), "CloseDialog", "window.frameElement.commitPopup();", true);
                return;
            }
            Response.Redirect(_list.DefaultViewUrl);
        }
    }
}
