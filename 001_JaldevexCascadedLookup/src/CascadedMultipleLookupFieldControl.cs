/*
 * Shows and validates a multi-value cascaded lookup as a grouped picker inside an AJAX update
 * panel, and returns the choices as an SPFieldLookupValueCollection. Outside display mode,
 * CreateChildControls builds the update panel, the content panel and the picker. OnPreRender calls
 * EnsureUpdateDataSource, which refreshes the cascaded filter value and reloads the field's data;
 * UpdatePicker then refills the choices and marks the selected IDs. Selected IDs come from the
 * posted picker on a postback and from the initial value otherwise. They are cached in _itemIDs
 * until the Value setter clears them, and OnItemAdded appends newly added items to them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using Jaldevex.Common;

namespace Jaldevex.CascadedLookup
{
    public class CascadedMultipleLookupFieldControl : LookupField, ICascadedLookup, ICascadedLookupItemsAdding
    {
        private AddNewButtonImpl _addNewButtonImpl;
        /// <summary>
        /// Set once the data has been loaded. The Value setter rebuilds the picker only after this,
        /// since before it the picker has no choices.
        /// </summary>
        private bool _dataSourceUpdated;

        /// <summary>
        /// Cached selection. Null means the next read takes it from the posted picker or from the
        /// initial value.
        /// </summary>
        private List<string> _itemIDs;
        private CascadedLookupUpdateContent _panelContent;
        private CommonGroupedItemPicker _picker;

        // This flag is to distinguish when the value is not set or is null.
        private bool m_hasValueSet;
        /// <summary>
        /// IDs parsed from m_value. They are cleared whenever m_value is replaced.
        /// </summary>
        private List<string> m_ids;

        /// <summary>
        /// The value given to the control. Value returns it only when no picker was created, as in
        /// display mode.
        /// </summary>
        private object m_value;

        public CascadedMultipleLookupFieldControl()
        {
            _addNewButtonImpl = new AddNewButtonImpl(this);
        }

        internal AddNewButtonImpl AddNewButtonImpl
        {
            get { return _addNewButtonImpl; }
        }

        string ICascadedLookup.ParentLookupFieldName
        {
            get { return ((CascadedLookupField)Field).CascadedLookupParentColumnName; }
        }

        string ICascadedLookupItemsAdding.EventTarget
        {
            get
            {
                // Child controls must exist before the panel is read. The result is empty when no
                // panel was created.
                EnsureChildControls();
                return _panelContent == null ? "" : _panelContent.UniqueID;
            }
        }

        private DataView DataSource
        {
            get
            {
                CascadedLookupField fieldLookup = (CascadedLookupField)this.Field;
                DataView data = fieldLookup.DataSource;
                // Each read hands the add-new helper the URL the field last recorded in
                // GetFilterQuery, which is empty before that.
                _addNewButtonImpl.UpdateLinkNewFormUrl(fieldLookup._sourceListNewFormURL);
                return data;
            }
        }

        protected override string DefaultTemplateName
        {
            get { return ""; }
        }

        public override object ItemFieldValue
        {
            get
            {
                object fieldValue = base.ItemFieldValue;
                // Only on the first load of a new form does the field's default, with duplicate
                // texts removed, replace the base value.
                if (ControlMode == SPControlMode.New && !Page.IsPostBack)
                {
                    fieldValue = ((CascadedLookupField)Field).GetDefaultFieldValueTyped();
                }
                return fieldValue;
            }
            set { base.ItemFieldValue = value; }
        }

        private List<string> SelectedItemIDs
        {
            get
            {
                if (_itemIDs == null)
                {
                    // In this case we have to check current post value.
                    _itemIDs = Page.IsPostBack
                                   ? _picker.SelectedIds
                                   : GetInitSelectedItemIds();
                }

                return _itemIDs;
            }
        }

        public override object Value
        {
            get
            {
                EnsureChildControls();

                // Without a picker, the stored value is returned as it was set.
                if (_picker != null)
                {
                    SPFieldLookupValueCollection values = new SPFieldLookupValueCollection();
                    TryCatch.Run(() =>
                    {
                        // Loads the choices first so FindByKey can check each posted ID against
                        // them.
                        EnsureUpdateDataSource(false);
                        string[] tokens = _picker.SelectedTokens;
                        // Tokens alternate between ID and text; for example,
                        // ["3","Red","7","Blue"] gives 3;#Red and 7;#Blue. An ID missing from the
                        // current choices, such as one removed by a changed parent, is dropped.
                        for (int i = 0; i < tokens.Length; i += 2)
                        {
                            // Append the selected value to the list of values
                            string lookupId = tokens[i];
                            if (_picker.FindByKey(lookupId) != null)
                            {
                                string lookupValue = tokens[i + 1];
                                SPFieldLookupValue value = new SPFieldLookupValue(lookupId + ";#" + lookupValue);
                                values.Add(value);
                            }
                        }
                    });
                    return values;
                }
                
                return m_value;
            }
            set
            {
                // Clearing the flag makes the next SetFieldControlValue apply even when the same
                // object is passed. The cached IDs are dropped, so the next read takes them from
                // the new value (on a postback, from the picker's posted choice), and a picker
                // already filled is rebuilt with them.
                m_hasValueSet = false;
                m_value = value;
                m_ids = null;
                _itemIDs = null;
                if (_dataSourceUpdated)
                {
                    UpdatePicker();
                }
            }
        }

        internal IComparer<CommonPickerItem> ValueComparer
        {
            get
            {
                // With PrependId, items sort numerically by ID. For an integer or counter lookup
                // column, they sort by their text read as a number. Otherwise the result stays
                // null and the picker keeps its own order. An ArgumentException while reading the
                // column also leaves null.
                IComparer<CommonPickerItem> result = null;
                CascadedLookupField cascadedLookupField = (CascadedLookupField)Field;
                CommonLookupField.OpenLookupWeb(cascadedLookupField, delegate(SPWeb lookupWeb, SPList lookupList, SPField lookupField)
                {
                    try
                    {
                        Type fieldType = lookupField.FieldValueType;

                        // if pre-pending is used, we compare the lookup IDs
                        if (cascadedLookupField.PrependId)
                        {
                            result = new IdChoiceComparer();
                        }
                        else
                        {
                            // if the type is numeric, we need to compare the numbers
                            if (fieldType == typeof(int) || lookupField.Type == SPFieldType.Counter)
                            {
                                result = new TextAsNumberChoiceComparer();
                            }
                            else
                            {
                                result = null;
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                });
                return result;
            }
        }

        #region ICascadedLookup

        void ICascadedLookup.RefreshChildCascadedLookups(bool includeSibling)
        {
            EnsureChildControls();
            // Does nothing when no panel was created, as in display mode.
            if (_panelContent != null)
            {
                _panelContent.RefreshChildCascadedLookups(includeSibling);
            }
        }

        void ICascadedLookup.RefreshParentCascadedLookup(bool handler)
        {
            EnsureChildControls();
            if (_panelContent != null)
            {
                _panelContent.RefreshParentCascadedLookup(handler);
            }
        }

        void ICascadedLookupItemsAdding.OnItemAdded(SPListItem item)
        {
            // The new item's ID joins the cached selection and the picker is rebuilt, so the item
            // shows as selected when the current data contains it.
            List<string> ids = SelectedItemIDs;
            if (ids != null)
            {
                ids.Add(ConvertUtility.ConvertIntegerToString(item.ID));
                UpdatePicker();
            }
        }

        #endregion ICascadedLookup

        private void BaseRender(HtmlTextWriter writer)
        {
            // Passes base.Render to the helper so the add-new output wraps the lookup's own
            // rendering.
            _addNewButtonImpl.Render(writer, base.Render);
        }

        protected override void CreateChildControls()
        {
            TryCatch.Run(delegate
            {
                // Create the picker control
                if (ControlMode != SPControlMode.Display)
                {
                    // An UpdatePanel needs a ScriptManager on the page.
                    CascadedLookupHelper.EnsureScriptManager(this);

                    // Create the update panel and panel content
                    UpdatePanel panelUpdate = new UpdatePanel() { ID = "_Update" };
                    Controls.Add(panelUpdate);
                    _panelContent = new CascadedLookupUpdateContent(this, panelUpdate);
                    _panelContent.ID = "_Content";
                    // The picker sits inside the content panel inside the update panel, so partial
                    // postbacks re-render only this part.
                    panelUpdate.ContentTemplateContainer.Controls.Add(_panelContent);

                    // Create picker (we must use the new picker control and create manually instead of using the old one)
                    _picker = new CommonGroupedItemPicker();
                    _picker.ID = "Picker";
                    // The comparer is set before any choice is added.
                    IComparer<CommonPickerItem> comparer = ValueComparer;
                    if (comparer != null)
                    {
                        _picker.Comparer = comparer;
                    }
                    _panelContent.Controls.Add(_picker);
                }
            });
            // The base controls are created after the picker, and the add-new button last.
            base.CreateChildControls();
            _addNewButtonImpl.CreateChildControls();
        }

        public void EnsureUpdateDataSource(bool force)
        {
            // force reloads even when the data is already loaded.
            if (!_dataSourceUpdated || force)
            {
                UpdateDataSource();
                _dataSourceUpdated = true;
            }
        }

        public override void Focus()
        {
            _picker.Focus();
        }

        private List<string> GetInitSelectedItemIds()
        {
            if (m_ids == null)
            {
                // A string such as "1;#xxxx;#2;#yyyy" gives the IDs "1" and "2". An unparsable
                // string gives no IDs, null gives none, and any other type throws
                // ArgumentException.
                m_ids = new List<string>();
                SPFieldLookupValueCollection values;
                if (m_value != null)
                {
                    if (m_value is SPFieldLookupValueCollection)
                    {
                        values = (SPFieldLookupValueCollection)m_value;
                    }
                    else if (m_value is string)
                    {
                        // If the init value is a string, like 1;#xxxx;#2;#yyyy.
                        // This usually comes from wiki field like [[StringValue(Field)]]
                        try
                        {
                            values = new SPFieldLookupValueCollection((string)m_value);
                        }
                        catch (ArgumentException)
                        {
                            values = new SPFieldLookupValueCollection();
                        }
                    }
                    else
                    {
                        throw new ArgumentException();
                    }
                }
                else
                {
                    values = new SPFieldLookupValueCollection();
                }
                foreach (SPFieldLookupValue value in values)
                {
                    m_ids.Add(ConvertUtility.ConvertIntegerToString(value.LookupId));
                }
            }
            return m_ids;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _addNewButtonImpl.OnLoad();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            TryCatch.Run(delegate
            {
                // Only the new and edit modes load data and emit scripts.
                if (ControlMode == SPControlMode.New || ControlMode == SPControlMode.Edit)
                {
                    // Update the field value and picker control
                    EnsureUpdateDataSource(false);

                    // Build scripts
                    ScriptControl.BuildScripts(this, _panelContent);
                }
            });
        }

        /// <summary>
        /// Among choices with the same display name, one stays enabled. The first one seen is kept
        /// unless a later one is selected, which then takes over. For example, with choices 2 "Red"
        /// and 5 "Red" and selection [5], choice 2 is disabled and 5 is enabled. With an empty
        /// selection, 2 stays enabled and 5 is disabled.
        /// </summary>
        private void RemoveDuplicatedItems(List<string> listSelIDs)
        {
            Hashtable dict = new Hashtable();
            List<CommonPickerItem> choices = _picker.Choices;
            for (int i = 0; i < choices.Count; i++)
            {
                CommonPickerItem item = choices[i];
                string name = item.Name;
                string id = item.Id;
                if (dict[name] == null)
                {
                    dict[name] = item;
                    item.Enabled = true;
                }
                else
                {
                    // only compare text for chk existing values
                    if (listSelIDs != null && listSelIDs.Contains(id))
                    {
                        CommonPickerItem itemMatchingText = (CommonPickerItem)dict[name];
                        itemMatchingText.Enabled = false;
                        dict[name] = item;
                        item.Enabled = true;
                    }
                    else
                    {
                        item.Enabled = false;
                    }
                }
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            TryCatch.Run(delegate
            {
                string afterUrl = SPHttpUtility.UrlKeyValueEncode(SPContext.Current.Web.Site.MakeFullUrl(Page.Request.RawUrl));
                BaseRender(writer);
            });
        }

        private void SetFieldControlValue(object value)
        {
            // Applies when the reference differs or the flag was cleared by the Value setter.
            // Clearing m_ids makes the initial IDs be parsed again from the new value.
            if (m_value != value || !m_hasValueSet)
            {
                m_value = value;
                m_hasValueSet = true;
                m_ids = null;
                UpdatePicker();
            }
        }

        private void UpdateDataSource()
        {
            // The cascaded filter value is refreshed before the field reloads its data, and the
            // picker is rebuilt from that data afterwards.
            CascadedLookupHelper.RefreshCascadedFilterLookupValue(this);
            ((CascadedLookupField)Field).UpdateDataSource();
            UpdatePicker();
        }

        private void UpdatePicker()
        {
            TryCatch.Run(delegate
            {
                CommonLookupField fieldLookup = (CommonLookupField)Field;
                // Reading DataSource also updates the add-new link URL.
                DataView data = DataSource;
                if (_picker != null)
                {
                    if (data != null)
                    {
                        // drop all items
                        _picker.Clear();

                        Dictionary<string, string> listTexts = new Dictionary<string, string>();

                        // Add items
                        IEnumerator iterator = data.GetEnumerator();
                        List<string> listSelIDs = SelectedItemIDs;
                        while (iterator.MoveNext())
                        {
                            DataRowView row = (DataRowView)iterator.Current;
                            // ValueField must hold an int and TextField a string, or the casts
                            // throw.
                            int valueField = (int)row["ValueField"];
                            string id = ConvertUtility.ConvertIntegerToString(valueField);
                            string name = (string)row["TextField"];

                            // Do not add when the name is empty due to security trim
                            if (!String.IsNullOrEmpty(name))
                            {
                                if (fieldLookup.PrependId)
                                {
                                    // Formats the name with the "PrependIdFormat" resource string,
                                    // using the ID and the name.
                                    name = SPResource.GetString("PrependIdFormat", id, name);
                                }

                                _picker.AddChoice(id, name, " ", " ");

                                // Add text info
                                if (listSelIDs.Contains(id))
                                {
                                    listTexts[id] = name;
                                }
                            }
                        }

                        // Add selected items
                        for (int i = 0; i < listSelIDs.Count; i++)
                        {
                            string id = listSelIDs[i];
                            if (listTexts.ContainsKey(id))
                            {
                                _picker.AddSelectedItem(id, listTexts[id]);
                            }
                        }

                        // final check
                        RemoveDuplicatedItems(listSelIDs);
                    }
                }
            });
        }

        public override void Validate()
        {
            if (ControlMode != SPControlMode.Display && IsValid)
            {
                base.Validate();
                // A required field with no selected item fails.
                if (Field.Required && (((SPFieldLookupValueCollection)Value).Count == 0))
                {
                    ErrorMessage = SPResource.GetString("MissingRequiredField");
                    IsValid = false;
                }
                else
                {
                    // In a document library without unlimited length, the collection's string form
                    // is limited to 255 characters; for example, "3;#Red;#7;#Blue" counts as 15.
                    if (List.BaseType == SPBaseType.DocumentLibrary)
                    {
                        SPFieldLookup lookupField = Field as SPFieldLookup;
                        if (lookupField != null && !lookupField.UnlimitedLengthInDocumentLibrary)
                        {
                            if (Value != null && ((Value.ToString()).Length > 255))
                            {
                                ErrorMessage = SPResource.GetString("InputLengthGreaterThanMaxLength", 255L);
                                IsValid = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sorts by ID as integers, so "9" comes before "10". Each ID must parse as an int.
        /// </summary>
        internal class IdChoiceComparer : IComparer<CommonPickerItem>
        {
            public int Compare(CommonPickerItem o1, CommonPickerItem o2)
            {
                string id1 = o1.Id;
                string id2 = o2.Id;

                int number1 = int.Parse(id1, CultureInfo.InvariantCulture);
                int number2 = int.Parse(id2, CultureInfo.InvariantCulture);

                return number1.CompareTo(number2);
            }
        }

        /// <summary>
        /// Compares two CommonPickerItems using their Name properties as numerals.
        /// </summary>
        internal class TextAsNumberChoiceComparer : IComparer<CommonPickerItem>
        {
            /// <summary>
            /// Each name must be integer text such as "42"; other text makes int.Parse throw.
            /// </summary>
            public int Compare(CommonPickerItem o1, CommonPickerItem o2)
            {
                string text1 = o1.Name;
                string text2 = o2.Name;

                int number1 = int.Parse(text1, CultureInfo.InvariantCulture);
                int number2 = int.Parse(text2, CultureInfo.InvariantCulture);

                return number1.CompareTo(number2);
            }
        }
    }
}
