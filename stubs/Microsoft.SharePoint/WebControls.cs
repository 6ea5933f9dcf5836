// Stand-in for SharePoint 2010's web controls (Microsoft.SharePoint.WebControls): not SharePoint,
// only the types and members this project calls, on Mono's real System.Web controls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Invalid = 0, Display = 1, Edit = 2, New = 3 }

    public interface IFieldEditor
    {
        bool DisplayAsNewSection { get; }
        void InitializeWithField(SPField field);
        void OnSaveChange(SPField field, bool isNewField);
    }

    public class SPControl : Control
    {
        public static SPWeb GetContextWeb(HttpContext context)
        {
            SPContext spContext = context == null ? null : context.Items[SPContext.ItemsKey] as SPContext;
            return spContext == null ? null : spContext.Web;
        }
    }

    public class TemplateContainer : Control
    {
    }

    public class TemplateBasedControl : SPControl, INamingContainer
    {
        private TemplateContainer _container;

        protected virtual string DefaultTemplateName { get { return null; } }

        public TemplateContainer TemplateContainer
        {
            get { EnsureChildControls(); return _container; }
        }

        /// <summary>A control with a rendering template gets the container the template goes into.</summary>
        protected override void CreateChildControls()
        {
            if (string.IsNullOrEmpty(DefaultTemplateName)) return;
            _container = new TemplateContainer();
            Controls.Add(_container);
        }
    }

    public class FormComponent : TemplateBasedControl
    {
        private SPContext _itemContext;
        private SPControlMode _controlMode = SPControlMode.Invalid;

        public SPContext ItemContext
        {
            get { return _itemContext ?? SPContext.Current; }
            set { _itemContext = value; }
        }

        /// <summary>Set on the control, or else the mode of the request's form.</summary>
        public SPControlMode ControlMode
        {
            get { return _controlMode == SPControlMode.Invalid && ItemContext != null ? ItemContext.FormContext.FormMode : _controlMode; }
            set { _controlMode = value; }
        }

        public SPList List { get { return ItemContext == null ? null : ItemContext.List; } }
        public SPListItem ListItem { get { return ItemContext == null ? null : ItemContext.ListItem; } }
        public SPWeb Web { get { return ItemContext == null ? null : ItemContext.Web; } }
        protected bool InDesign { get { return DesignMode; } }
    }

    public class FieldMetadata : FormComponent
    {
        private SPField _field;

        public string FieldName { get; set; }

        public SPField Field
        {
            get
            {
                if (_field == null && List != null && !string.IsNullOrEmpty(FieldName))
                    _field = List.Fields.GetFieldByInternalName(FieldName);
                return _field;
            }
        }
    }

    /// <summary>
    /// A field on an item form: it joins its form context's FieldControlCollection, takes its mode
    /// from the form, its stored value from the context item, renders an input when editing and the
    /// value's HTML when displaying.
    /// </summary>
    public class BaseFieldControl : FieldMetadata, IValidator
    {
        private object _itemFieldValue;
        private bool _isValid = true;

        public virtual object Value { get; set; }

        /// <summary>A form opened for editing shows the item's value.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!Page.IsPostBack && ControlMode != SPControlMode.Display) Value = ItemFieldValue;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (ItemContext != null) ItemContext.FormContext.FieldControlCollection.Add(this);
            if (Page != null) Page.Validators.Add(this);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (ControlMode == SPControlMode.Display)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.Write(Field.GetFieldValueAsHtml(ItemFieldValue));
                writer.RenderEndTag();
                return;
            }
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            base.Render(writer);
            writer.RenderEndTag();
            if (!IsValid)
                writer.Write("<br/><span class=\"ms-formvalidation\">" + HttpUtility.HtmlEncode(ErrorMessage) + "</span>");
        }

        public virtual object ItemFieldValue
        {
            get { return _itemFieldValue ?? (ListItem != null && Field != null ? ListItem[Field.InternalName] : null); }
            set { _itemFieldValue = value; }
        }

        public short TabIndex { get; set; }
        /// <summary>
        /// Always false in this stub.
        /// </summary>
        public bool IsFieldValueCached { get { return false; } }
        protected bool CanCacheRenderedFieldValue { get; set; }

        public virtual void Validate() { }

        /// <summary>The check of the text and lookup controls: a required field needs a value.</summary>
        protected void ValidateRequired()
        {
            IsValid = !(ControlMode != SPControlMode.Display && Field.Required && string.IsNullOrEmpty(Convert.ToString(Value)));
            ErrorMessage = IsValid ? null : SPResource.GetString("MissingRequiredField");
        }
        public bool IsValid { get { return _isValid; } set { _isValid = value; } }
        public string ErrorMessage { get; set; }
    }

    public class TextField : BaseFieldControl
    {
        private TextBox _textBox;

        protected override string DefaultTemplateName { get { return "TextField"; } }

        public override void Validate() { ValidateRequired(); }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            if (ControlMode == SPControlMode.Display || TemplateContainer == null) return;
            _textBox = new TextBox { ID = "TextField", MaxLength = 255 };
            TemplateContainer.Controls.Add(_textBox);
        }

        public override object Value
        {
            get { EnsureChildControls(); return _textBox == null || _textBox.Text.Length == 0 ? null : _textBox.Text; }
            set { EnsureChildControls(); if (_textBox != null) _textBox.Text = Convert.ToString(value); }
        }
    }

    /// <summary>
    /// A lookup: with its template, a drop-down of the lookup list's items ("(None)" first when optional)
    /// as its own child, bound by the columns TextField and ValueField when rebound; with multiple
    /// values, a list of the items in which several can be selected.
    /// </summary>
    public class LookupField : BaseFieldControl
    {
        private ListControl _dropDown;

        protected override string DefaultTemplateName { get { return "LookupField"; } }

        public override void Validate() { ValidateRequired(); }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            if (ControlMode == SPControlMode.Display || TemplateContainer == null) return;
            SPFieldLookup field = (SPFieldLookup)Field;
            _dropDown = field.AllowMultipleValues ? (ListControl)new ListBox { ID = "Lookup", SelectionMode = ListSelectionMode.Multiple } : new DropDownList { ID = "Lookup", DataTextField = "TextField", DataValueField = "ValueField" };
            if (!field.Required && !field.AllowMultipleValues) _dropDown.Items.Add(new ListItem(SPResource.GetString("LookupFieldNoneOption"), "0"));
            foreach (SPListItem item in field.LookupListFrom(Web).Items)
                _dropDown.Items.Add(new ListItem(Convert.ToString(item[field.LookupField]), item.ID.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            Controls.Add(_dropDown);
        }

        public override object Value
        {
            get
            {
                EnsureChildControls();
                if (_dropDown is ListBox)
                {
                    SPFieldLookupValueCollection values = new SPFieldLookupValueCollection();
                    foreach (ListItem item in _dropDown.Items)
                        if (item.Selected) values.Add(new SPFieldLookupValue(int.Parse(item.Value, System.Globalization.CultureInfo.InvariantCulture), item.Text));
                    return values;
                }
                if (_dropDown == null || _dropDown.SelectedItem == null || _dropDown.SelectedValue == "0") return null;
                return new SPFieldLookupValue(int.Parse(_dropDown.SelectedValue, System.Globalization.CultureInfo.InvariantCulture), _dropDown.SelectedItem.Text);
            }
            set
            {
                EnsureChildControls();
                if (_dropDown is ListBox)
                {
                    SPFieldLookupValueCollection values = value as SPFieldLookupValueCollection ?? new SPFieldLookupValueCollection(Convert.ToString(value));
                    foreach (ListItem item in _dropDown.Items)
                        item.Selected = values.Exists(v => v.LookupId.ToString(System.Globalization.CultureInfo.InvariantCulture) == item.Value);
                    return;
                }
                SPFieldLookupValue lookup = value as SPFieldLookupValue ?? new SPFieldLookupValue(Convert.ToString(value));
                string id = lookup.LookupId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (_dropDown != null && _dropDown.Items.FindByValue(id) != null) _dropDown.SelectedValue = id;
            }
        }
    }

    public class EncodedLiteral : Literal
    {
    }

    public class SPHtmlSelect : HtmlSelect
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>One labelled input of a form section: its template's controls under its label.</summary>
    public class InputFormControl : UserControl
    {
        public string LabelText { get; set; }
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_Control { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (Template_Control != null) Template_Control.InstantiateIn(this);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-authoringcontrols\"><div>" + HttpUtility.HtmlEncode(LabelText) + "</div>");
            RenderChildren(writer);
            writer.Write("</div>");
        }
    }

    public class InputFormSection : UserControl
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Collapsible { get; set; }
        public bool Collapsed { get; set; }
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_InputFormControls { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (Template_InputFormControls != null) Template_InputFormControls.InstantiateIn(this);
        }

        /// <summary>A titled section with its description; a collapsible one opens and closes on the client.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<details class=\"ms-inputformsection\"" + (Collapsible && Collapsed ? "" : " open") + "><summary><h3 class=\"ms-standardheader\">"
                + HttpUtility.HtmlEncode(Title) + "</h3></summary><div class=\"ms-descriptiontext\">" + Description + "</div>");
            RenderChildren(writer);
            writer.Write("</details>");
        }
    }

    public class UnsecuredLayoutsPageBase : Page
    {
        /// <summary>The fields ordered by title in the web's culture.</summary>
        public static ArrayList SortFields(SPFieldCollection fields, System.Globalization.CultureInfo culture)
        {
            ArrayList sorted = new ArrayList();
            foreach (SPField field in fields) sorted.Add(field);
            sorted.Sort(Comparer<object>.Create((a, b) => string.Compare(((SPField)a).Title, ((SPField)b).Title, true, culture)));
            return sorted;
        }

        public SPWeb Web { get { return SPContext.Current == null ? null : SPContext.Current.Web; } }
    }

    public class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
        protected object PageTarget { get; set; }
    }

    /// <summary>The dialog master page (its markup is the host's dialog.master): the dialog's OK button, declared there as OkButton.</summary>
    public class DialogMaster : MasterPage
    {
        public Button OkButton { get { return (Button)FindControl("OkButton"); } }
    }

    public class FormField : BaseFieldControl
    {
    }

    public class SPDataSource : DataSourceControl
    {
        public SPList List { get; set; }
        /// <summary>
        /// Always throws in this stub, unlike SharePoint, which returns a view over the list's
        /// items.
        /// </summary>
        protected override DataSourceView GetView(string viewName) { throw new NotImplementedException(); }
    }

    public class ScriptLink : Control
    {
        public static void Register(Page page, string name, bool localizable)
        {
            // The localizable flag is ignored here, so the script always comes from /_layouts/
            // itself.
            page.ClientScript.RegisterClientScriptInclude(typeof(ScriptLink), name, "/_layouts/" + name);
        }
    }
}
