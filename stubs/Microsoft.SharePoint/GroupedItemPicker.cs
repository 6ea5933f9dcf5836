// Stand-in for SharePoint 2010's multiple-value lookup control and its grouped item picker
// (Microsoft.SharePoint.WebControls): not SharePoint, only the members this project calls. The
// picker's two lists and buttons are run in the browser by the host's groupeditempicker.js.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A multiple-value lookup: its template is a grouped item picker "MultiLookupPicker" with its
    /// candidate and result lists; the value is the chosen items.
    /// </summary>
    public class MultipleLookupField : BaseFieldControl
    {
        private readonly List<int> _itemIds = new List<int>();
        private GroupedItemPicker _picker;

        protected List<int> ItemIds { get { return _itemIds; } }

        protected override string DefaultTemplateName { get { return "MultipleLookupField"; } }

        public override void Validate() { ValidateRequired(); }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            if (ControlMode == SPControlMode.Display || TemplateContainer == null) return;
            _picker = new GroupedItemPicker { ID = "MultiLookupPicker", CandidateControlId = "SelectCandidate", ResultControlId = "SelectResult", AddButtonId = "AddButton", RemoveButtonId = "RemoveButton" };
            TemplateContainer.Controls.Add(_picker);
            TemplateContainer.Controls.Add(new SPHtmlSelect { ID = "SelectCandidate", Multiple = true });
            TemplateContainer.Controls.Add(new HtmlButton { ID = "AddButton", InnerText = "Add >" });
            TemplateContainer.Controls.Add(new HtmlButton { ID = "RemoveButton", InnerText = "< Remove" });
            TemplateContainer.Controls.Add(new SPHtmlSelect { ID = "SelectResult", Multiple = true });
        }

        public override object Value
        {
            get
            {
                EnsureChildControls();
                SPFieldLookupValueCollection values = new SPFieldLookupValueCollection();
                if (_picker != null)
                    foreach (string id in _picker.SelectedIds) values.Add(new SPFieldLookupValue(int.Parse(id, CultureInfo.InvariantCulture), _picker.SelectedText(id)));
                return values;
            }
            set
            {
                EnsureChildControls();
                _itemIds.Clear();
                SPFieldLookupValueCollection values = value as SPFieldLookupValueCollection ?? new SPFieldLookupValueCollection(Convert.ToString(value));
                foreach (SPFieldLookupValue lookup in values) _itemIds.Add(lookup.LookupId);
            }
        }
    }

    /// <summary>
    /// The state of a two-list picker whose lists and buttons are named by id: the candidates and the
    /// chosen items, written to hidden inputs for groupeditempicker.js, and the chosen items it posts
    /// back in the input named by the picker. Tokens are joined by "|t", with "|" doubled inside one.
    /// </summary>
    public class GroupedItemPicker : Control, IPostBackDataHandler
    {
        private readonly List<string[]> _candidates = new List<string[]>();
        private readonly List<string[]> _selected = new List<string[]>();

        public string CandidateControlId { get; set; }
        public string ResultControlId { get; set; }
        public string AddButtonId { get; set; }
        public string RemoveButtonId { get; set; }

        public void AddItem(string key, string text, string description, string group) { _candidates.Add(new[] { key, text, description, group }); }

        public void AddSelectedItem(string key, string text)
        {
            if (!SelectedIds.Contains(key)) _selected.Add(new[] { key, text });
        }

        public void Clear() { _candidates.Clear(); _selected.Clear(); }

        public IList SelectedIds { get { return _selected.ConvertAll(s => s[0]); } }

        internal string SelectedText(string key) { return _selected.Find(s => s[0] == key)[1]; }

        private static string Join(IEnumerable<string[]> rows)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string[] row in rows)
                foreach (string token in row) sb.Append(sb.Length == 0 ? "" : "|t").Append(token.Replace("|", "||"));
            return sb.ToString();
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            _selected.Clear();
            string value = postCollection[UniqueID];
            if (string.IsNullOrEmpty(value)) return false;
            List<string> tokens = SPFieldMultiChoiceValue.SplitEscaped(value, '|', 't');
            for (int i = 0; i + 1 < tokens.Count; i += 2) AddSelectedItem(tokens[i], tokens[i + 1]);
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent() { }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ScriptLink.Register(Page, "groupeditempicker.js", false);
            string obj = ClientID + "_m";
            Control candidate = NamingContainer.FindControl(CandidateControlId), result = NamingContainer.FindControl(ResultControlId);
            HtmlButton add = (HtmlButton)NamingContainer.FindControl(AddButtonId), remove = (HtmlButton)NamingContainer.FindControl(RemoveButtonId);
            add.Attributes["onclick"] = "GipAddSelectedItems(" + obj + "); return false";
            remove.Attributes["onclick"] = "GipRemoveSelectedItems(" + obj + "); return false";
            Page.ClientScript.RegisterStartupScript(typeof(GroupedItemPicker), ClientID, "var " + obj + " = {}; GipInitializeGroup(" + obj + ",\"\",\"" + candidate.ClientID + "\",\"" + result.ClientID
                + "\",\"\",\"" + add.ClientID + "\",\"" + remove.ClientID + "\",\"" + ClientID + "_data\",\"" + ClientID + "_initial\",\"" + ClientID + "\",0,true,false);", true);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            string[][] inputs = { new[] { ClientID, UniqueID, Join(_selected) }, new[] { ClientID + "_data", UniqueID + "$data", Join(_candidates) }, new[] { ClientID + "_initial", UniqueID + "$initial", Join(_selected) } };
            foreach (string[] input in inputs)
                writer.Write("<input type=\"hidden\" id=\"" + input[0] + "\" name=\"" + input[1] + "\" value=\"" + HttpUtility.HtmlAttributeEncode(input[2]) + "\" />");
        }
    }
}
