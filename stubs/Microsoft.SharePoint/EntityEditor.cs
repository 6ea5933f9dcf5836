// Stand-in for SharePoint 2010's entity editor and picker dialog (Microsoft.SharePoint.WebControls):
// not SharePoint, only the members this project calls. The editor is a text box of names separated
// by ";" with check-names and browse buttons, run in the browser by the host's entityeditor.js; the
// dialog is the page that the host's /_layouts/Picker.aspx runs for the dialog type it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Microsoft.SharePoint.WebControls
{
    public class PickerEntity
    {
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public string Description { get; set; }
        public bool IsResolved { get; set; }
    }

    /// <summary>
    /// Names typed in a text box, checked on every postback: each is validated by the editor
    /// (ValidateEntity); one that stays unresolved takes the only match of ResolveErrorBySearch, or
    /// shows underlined with the matches to choose from. A hidden input keeps the keys of the names
    /// shown, so a resolved name is validated again by its key. With ValidatorEnabled, it is one of the
    /// page's validators: a name that stays unresolved makes the page invalid.
    /// </summary>
    public class EntityEditor : SPControl, IPostBackDataHandler, IValidator
    {
        private readonly ArrayList _entities = new ArrayList();
        private readonly Dictionary<PickerEntity, PickerEntity[]> _matches = new Dictionary<PickerEntity, PickerEntity[]>();

        public bool MultiSelect { get; set; }
        public bool ValidatorEnabled { get; set; }
        public string CustomProperty { get; set; }
        public ArrayList Entities { get { return _entities; } }
        public bool IsValid { get; set; } = true;
        public string ErrorMessage { get; set; }

        public void Validate()
        {
            IsValid = ResolvedEntities.Count == _entities.Count;
            ErrorMessage = IsValid ? null : "No exact match was found.";
        }

        public ArrayList ResolvedEntities
        {
            get
            {
                ArrayList resolved = new ArrayList();
                foreach (PickerEntity entity in _entities) if (entity.IsResolved) resolved.Add(entity);
                return resolved;
            }
        }

        public void UpdateEntities(ArrayList entities)
        {
            _entities.Clear();
            foreach (PickerEntity entity in entities) _entities.Add(ValidateEntity(entity));
        }

        public virtual PickerEntity ValidateEntity(PickerEntity needsValidation) { return needsValidation; }
        protected virtual PickerEntity[] ResolveErrorBySearch(string unresolvedText) { return new PickerEntity[0]; }
        protected virtual int DefaultRows { get { return 1; } }
        protected virtual bool DefaultPlaceButtonsUnderEntityEditor { get { return false; } }

        /// <summary>"key;#text;#key;#text", with ";" doubled inside a token.</summary>
        private static string Join(IEnumerable entities)
        {
            List<string> tokens = new List<string>();
            foreach (PickerEntity entity in entities) tokens.Add((entity.Key ?? "").Replace(";", ";;") + ";#" + (entity.DisplayText ?? "").Replace(";", ";;"));
            return string.Join(";#", tokens.ToArray());
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();
            string[] shown = SPFieldMultiChoiceValue.SplitTokens(postCollection[UniqueID + "$data"] ?? "");
            for (int i = 0; i + 1 < shown.Length; i += 2) keys[shown[i + 1]] = shown[i];
            _entities.Clear();
            _matches.Clear();
            foreach (string name in (postCollection[UniqueID] ?? "").Split(';'))
            {
                string text = name.Trim();
                if (text.Length == 0) continue;
                string key;
                PickerEntity entity = ValidateEntity(new PickerEntity { Key = keys.TryGetValue(text, out key) ? key : text, DisplayText = text });
                if (!entity.IsResolved)
                {
                    PickerEntity[] matches = ResolveErrorBySearch(text) ?? new PickerEntity[0];
                    if (matches.Length == 1) entity = matches[0];
                    else _matches[entity] = matches;
                }
                _entities.Add(entity);
            }
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent() { }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (ValidatorEnabled) Page.Validators.Add(this);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ScriptLink.Register(Page, "entityeditor.js", false);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            List<string> names = new List<string>();
            foreach (PickerEntity entity in _entities) names.Add(entity.DisplayText);
            writer.Write("<span id=\"" + ClientID + "\" class=\"ms-entity-editor\" data-multi=\"" + (MultiSelect ? "true" : "false") + "\">");
            writer.Write("<textarea id=\"" + ClientID + "_text\" name=\"" + UniqueID + "\" rows=\"" + DefaultRows.ToString(CultureInfo.InvariantCulture) + "\" cols=\"40\">"
                + HttpUtility.HtmlEncode(string.Join("; ", names.ToArray())) + "</textarea>");
            writer.Write("<input type=\"hidden\" id=\"" + ClientID + "_data\" name=\"" + UniqueID + "$data\" value=\"" + HttpUtility.HtmlAttributeEncode(Join(ResolvedEntities)) + "\" />");
            writer.Write(DefaultPlaceButtonsUnderEntityEditor ? "<br/>" : " ");
            writer.Write("<a href=\"#\" class=\"ms-checknames\" title=\"Check Names\" onclick=\"EntityEditorCheckNames('" + ClientID + "'); return false;\">Check Names</a>");
            RenderButtons(writer);
            foreach (PickerEntity entity in _entities)
            {
                PickerEntity[] matches;
                if (entity.IsResolved) writer.Write("<br/><span class=\"ms-entity-resolved\" title=\"" + HttpUtility.HtmlAttributeEncode(entity.Description) + "\">" + HttpUtility.HtmlEncode(entity.DisplayText) + "</span>");
                else writer.Write("<br/><span class=\"ms-entity-unresolved\" style=\"text-decoration: underline red wavy\">" + HttpUtility.HtmlEncode(entity.DisplayText) + "</span>");
                if (!_matches.TryGetValue(entity, out matches)) continue;
                writer.Write(matches.Length == 0 ? " No exact match was found." : " Did you mean:");
                foreach (PickerEntity match in matches)
                    writer.Write(" <a href=\"#\" class=\"ms-entity-match\" onclick=\"EntityEditorChoose('" + ClientID + "', '" + HttpUtility.JavaScriptStringEncode(entity.DisplayText)
                        + "', '" + HttpUtility.JavaScriptStringEncode(match.Key) + "', '" + HttpUtility.JavaScriptStringEncode(match.DisplayText) + "'); return false;\">" + HttpUtility.HtmlEncode(match.DisplayText) + "</a>");
            }
            writer.Write("</span>");
        }

        internal virtual void RenderButtons(HtmlTextWriter writer) { }
    }

    /// <summary>An entity editor whose browse button opens the picker dialog of PickerDialogType.</summary>
    public class EntityEditorWithPicker : EntityEditor
    {
        public Type PickerDialogType { get; set; }

        internal override void RenderButtons(HtmlTextWriter writer)
        {
            string url = "/_layouts/Picker.aspx?PickerDialogType=" + HttpUtility.UrlEncode(PickerDialogType.AssemblyQualifiedName) + "&MultiSelect=" + (MultiSelect ? "True" : "False")
                + "&EditorId=" + HttpUtility.UrlEncode(ClientID) + "&CustomProperty=" + HttpUtility.UrlEncode(CustomProperty);
            writer.Write(" <a href=\"#\" class=\"ms-browse\" title=\"Browse\" data-url=\"" + HttpUtility.HtmlAttributeEncode(url) + "\" onclick=\"EntityEditorBrowse('" + ClientID + "', this.getAttribute('data-url')); return false;\">Browse</a>");
        }
    }

    public class PeopleEditor : EntityEditorWithPicker
    {
    }

    /// <summary>
    /// The dialog's search: a column to search, the text and Search; Search issues the query, which
    /// leaves its rows in the dialog's Results.
    /// </summary>
    public class PickerQueryControlBase : Control
    {
        public PickerDialog PickerDialog { get; internal set; }
        protected virtual int IssueQuery(string search, string groupName, int pageIndex, int pageSize) { return 0; }
        public virtual PickerEntity GetEntity(DataRow dr) { return null; }

        internal virtual IEnumerable Groups { get { return new string[0]; } }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (Page.IsPostBack && Page.Request.Form[UniqueID + "$Search"] != null)
                IssueQuery(Page.Request.Form[UniqueID + "$Text"] ?? "", Page.Request.Form[UniqueID + "$Group"], 0, 0);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            string chosen = Page.Request.Form[UniqueID + "$Group"];
            writer.Write("<p>Find <select name=\"" + UniqueID + "$Group\">");
            foreach (string group in Groups)
                writer.Write("<option" + (group == chosen ? " selected=\"selected\"" : "") + " value=\"" + HttpUtility.HtmlAttributeEncode(group) + "\">" + HttpUtility.HtmlEncode(group) + "</option>");
            writer.Write("</select> <input type=\"text\" name=\"" + UniqueID + "$Text\" value=\"" + HttpUtility.HtmlAttributeEncode(Page.Request.Form[UniqueID + "$Text"]) + "\" />");
            writer.Write(" <input type=\"submit\" name=\"" + UniqueID + "$Search\" value=\"Search\" /></p>");
        }
    }

    /// <summary>A query control searching one of the columns named in SearchColumnNames.</summary>
    public class SimpleQueryControl : PickerQueryControlBase
    {
        private readonly ArrayList _searchColumnNames = new ArrayList();

        public ArrayList SearchColumnNames { get { return _searchColumnNames; } }

        internal override IEnumerable Groups { get { return _searchColumnNames; } }
    }

    public class PickerResultControlBase : Control
    {
        public PickerDialog PickerDialog { get; internal set; }
    }

    /// <summary>The dialog's Results as a table of ColumnNames under ColumnDisplayNames, one entity a row to choose.</summary>
    public class TableResultControl : PickerResultControlBase
    {
        private readonly ArrayList _columnNames = new ArrayList();
        private readonly ArrayList _columnDisplayNames = new ArrayList();
        private readonly ArrayList _columnWidths = new ArrayList();

        public ArrayList ColumnNames { get { return _columnNames; } }
        public ArrayList ColumnDisplayNames { get { return _columnDisplayNames; } }
        public ArrayList ColumnWidths { get { return _columnWidths; } }

        protected override void Render(HtmlTextWriter writer)
        {
            DataTable results = PickerDialog.Results;
            if (results == null) return;
            writer.Write("<table class=\"ms-pickerresulttable\"><tr><th></th>");
            for (int i = 0; i < _columnDisplayNames.Count; i++)
                writer.Write("<th style=\"width:" + (i < _columnWidths.Count ? _columnWidths[i] : "") + "\">" + HttpUtility.HtmlEncode(_columnDisplayNames[i]) + "</th>");
            writer.Write("</tr>");
            foreach (DataRow row in results.Rows)
            {
                PickerEntity entity = PickerDialog.QueryControl.GetEntity(row);
                writer.Write("<tr><td><input type=\"" + (PickerDialog.MultiSelect ? "checkbox" : "radio") + "\" name=\"PickerResult\" data-key=\"" + HttpUtility.HtmlAttributeEncode(entity.Key)
                    + "\" data-text=\"" + HttpUtility.HtmlAttributeEncode(entity.DisplayText) + "\" /></td>");
                foreach (string column in _columnNames) writer.Write("<td>" + HttpUtility.HtmlEncode(Convert.ToString(row[column])) + "</td>");
                writer.Write("</tr>");
            }
            writer.Write("</table>" + (results.Rows.Count == 0 ? "<p>No items match.</p>" : ""));
        }
    }

    /// <summary>
    /// The picker dialog page: its query control, its result control, and OK, which hands the chosen
    /// rows' entities to the editor that opened it (EditorId) through the host's entityeditor.js.
    /// </summary>
    public class PickerDialog : Page
    {
        /// <summary>
        /// The editor argument is not kept here; SharePoint's dialog keeps it as its EditorControl.
        /// </summary>
        public PickerDialog(PickerQueryControlBase query, PickerResultControlBase result, EntityEditorWithPicker editor)
        {
            QueryControl = query;
            ResultControl = result;
            query.PickerDialog = this;
            result.PickerDialog = this;
        }

        public PickerQueryControlBase QueryControl { get; private set; }
        public PickerResultControlBase ResultControl { get; private set; }
        public DataTable Results { get; set; }
        public string CustomProperty { get { return Request == null ? null : Request.Form["CustomProperty"] ?? Request.QueryString["CustomProperty"]; } }
        internal bool MultiSelect { get { return Request.QueryString["MultiSelect"] == "True"; } }

        protected override void OnInit(EventArgs e)
        {
            HtmlForm form = new HtmlForm { ID = "aspnetForm" };
            Controls.Add(new LiteralControl("<!DOCTYPE html>\n<html><head><title>Select</title><script src=\"/_layouts/entityeditor.js\"></script></head><body>"));
            Controls.Add(form);
            Controls.Add(new LiteralControl("</body></html>"));
            form.Controls.Add(QueryControl);
            form.Controls.Add(ResultControl);
            form.Controls.Add(new LiteralControl("<p><button type=\"button\" onclick=\"PickerDialogOk('" + HttpUtility.JavaScriptStringEncode(Request.QueryString["EditorId"])
                + "')\">OK</button> <button type=\"button\" onclick=\"window.close()\">Cancel</button></p>"));
            base.OnInit(e);
        }
    }
}
