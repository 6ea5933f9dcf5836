using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Jaldevex.Common.Pages;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Jaldevex.Example
{
    /// <summary>The host's list settings page (SharePoint's listedit.aspx): the list's columns and "Create column".</summary>
    public class ListSettingsPage : ListPageBase
    {
        protected Literal Heading;
        protected PlaceHolder Columns;
        protected HyperLink NewColumn;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Heading.Text = HttpUtility.HtmlEncode(List.Title);
            NewColumn.NavigateUrl = "FldNew.aspx?List=" + HttpUtility.UrlEncode(List.ID.ToString("B"));
            foreach (SPField field in List.Fields)
            {
                if (!field.Hidden)
                {
                    string edit = "FldEdit.aspx?List=" + HttpUtility.UrlEncode(List.ID.ToString("B")) + "&Field=" + HttpUtility.UrlEncode(field.InternalName);
                    Columns.Controls.Add(new LiteralControl("<li><a href=\"" + HttpUtility.HtmlAttributeEncode(edit) + "\">" + HttpUtility.HtmlEncode(field.Title) + "</a> (" + HttpUtility.HtmlEncode(field.TypeAsString) + ")</li>"));
                }
            }
        }
    }

    /// <summary>A column page of the host: the field type's editor control named in its fldtypes definition.</summary>
    public class ColumnPageBase : ListPageBase
    {
        protected TextBox FieldName;
        protected CheckBox Required;
        protected PlaceHolder Editor;
        protected Button OK;
        protected Label Error;

        protected IFieldEditor FieldEditor { get; private set; }

        /// <summary>The list settings page in the list's web (the request's path is the layouts page's own).</summary>
        protected string ListSettingsUrl { get { return List.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/_layouts/" + ListEditPageLayoutsRelativeUrl; } }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Posts back to the address it was opened at, whose path names the web.
            Form.Action = Request.RawUrl;
            SPContext.Current.List = List;
            OK.Click += OnOK;
        }

        /// <summary>Loads the type's editor control, if it has one, and hands it the field (null for a new one).</summary>
        protected void LoadEditor(string typeName, SPField field)
        {
            SPFieldTypeDefinition definition = Web.FieldTypeDefinitionCollection[typeName];
            if (definition != null && !string.IsNullOrEmpty(definition.FieldEditorUserControl))
            {
                Control editor = LoadControl(definition.FieldEditorUserControl);
                editor.ID = "FieldEditor";
                Editor.Controls.Add(editor);
                FieldEditor = (IFieldEditor)editor;
                FieldEditor.InitializeWithField(field);
            }
        }

        private void OnOK(object sender, EventArgs e)
        {
            try
            {
                if (FieldName.Text.Trim().Length == 0)
                {
                    throw new SPException(SPResource.GetString("MissingRequiredField"));
                }
                Save(FieldName.Text.Trim());
            }
            catch (Exception ex)
            {
                Error.Text = HttpUtility.HtmlEncode(ex.Message);
                return;
            }
            Response.Redirect(ListSettingsUrl);
        }

        protected virtual void Save(string name)
        {
        }
    }

    /// <summary>
    /// The host's new-column page (SharePoint's FldNew.aspx): name, type and required, and the
    /// type's editor control, which OK hands the new field to before it is added.
    /// </summary>
    public class NewColumnPage : ColumnPageBase
    {
        protected DropDownList FieldType;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            foreach (SPFieldTypeDefinition type in Web.FieldTypeDefinitionCollection)
            {
                if (type.UserCreatable)
                {
                    FieldType.Items.Add(new ListItem(type.TypeDisplayName, type.TypeName));
                }
            }
            // The editor shown is the one of the type chosen (posted back when the type changes).
            LoadEditor(Request.Form[FieldType.UniqueID] ?? FieldType.SelectedValue, null);
        }

        protected override void Save(string name)
        {
            SPField field = List.Fields.CreateNewField(FieldType.SelectedValue, name);
            field.Required = Required.Checked;
            if (FieldEditor != null)
            {
                FieldEditor.OnSaveChange(field, true);
            }
            List.Fields.Add(field);
        }
    }

    /// <summary>
    /// The host's edit-column page (SharePoint's FldEdit.aspx): the field's name and required, and its
    /// type's editor control; OK saves the changes, Delete (onetidDeleteItem, which the editor watches
    /// for its dependent columns) deletes the field.
    /// </summary>
    public class EditColumnPage : ColumnPageBase
    {
        protected Button onetidDeleteItem;

        private SPField _field;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            _field = List.Fields.GetFieldByInternalName(Request.QueryString["Field"]);
            if (!IsPostBack)
            {
                FieldName.Text = _field.Title;
                Required.Checked = _field.Required;
            }
            LoadEditor(_field.TypeAsString, _field);
            onetidDeleteItem.Click += OnDelete;
        }

        protected override void Save(string name)
        {
            _field.Title = name;
            _field.Required = Required.Checked;
            if (FieldEditor != null)
            {
                FieldEditor.OnSaveChange(_field, false);
            }
            _field.Update();
        }

        private void OnDelete(object sender, EventArgs e)
        {
            _field.Delete();
            Response.Redirect(ListSettingsUrl);
        }
    }
}
