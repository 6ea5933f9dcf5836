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
                if (!field.Hidden && !field.ReadOnlyField)
                {
                    string edit = "FldEdit.aspx?List=" + HttpUtility.UrlEncode(List.ID.ToString("B")) + "&Field=" + HttpUtility.UrlEncode(field.InternalName);
                    Columns.Controls.Add(new LiteralControl("<li><a href=\"" + HttpUtility.HtmlAttributeEncode(edit) + "\">" + HttpUtility.HtmlEncode(field.Title) + "</a> (" + HttpUtility.HtmlEncode(field.TypeAsString) + ")</li>"));
                }
            }
        }
    }

    /// <summary>
    /// The host's new-column page (SharePoint's FldNew.aspx): name, type and required; for a type
    /// with an editor control in its fldtypes definition, that control, which OK hands the new field
    /// to before it is added.
    /// </summary>
    public class NewColumnPage : ListPageBase
    {
        protected TextBox FieldName;
        protected DropDownList FieldType;
        protected CheckBox Required;
        protected PlaceHolder Editor;
        protected Button OK;
        protected Label Error;

        private IFieldEditor _editor;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPContext.Current.List = List;
            foreach (SPFieldTypeDefinition type in Web.FieldTypeDefinitionCollection)
            {
                if (type.UserCreatable)
                {
                    FieldType.Items.Add(new ListItem(type.TypeDisplayName, type.TypeName));
                }
            }
            // The editor shown is the one of the type chosen (posted back when the type changes).
            string typeName = Request.Form[FieldType.UniqueID] ?? FieldType.SelectedValue;
            SPFieldTypeDefinition definition = Web.FieldTypeDefinitionCollection[typeName];
            if (definition != null && !string.IsNullOrEmpty(definition.FieldEditorUserControl))
            {
                Control editor = LoadControl(definition.FieldEditorUserControl);
                Editor.Controls.Add(editor);
                _editor = (IFieldEditor)editor;
                _editor.InitializeWithField(null);
            }
            OK.Click += OnOK;
        }

        private void OnOK(object sender, EventArgs e)
        {
            string name = FieldName.Text.Trim();
            try
            {
                if (name.Length == 0)
                {
                    throw new SPException(SPResource.GetString("MissingRequiredField"));
                }
                SPField field = List.Fields.CreateNewField(FieldType.SelectedValue, name);
                field.Required = Required.Checked;
                if (_editor != null)
                {
                    _editor.OnSaveChange(field, true);
                }
                List.Fields.Add(field);
            }
            catch (Exception ex)
            {
                Error.Text = HttpUtility.HtmlEncode(ex.Message);
                return;
            }
            Response.Redirect(ListEditPageLayoutsRelativeUrl);
        }
    }
}
