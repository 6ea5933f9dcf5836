/*
 * Serves as the shared base of a SharePoint lookup column's field-editor user control. Derived
 * classes supply the concrete form controls, strings and helpers through abstract members, and
 * this class fills those controls from the field and its target list, then writes the form back
 * into the field. SharePoint drives it through IFieldEditor: InitializeWithField loads the field
 * (null for a new one) and first-request values, OnPreRender toggles sections and fills the fields
 * picker, and OnSaveChange copies the form into the field's properties through its Helper. It also
 * keeps dependent lookups, which are read-only lookup columns linked to a primary lookup by
 * PrimaryFieldId, in step with the editor's checkbox list. For a new field, the chosen dependent
 * columns are serialized into the AddDependentColumnsData property, which
 * CreateDependentLookupsOnFieldAdded reads back to create them.
 */
namespace Jaldevex.Common
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Data;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    public abstract class CommonLookupFieldEditor : UserControl, IFieldEditor
    {
        /// <summary>
        /// Set by ClearPickerSelectedItems; while true, FillFieldsPicker also registers a startup
        /// script that blanks the picker's client-side value.
        /// </summary>
        private bool _clearPickerSelectedItems;
        /// <summary>
        /// Cache for CurrentContentType; only meaningful once _contentTypeFetched is true, because
        /// a null result is cached too.
        /// </summary>
        private SPContentType _contentType;
        private bool _contentTypeFetched;
        /// <summary>
        /// The field being edited, assigned in InitializeWithField; null while a new column is
        /// being created.
        /// </summary>
        protected CommonLookupField LookupField;
        /// <summary>
        /// Child editor created in OnInit by LoadLookupRelationshipsEditor and added to Controls in
        /// InitializeWithField, so it exists before the field is known.
        /// </summary>
        protected CommonLookupRelationshipsEditor LookupRelationshipsEditor;
        /// <summary>
        /// Initialized to true; when set, FillFieldsPicker marks the fields stored in
        /// ShowFieldsInPicker as already selected in the picker.
        /// </summary>
        private bool _setInitialPickerSelectedItems = true;

        protected CommonLookupFieldEditor()
        {
        }

        /// <summary>
        /// Returns the helper given to the ConvertFieldFormSection that InitializeWithField adds on
        /// every request.
        /// </summary>
        protected abstract CommonLookupConvertFieldHelper CreateLookupConverterFieldHelper(CommonLookupField field, SPList list);

        /// <summary>
        /// Called from OnPreRender only when the picker dialog is supported and its checkbox is
        /// checked; implementations are expected to reach the FillFieldsPicker(webId, listId)
        /// overload with their current target.
        /// </summary>
        protected abstract void FillFieldsPicker();

        /// <summary>
        /// Called once in OnInit; the result is later added to Controls and initialized in
        /// InitializeRelationshipsEditorWithField.
        /// </summary>
        protected abstract CommonLookupRelationshipsEditor LoadLookupRelationshipsEditor();

        /// <summary>
        /// Sorting overload: the items are ordered by Text before they are added.
        /// </summary>
        protected void AddItemToDropDown(ListControl ddlList, List<ListItem> items, string value)
        {
            this.AddItemToDropDown(ddlList, items, value, true);
        }

        /// <summary>
        /// Appends items to whatever ddlList already holds, so callers clear the list first. For a
        /// single-select list it selects the item whose value equals value, or index 0 when value
        /// is empty or not found; for example, items "B" (2) and "A" (1) with value "9" are sorted
        /// to A, B and A is selected. Selection in a CheckBoxList is left untouched, and nothing
        /// happens when items is empty.
        /// </summary>
        protected void AddItemToDropDown(ListControl ddlList, List<ListItem> items, string value, bool sort)
        {
            if (items.Count > 0)
            {
                if (sort)
                {
                    items.Sort((item1, item2) => item1.Text.CompareTo(item2.Text));
                }
                ddlList.Items.AddRange(items.ToArray());
                ListItem selectedItem = null;
                if (!string.IsNullOrEmpty(value))
                {
                    selectedItem = ddlList.Items.FindByValue(value);
                }
                // CheckBoxList is multi-select, so setting SelectedIndex would tick exactly one
                // box; its selection is handled by SetSelectedDependentLookups instead.
                if (!(ddlList is CheckBoxList))
                {
                    ddlList.SelectedIndex = (selectedItem != null) ? ddlList.Items.IndexOf(selectedItem) : 0;
                }
            }
        }

        /// <summary>
        /// Decides which columns of the target list can be offered as extra display columns in the
        /// picker dialog. It is looser than CanFieldBeLookupTarget: File and any non-special type
        /// are allowed, while hidden fields and the "_Hidden" group are always excluded.
        /// </summary>
        private bool CanBeDisplayedInPickerDialog(SPField field)
        {
            // The negated inequality means a field whose Group is exactly "_Hidden" is rejected.
            if ((field == null) || field.Hidden || !(field.Group != "_Hidden"))
            {
                return false;
            }
            switch (field.Type)
            {
                case SPFieldType.Calculated:
                    // A calculated column qualifies only when its result is text.
                    return (((SPFieldCalculated)field).OutputType == SPFieldType.Text);

                case SPFieldType.File:
                    return true;

                case SPFieldType.Attachments:
                    return false;

                case SPFieldType.Computed:
                    // Computed columns qualify only when SharePoint marks them as usable in
                    // lookups.
                    return ((SPFieldComputed)field).EnableLookup;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Overload that never admits fields from the "_Hidden" group.
        /// </summary>
        protected bool CanFieldBeLookupTarget(SPField field)
        {
            return this.CanFieldBeLookupTarget(field, false);
        }

        /// <summary>
        /// Lists the field types a lookup can point at: Text, DateTime, Counter, Number,
        /// text-valued Calculated, and lookup-enabled Computed. The "_Hidden" group is allowed only
        /// when includeHiddenGroup is true; a field with Hidden set is refused either way, as are
        /// null and any other type.
        /// </summary>
        protected bool CanFieldBeLookupTarget(SPField field, bool includeHiddenGroup)
        {
            if ((field != null) && (!field.Hidden && (field.Group != "_Hidden" || includeHiddenGroup)))
            {
                switch (field.Type)
                {
                    case SPFieldType.Text:
                    case SPFieldType.DateTime:
                    case SPFieldType.Counter:
                    case SPFieldType.Number:
                        return true;

                    case SPFieldType.Calculated:
                        return (((SPFieldCalculated)field).OutputType == SPFieldType.Text);

                    case SPFieldType.Computed:
                        return ((SPFieldComputed)field).EnableLookup;
                }
            }
            return false;
        }

        /// <summary>
        /// The flag is not reset by any code in this class, so once set, every later
        /// FillFieldsPicker call on this instance blanks the client value.
        /// </summary>
        protected void ClearPickerSelectedItems()
        {
            this._clearPickerSelectedItems = true;
        }

        /// <summary>
        /// Creates one read-only dependent lookup in the current list for each key of
        /// htSelectedItems. Keys are internal names of target-list columns and values are their
        /// display titles. Each new column copies the primary's target list, web, multi-value and
        /// unlimited-length settings and records the primary's Id in PrimaryFieldId, which is how
        /// GetDependentLookupShowFields later finds it. A dependent field cannot itself serve as
        /// primary.
        /// </summary>
        internal static void CreateDependentLookups(SPFieldLookup spPrimaryField, NameValueCollection htSelectedItems, bool bAddToDefaultView)
        {
            if ((spPrimaryField == null) || (htSelectedItems == null))
            {
                throw new ArgumentNullException();
            }
            if (spPrimaryField.IsDependentLookup)
            {
                throw new SPException(SPResource.GetString("InvalidPrimaryLookup", new object[0]));
            }
            SPContext current = SPContext.Current;
            SPList list = current.List;
            SPWeb web = current.Web;
            int maxTitleLength = 0xff;
            SPAddFieldOptions addFieldOptions = 0;
            // Content-type placement: surveys and lists with content types enabled add the column
            // to no content type, other lists add it to the default content type.
            if (list != null)
            {
                bool isNotSurvey = list.BaseTemplate != SPListTemplateType.Survey;
                if (!isNotSurvey)
                {
                    addFieldOptions = SPAddFieldOptions.AddToNoContentType;
                }
                else if (!list.ContentTypesEnabled)
                {
                    addFieldOptions = SPAddFieldOptions.AddToDefaultContentType;
                }
                else
                {
                    addFieldOptions = SPAddFieldOptions.AddToNoContentType;
                }
            }
            foreach (string sourceFieldName in htSelectedItems.AllKeys)
            {
                string sourceTitle = htSelectedItems.Get(sourceFieldName);
                // Titles can arrive HTML-encoded from the form's ListItem text, so they are
                // decoded before they become part of a column name.
                if (!string.IsNullOrEmpty(sourceTitle))
                {
                    sourceTitle = SPHttpUtility.HtmlDecode(sourceTitle, true);
                }
                // The new title is the primary's title, a localized separator and the source
                // column title. When the result is longer than 255 characters, it is cut to the
                // first 255; for example, a 300-character result keeps characters 0 to 254.
                string columnTitle = spPrimaryField.Title + ResourceUtility.GetResourceString("fldedit_dependentcolumns_nameprefix", new object[0]) + sourceTitle;
                if (columnTitle.Length > maxTitleLength)
                {
                    columnTitle = columnTitle.Substring(0, maxTitleLength);
                }
                // CreateNewField only builds an in-memory field; it is used as a schema template,
                // and the real column is added from its SchemaXml below.
                SPFieldLookup dependentField = (SPFieldLookup)list.Fields.CreateNewField(SPFieldType.Lookup.ToString(), columnTitle);
                if (dependentField == null)
                {
                    throw new SPException(SPResource.GetString("CannotCreateFieldOfGivenType", new object[] { SPFieldType.Lookup.ToString() }));
                }
                dependentField.LookupList = spPrimaryField.LookupList;
                dependentField.LookupWebId = spPrimaryField.LookupWebId;
                dependentField.LookupField = sourceFieldName;
                dependentField.PrimaryFieldId = spPrimaryField.Id.ToString();
                dependentField.ReadOnlyField = true;
                dependentField.AllowMultipleValues = spPrimaryField.AllowMultipleValues;
                dependentField.UnlimitedLengthInDocumentLibrary = spPrimaryField.UnlimitedLengthInDocumentLibrary;
                // Text direction is copied only on right-to-left webs.
                if (web.RegionalSettings.IsRightToLeft)
                {
                    dependentField.Direction = spPrimaryField.Direction;
                }
                if (list != null)
                {
                    list.Fields.AddFieldAsXml(dependentField.SchemaXml, bAddToDefaultView, addFieldOptions);
                }
            }
        }

        /// <summary>
        /// Second half of creating dependent columns for a brand-new lookup: it reads the XML that
        /// IFieldEditor.OnSaveChange stored under AddDependentColumnsData and passes its columns
        /// and AddToDefaultView flag to CreateDependentLookups. An empty property or a payload that
        /// doesn't deserialize does nothing.
        /// </summary>
        internal static void CreateDependentLookupsOnFieldAdded(CommonLookupField lookupField)
        {
            string data = lookupField.Helper.GetPropertyValue("AddDependentColumnsData") as string;
            if (!string.IsNullOrEmpty(data))
            {
                DependentLokupFieldData dependentData = XMLSerializer.Deserialize(data, typeof(DependentLokupFieldData)) as DependentLokupFieldData;
                if (dependentData != null)
                {
                    NameValueCollection htSelectedItems = dependentData.Columns;
                    CreateDependentLookups(lookupField, htSelectedItems, dependentData.AddToDefaultView);
                }
            }
        }

        /// <summary>
        /// Deletes every dependent lookup of a primary field from its parent list. It returns a
        /// newline-separated list of titles of dependents whose deletion threw and that can still
        /// be found, so an empty string means all were removed. For example, two failures give
        /// "A\nB". It returns null, without deleting, when the field is null, is itself dependent,
        /// or has no parent list.
        /// </summary>
        internal static string DeleteDependentLookups(SPFieldLookup spField)
        {
            StringBuilder builder = new StringBuilder();
            bool isFirst = true;
            if ((spField != null) && (!spField.IsDependentLookup && (((SPField)spField).ParentList != null)))
            {
                // ToArray takes a snapshot of the names, so deleting columns does not change the
                // sequence being enumerated.
                foreach (string internalName in spField.GetDependentLookupInternalNames().ToArray())
                {
                    try
                    {
                        ((SPField)spField).ParentList.Fields.Delete(internalName);
                        continue;
                    }
                    catch (Exception)
                    {
                        // After a failed delete, the column is looked up again; one that can no
                        // longer be found is not reported.
                        SPField fieldByInternalName = Utility.GetFieldByInternalName(((SPField)spField).ParentList.Fields, internalName);
                        if (fieldByInternalName != null)
                        {
                            // isFirst keeps the first title free of a leading newline.
                            if (isFirst)
                            {
                                isFirst = false;
                                builder.Append(fieldByInternalName.Title);
                                continue;
                            }
                            builder.Append("\n" + fieldByInternalName.Title);
                        }
                        continue;
                    }
                }
                return builder.ToString();
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the picker's candidate list from the columns of the list selectedListId in the
        /// web webId that pass CanBeDisplayedInPickerDialog. When _setInitialPickerSelectedItems is
        /// set, it also preselects the columns saved in ShowFieldsInPicker. Nothing is loaded when
        /// either id is empty, and both ids must be GUID strings, or the Guid constructor throws.
        /// The web is opened in a using block, so it is disposed once the picker is filled.
        /// </summary>
        protected void FillFieldsPicker(string webId, string selectedListId)
        {
            if (this.SupporPickerDialog)
            {
                this.PickerShowFieldsPickerControl.Clear();
                if (this._clearPickerSelectedItems)
                {
                    // Registered under the picker's ClientID as key, so it is emitted at most once
                    // per page for that picker.
                    this.Page.ClientScript.RegisterStartupScript(typeof(CommonLookupEntityEditor), this.PickerShowFieldsPickerControl.ClientID, string.Format("document.getElementById('{0}').value='';", this.PickerShowFieldsPickerControl.ClientID), true);
                }
                if (!(string.IsNullOrEmpty(webId) || string.IsNullOrEmpty(selectedListId)))
                {
                    using (SPWeb web = SPContext.Current.Site.OpenWeb(new Guid(webId)))
                    {
                        SPList list = web.Lists[new Guid(selectedListId)];
                        SPFieldCollection fields = list.Fields;
                        Utility.GoToAllFields(fields, delegate (SPField field) {
                            if (this.CanBeDisplayedInPickerDialog(field))
                            {
                                this.PickerShowFieldsPickerControl.AddItem(field.InternalName, field.Title + " " + field.AuthoringInfo, "", "");
                            }
                        });
                        // Saved names that no longer exist in the target list are skipped rather
                        // than added as selected items.
                        if (this._setInitialPickerSelectedItems)
                        {
                            List<string> showFieldsInPicker = this.ShowFieldsInPicker;
                            if ((showFieldsInPicker != null) && (0 < showFieldsInPicker.Count))
                            {
                                for (int i = 0; i < showFieldsInPicker.Count; i++)
                                {
                                    string internalName = showFieldsInPicker[i];
                                    SPField fieldByInternalName = Utility.GetFieldByInternalName(fields, internalName);
                                    if (fieldByInternalName != null)
                                    {
                                        this.PickerShowFieldsPickerControl.AddSelectedItem(internalName, fieldByInternalName.Title + " " + fieldByInternalName.AuthoringInfo);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Default of empty means "current web"; InitializeRelationshipsEditorWithField treats an
        /// empty id as not hidden.
        /// </summary>
        protected virtual string GetCurrentLookupWebID()
        {
            return "";
        }

        /// <summary>
        /// Collects the LookupField (target column internal name) of every dependent lookup in list
        /// whose PrimaryFieldId parses as a GUID equal to fieldLookup.Id. The result feeds
        /// SetSelectedDependentLookups so the checkbox list reflects the dependents that already
        /// exist. It throws ArgumentNullException for a null field and also for a field that is
        /// itself dependent.
        /// </summary>
        internal static List<string> GetDependentLookupShowFields(SPFieldLookup fieldLookup, SPList list)
        {
            if ((fieldLookup == null) || fieldLookup.IsDependentLookup)
            {
                throw new ArgumentNullException();
            }
            List<string> showFieldNames = new List<string>();
            foreach (SPField field in list.Fields)
            {
                SPFieldLookup lookup = field as SPFieldLookup;
                if (((lookup != null) && lookup.IsDependentLookup) && (ConvertUtility.IsGuid(lookup.PrimaryFieldId) && (new Guid(lookup.PrimaryFieldId) == fieldLookup.Id)))
                {
                    showFieldNames.Add(lookup.LookupField);
                }
            }
            return showFieldNames;
        }

        /// <summary>
        /// Builds a collection from the ticked dependent-column checkboxes, keyed by target
        /// internal name with the display text as value, in the shape CreateDependentLookups and
        /// UpdateDependentLookups expect.
        /// </summary>
        internal NameValueCollection GetSelectedDependentLookupNames()
        {
            NameValueCollection values = new NameValueCollection();
            foreach (ListItem item in this.CheckListDependentLookupFieldsControl.Items)
            {
                if (item.Selected)
                {
                    values.Add(item.Value, item.Text);
                }
            }
            return values;
        }

        /// <summary>
        /// Shows the document filtering sections only for document libraries and fills the folder
        /// dropdown with every folder path under the root. A folderId of zero or less selects
        /// nothing explicit, so AddItemToDropDown falls back to the first folder; for example,
        /// folderId 12 selects the folder whose item ID is "12".
        /// </summary>
        protected void InitializeDocumentFilteringSection(SPList targetList, int folderId)
        {
            bool isDocumentLibrary = (targetList != null) && (targetList.BaseType == SPBaseType.DocumentLibrary);
            this.FormDocumentItemTypesControl.Visible = isDocumentLibrary;
            this.FormFilterBySubFolderControl.Visible = isDocumentLibrary;
            this.DropDownFoldersControl.Items.Clear();
            if (isDocumentLibrary)
            {
                List<ListItem> listFolders = new List<ListItem>();
                this.ProcessFolders(targetList.RootFolder, listFolders, "");
                string selectedFolder = (0 < folderId) ? folderId.ToString() : "";
                this.AddItemToDropDown(this.DropDownFoldersControl, listFolders, selectedFolder);
            }
        }

        /// <summary>
        /// Recomputes hidden state only when the target web changed. The relationships editor is
        /// hidden when a lookup web id is set and differs from the current web, so a cross-web
        /// lookup does not offer relationships. It then re-initializes with the multi-value
        /// checkbox's ClientID so the client script can react to that box.
        /// </summary>
        protected virtual void InitializeRelationshipsEditorWithField(bool bTargetListChanged, bool bTargetWebChanged)
        {
            TryCatch.Run(delegate {
                if (bTargetWebChanged)
                {
                    string currentLookupWebID = this.GetCurrentLookupWebID();
                    SPWeb current = SPContext.Current.Web;
                    // The id must be a GUID string whenever it is not empty, or the Guid
                    // constructor throws.
                    this.LookupRelationshipsEditor.IsHidden = !string.IsNullOrEmpty(currentLookupWebID) && !current.ID.Equals(new Guid(currentLookupWebID));
                }
                this.LookupRelationshipsEditor.InitializeWithField(this.LookupField, this.CheckAllowMultiValueControl.ClientID, bTargetListChanged);
            });
        }

        /// <summary>
        /// Runs on every request. It stores the field and adds the relationships editor and a
        /// conversion section to Controls each time, since dynamically added controls must be
        /// recreated per request. Form values are filled from the field only on the first request;
        /// on postbacks the posted values stay. A null fieldLookup means a new column and selects
        /// defaults: DEFAULT_DOCUMENTVIEWMODE, DatabaseMode.ReadOnly, no sub-folder filter and no
        /// item editing.
        /// </summary>
        protected virtual void InitializeWithField(CommonLookupField fieldLookup)
        {
            TryCatch.Run(delegate {
                this.LookupField = fieldLookup;
                base.EnsureChildControls();
                base.Controls.Add(this.LookupRelationshipsEditor);
                SPList list = SPContext.Current.List;
                ConvertFieldFormSection child = new ConvertFieldFormSection(this.CreateLookupConverterFieldHelper(fieldLookup, list));
                base.Controls.Add(child);
                if (!base.IsPostBack)
                {
                    bool isNewField = fieldLookup == null;
                    if (!isNewField)
                    {
                        // Stored in ViewState so FillFieldsPicker can still preselect these
                        // columns on later postbacks.
                        this.ShowFieldsInPicker = fieldLookup.PickerShowFields;
                        this.CheckAllowMultiValueControl.Checked = fieldLookup.AllowMultipleValues;
                        this.CheckUseFilterByViewControl.Checked = fieldLookup.UseFilterByListView;
                        if (this.SupporPickerDialog)
                        {
                            this.CheckUsePickerDialogControl.Checked = fieldLookup.UsePickerDialog;
                        }
                        if (this.TextRowLimitControl != null)
                        {
                            this.TextRowLimitControl.Text = fieldLookup.PickerRowLimit;
                        }
                    }
                    // Length and library warnings apply to the list the column is being added to,
                    // not to the lookup's target list.
                    bool isDocumentLibrary = ((SPContext.Current != null) && (SPContext.Current.List != null)) && (SPContext.Current.List.BaseType == SPBaseType.DocumentLibrary);
                    this.SpanDocLibWarningControl.Visible = isDocumentLibrary;
                    this.SpanLengthWarningControl.Visible = isDocumentLibrary;
                    this.UnlimitedLengthInDocLibControl.Visible = isDocumentLibrary;
                    if (this.SupporPickerDialog)
                    {
                        AttributeCollection attributes = this.ButtonUpControl.Attributes;
                        object[] args = new object[] { "CrossSiteLookup_Up", this.SelectResultControl.ClientID, this.ButtonUpControl.ClientID, this.ButtonDownControl.ClientID, this.PickerShowFieldsPickerControl.ClientID };
                        // Yields a handler such as
                        // CrossSiteLookup_Up('sel','up','down',picker_m);return false; where the
                        // last argument is a client-side variable named after the picker's
                        // ClientID. The return false keeps the button from submitting the form.
                        attributes["onclick"] = string.Format("{0}('{1}','{2}','{3}',{4}_m);return false;", args);
                        AttributeCollection downAttributes = this.ButtonDownControl.Attributes;
                        object[] downArgs = new object[] { "CrossSiteLookup_Down", this.SelectResultControl.ClientID, this.ButtonUpControl.ClientID, this.ButtonDownControl.ClientID, this.PickerShowFieldsPickerControl.ClientID };
                        downAttributes["onclick"] = string.Format("{0}('{1}','{2}','{3}',{4}_m);return false;", downArgs);
                    }
                    this.CheckUseFilterByFoldersControl.Checked = !isNewField && fieldLookup.UseFilterBySubFolder;
                    LookupDocumentViewMode documentViewMode = isNewField ? CommonLookupField.DEFAULT_DOCUMENTVIEWMODE : fieldLookup.DocumentViewMode;
                    DatabaseMode databaseMode = isNewField ? DatabaseMode.ReadOnly : fieldLookup.DatabaseMode;
                    List<ListItem> listItemsSorted = new List<ListItem>();
                    // Item value i is the option's index, and the selection is made with the
                    // enum's integer value. So entry i of STRINGS_DocumentViewModes must describe
                    // LookupDocumentViewMode value i; the same rule holds for
                    // STRINGS_DatabaseModes below.
                    for (int i = 0; i < this.STRINGS_DocumentViewModes.Length; i++)
                    {
                        ListItem item = new ListItem {
                            Text = this.STRINGS_DocumentViewModes[i],
                            Value = i.ToString()
                        };
                        listItemsSorted.Add(item);
                    }
                    this.AddItemToDropDown(this.DocumentRadioItemTypesControl, listItemsSorted, ((int) documentViewMode).ToString(), false);
                    List<ListItem> databaseModeItems = new List<ListItem>();
                    for (int j = 0; j < this.STRINGS_DatabaseModes.Length; j++)
                    {
                        ListItem item = new ListItem {
                            Text = this.STRINGS_DatabaseModes[j],
                            Value = j.ToString()
                        };
                        databaseModeItems.Add(item);
                    }
                    this.AddItemToDropDown(this.DatabaseModeControl, databaseModeItems, ((int) databaseMode).ToString(), false);
                    bool allowItemEditing = !isNewField && fieldLookup.LookupEditItem;
                    if (this.ItemsEditingControl != null)
                    {
                        List<ListItem> itemEditingChoices = new List<ListItem> {
                            new ListItem(this.STRING_AllowItemEditing_None, "0"),
                            new ListItem(this.STRING_AllowItemEditing_Custom, "1")
                        };
                        // Value "1" means item editing is allowed; OnSaveChange reads the same
                        // codes back.
                        this.AddItemToDropDown(this.ItemsEditingControl, itemEditingChoices, allowItemEditing ? "1" : "0", false);
                    }
                    if (this.LookupField != null)
                    {
                        this.TextDefaultValueControl.Text = this.LookupField.DefaultValue;
                    }
                }
                // Runs on postbacks too, with no target change flagged, so the relationships
                // editor is always bound to the current field.
                this.InitializeRelationshipsEditorWithField(false, false);
            });
        }

        /// <summary>
        /// Returns false in all cases, so OnSaveChange always stores CountRelated as false.
        /// </summary>
        private bool IsCountRelated(string lookupColumnId, string lookupListId)
        {
            return false;
        }

        /// <summary>
        /// SharePoint entry point. A field that is not a CommonLookupField is passed on as null and
        /// treated as a new column. On the first request it ticks the dependent-column boxes for
        /// dependents that already exist; this relies on the checkbox list having been filled
        /// during InitializeWithField. The dependent section is shown only when there is a current
        /// list.
        /// </summary>
        void IFieldEditor.InitializeWithField(SPField field)
        {
            TryCatch.Run(delegate {
                CommonLookupField fieldLookup = field as CommonLookupField;
                this.InitializeWithField(fieldLookup);
                SPList list = SPContext.Current.List;
                if (!(this.IsPostBack || (list == null) || (fieldLookup == null)))
                {
                    List<string> showFieldNames = GetDependentLookupShowFields(fieldLookup, list);
                    this.SetSelectedDependentLookups(showFieldNames);
                }
                this.FormLabelDependentLookupFieldsControl.Visible = list != null;
                this.FormLabelDependentLookupFieldsControl.LabelText = ResourceUtility.GetResourceString("fldedit_dependentcolumns", new object[0]);
            });
        }

        /// <summary>
        /// SharePoint entry point for saving. It applies the form through the virtual OnSaveChange,
        /// then handles dependent columns for new fields only; for existing fields OnSaveChange
        /// updates them directly. For a new field with ticked dependents, the selection and the
        /// page's "add to default view" checkbox are serialized into AddDependentColumnsData for
        /// CreateDependentLookupsOnFieldAdded to use.
        /// </summary>
        void IFieldEditor.OnSaveChange(SPField field, bool isNewField)
        {
            TryCatch.Run(delegate {
                CommonLookupField fieldLookup = field as CommonLookupField;
                this.OnSaveChange(fieldLookup, isNewField);
                if (isNewField)
                {
                    NameValueCollection selectedDependentLookupNames = this.GetSelectedDependentLookupNames();
                    if (selectedDependentLookupNames.Count > 0)
                    {
                        DependentLokupFieldData dependentData = new DependentLokupFieldData();
                        // The checkbox is found by a naming-container path built with the page's
                        // IdSeparator; when it is missing, the new columns are not added to the
                        // default view.
                        string id = string.Format("OptionalSettings{0}onetidIOAddToDefView", this.IdSeparator);
                        CheckBox box = this.Parent.FindControl(id) as CheckBox;
                        dependentData.AddToDefaultView = (box != null) && box.Checked;
                        dependentData.Columns = selectedDependentLookupNames;
                        string data = XMLSerializer.Serialize(dependentData, typeof(DependentLokupFieldData));
                        fieldLookup.Helper.SetPropertyValue("AddDependentColumnsData", data, isNewField);
                    }
                }
            });
        }

        /// <summary>
        /// Deletes the dependents of the edited primary lookup. It throws an SPException with the
        /// localized message followed by the titles of the columns that could not be removed, so
        /// the failure is shown instead of silently leaving them behind.
        /// </summary>
        protected virtual void OnDelete(CommonLookupField fieldLookup)
        {
            if ((fieldLookup != null) && !this.LookupField.IsDependentLookup)
            {
                string notDeletedTitles = DeleteDependentLookups(this.LookupField);
                if (!string.IsNullOrEmpty(notDeletedTitles))
                {
                    throw new SPException(SPResource.GetString("DependentLookupsNotDeleted", new object[0]) + "\n" + notDeletedTitles);
                }
            }
        }

        /// <summary>
        /// The relationships editor is created here, before InitializeWithField adds it to
        /// Controls, so it exists early in the page life cycle.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            TryCatch.Run(delegate {
                this.Page.MaintainScrollPositionOnPostBack = true;
                this.LookupRelationshipsEditor = this.LoadLookupRelationshipsEditor();
            });
        }

        /// <summary>
        /// On postback, __EVENTTARGET holds the UniqueID of the control that raised it. When that
        /// is the standard delete button and the form digest validates, the dependent columns are
        /// removed before the field itself is deleted elsewhere.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            TryCatch.Run(delegate {
                if (this.Page.IsPostBack)
                {
                    string eventTarget = this.Page.Request.Form["__EVENTTARGET"];
                    Button control = this.Page.FindControl(eventTarget) as Button;
                    if ((control != null) && ((control.ID == "onetidDeleteItem") && SPUtility.ValidateFormDigest()))
                    {
                        this.OnDelete(this.LookupField);
                    }
                }
            });
        }

        /// <summary>
        /// Visibility is applied here, after postback data and events, so each section reflects the
        /// checkbox states the user just submitted. The picker is refilled only while the picker
        /// dialog is enabled.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            TryCatch.Run(delegate {
                this.Page.ClientScript.RegisterClientScriptResource(typeof(CommonLookupFieldControl), "Jaldevex.Common.lookupeditor.js");
                this.CellListViewFilterControl.Visible = this.CheckUseFilterByViewControl.Checked;
                this.CellSubFoldersFilterControl.Visible = this.CheckUseFilterByFoldersControl.Checked;
                if (this.SupporPickerDialog)
                {
                    this.PickerShowFieldsPickerControl.Visible = this.CheckUsePickerDialogControl.Checked;
                    this.PickerDialogAreaControl.Visible = this.CheckUsePickerDialogControl.Checked;
                    this.TextRowLimitControl.Visible = this.CheckUsePickerDialogControl.Checked;
                    this.LabelRowLimitControl.Visible = this.CheckUsePickerDialogControl.Checked;
                    if (this.CheckUsePickerDialogControl.Checked)
                    {
                        this.FillFieldsPicker();
                    }
                }
            });
        }

        /// <summary>
        /// Copies the form into fieldLookup. Most settings go through Helper.SetPropertyValue with
        /// isNewField, while lookup column, multi-value, unlimited length, CountRelated and default
        /// value are set as field properties. The relationships editor saves its part, and for
        /// existing fields the dependent columns are synced with the same multi-value and length
        /// settings. fieldLookup must not be null here.
        /// </summary>
        protected virtual void OnSaveChange(CommonLookupField fieldLookup, bool isNewField)
        {
            TryCatch.Run(delegate {
                string listViewId;
                string propertyValue;
                string selectedFolder;
                bool lookupEditItem;
                // Empty when view filtering is off or no view is selected.
                listViewId = (!this.CheckUseFilterByViewControl.Checked || (this.DropDownViewControl.SelectedItem == null)) ? "" : this.DropDownViewControl.SelectedValue;
                fieldLookup.Helper.SetPropertyValue(CommonLookupField.PROPERTY_FILTER_LISTVIEW, listViewId, isNewField);
                fieldLookup.Helper.SetPropertyValue(CommonLookupField.PROPERTY_FILTER_USEBYLISTVIEW, this.CheckUseFilterByViewControl.Checked, isNewField);
                if (this.SupporPickerDialog)
                {
                    fieldLookup.Helper.SetPropertyValue(CommonLookupField.PROPERTY_PICKER_USEPICKERDIALOG, this.CheckUsePickerDialogControl.Checked, isNewField);
                    // Picker columns are serialized only while the picker dialog is enabled;
                    // otherwise the stored list becomes empty.
                    propertyValue = this.CheckUsePickerDialogControl.Checked ? CommonLookupField.SerializeFieldNames(this.PickerShowFieldsPickerControl.SelectedIds as List<string>) : "";
                    fieldLookup.Helper.SetPropertyValue(CommonLookupField.PROPERTY_PICKER_SHOWFIELDS, propertyValue, isNewField);
                }
                fieldLookup.LookupField = this.DropDownFieldControl.SelectedValue;
                // Reads CountRelated before the assignment below replaces it, so the field's
                // previously stored value decides whether multiple values may be enabled.
                bool allowMultipleValues = !fieldLookup.CountRelated && this.CheckAllowMultiValueControl.Checked;
                bool unlimitedLengthInDocumentLibrary = this.UnlimitedLengthInDocLibControl.Checked;
                fieldLookup.UnlimitedLengthInDocumentLibrary = unlimitedLengthInDocumentLibrary;
                fieldLookup.CountRelated = this.IsCountRelated(fieldLookup.LookupField, fieldLookup.LookupList);
                fieldLookup.AllowMultipleValues = allowMultipleValues;
                fieldLookup.DefaultValue = this.TextDefaultValueControl.Text.Trim();
                this.LookupRelationshipsEditor.OnSaveChange(fieldLookup);
                if (!isNewField)
                {
                    this.UpdateDependentLookups(fieldLookup, allowMultipleValues, unlimitedLengthInDocumentLibrary);
                }
                bool useFilterBySubFolder = false;
                int subFolderId = CommonLookupField.DEFAULT_FILTER_SUBFOLDER;
                // A folder filter is stored only when the folder section is visible, its checkbox
                // is on and a folder is chosen; otherwise the default folder and false are
                // written. The value is the folder item's ID, so int.Parse gets the number
                // ProcessFolders put there.
                if (this.FormFilterBySubFolderControl.Visible && this.CheckUseFilterByFoldersControl.Checked)
                {
                    selectedFolder = this.DropDownFoldersControl.SelectedValue;
                    if (!string.IsNullOrEmpty(selectedFolder))
                    {
                        useFilterBySubFolder = true;
                        subFolderId = int.Parse(selectedFolder);
                    }
                }
                fieldLookup.Helper.SetPropertyValue(CommonLookupField.PROPERTY_FILTER_SUBFOLDER, subFolderId, isNewField);
                fieldLookup.Helper.SetPropertyValue(CommonLookupField.PROPERTY_FILTER_USEBYSUBFOLDER, useFilterBySubFolder, isNewField);
                // The document view mode is written only for document libraries; for other lists
                // the existing property value stays as it is.
                if (this.FormDocumentItemTypesControl.Visible)
                {
                    LookupDocumentViewMode mode = (LookupDocumentViewMode) int.Parse(this.DocumentRadioItemTypesControl.SelectedValue);
                    fieldLookup.Helper.SetPropertyValue(CommonLookupField.PROPERTY_DOCUMENTVIEWMODE, (int)mode, isNewField);
                }
                DatabaseMode databaseMode = (DatabaseMode) int.Parse(this.DatabaseModeControl.SelectedValue);
                fieldLookup.Helper.SetPropertyValue(CommonLookupField.PROPERTY_DATABASEMODE, (int)databaseMode, isNewField);
                if (this.ItemsEditingControl != null)
                {
                    lookupEditItem = this.ItemsEditingControl.SelectedValue == "1";
                    // Item editing is forced off for multi-value lookups and for picker-dialog
                    // lookups, whatever the radio list says.
                    if (this.CheckAllowMultiValueControl.Checked || ((this.CheckUsePickerDialogControl != null) && this.CheckUsePickerDialogControl.Checked))
                    {
                        lookupEditItem = false;
                    }
                    fieldLookup.Helper.SetPropertyValue("LookupEditItem", lookupEditItem, isNewField);
                }
                if (this.TextRowLimitControl != null)
                {
                    fieldLookup.Helper.SetPropertyValue("PickerRowLimit", this.TextRowLimitControl.Text, isNewField);
                }
            });
        }

        /// <summary>
        /// Adds an option for every folder under folder, depth first. Each option's text is the
        /// path joined with " &gt; " and its value is the folder item's ID; for example, Docs
        /// containing 2024 gives "Docs" and then "Docs &gt; 2024". Subfolders without a list item
        /// are skipped along with everything beneath them.
        /// </summary>
        private void ProcessFolders(SPFolder folder, List<ListItem> listFolders, string parentFolderPath)
        {
            TryCatch.RunCode code;
            TryCatch.RunCode processSubFolder;
            SPFolderCollection folders = folder.SubFolders;
            code = null;
            processSubFolder = null;
            for (int i = 0; i < folders.Count; i++)
            {
                if (code == null)
                {
                    if (processSubFolder == null)
                    {
                        // One delegate is built and reused; it reads the loop variable i when it
                        // runs, and it runs at once inside RunWithoutException, so it sees the
                        // current iteration's index.
                        processSubFolder = delegate {
                            SPFolder subFolder = folders[i];
                            SPListItem item = subFolder.Item;
                            if (item != null)
                            {
                                string name = subFolder.Name;
                                string folderPath = string.IsNullOrEmpty(parentFolderPath) ? name : string.Format("{0} > {1}", parentFolderPath, name);
                                ListItem folderOption = new ListItem {
                                    Text = folderPath,
                                    Value = item.ID.ToString()
                                };
                                listFolders.Add(folderOption);
                                this.ProcessFolders(subFolder, listFolders, folderPath);
                            }
                        };
                    }
                    code = processSubFolder;
                }
                // Each subfolder is processed through TryCatch.RunWithoutException rather than
                // directly.
                TryCatch.RunWithoutException(code);
            }
        }

        /// <summary>
        /// Before the base rendering, CrossSiteLookup_BeforeSelectionChanged is put in front of the
        /// existing client handlers of the picker lists and buttons. View state has already been
        /// saved by Render, so the prepended text is not persisted and does not pile up over
        /// postbacks.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            TryCatch.Run(delegate {
                if (this.SupporPickerDialog)
                {
                    string script = string.Format("CrossSiteLookup_BeforeSelectionChanged( '{0}', '{1}', '{2}' );", this.SelectResultControl.ClientID, this.ButtonUpControl.ClientID, this.ButtonDownControl.ClientID);
                    this.SelectResultControl.Attributes["onchange"] = script + this.SelectResultControl.Attributes["onchange"];
                    this.SelectResultControl.Attributes["ondblclick"] = script + this.SelectResultControl.Attributes["ondblclick"];
                    this.SelectCandidateControl.Attributes["ondblclick"] = script + this.SelectCandidateControl.Attributes["ondblclick"];
                    this.AddButtonControl.Attributes["onclick"] = script + this.AddButtonControl.Attributes["onclick"];
                    this.RemoveButtonControl.Attributes["onclick"] = script + this.RemoveButtonControl.Attributes["onclick"];
                }
            });
            base.Render(writer);
        }

        /// <summary>
        /// Ticks exactly the boxes whose value (target internal name) is in showFieldNames; a null
        /// or empty list clears every box.
        /// </summary>
        private void SetSelectedDependentLookups(List<string> showFieldNames)
        {
            foreach (ListItem item in this.CheckListDependentLookupFieldsControl.Items)
            {
                item.Selected = (showFieldNames != null) && (showFieldNames.Count != 0) ? showFieldNames.Contains(item.Value) : false;
            }
        }

		/// <summary>
		/// Convenience overload that excludes "_Hidden" group fields; a null list passes null
		/// fields on.
		/// </summary>
		protected virtual void SetTargetColumn(SPList list, string targetColumnID) {
			this.SetTargetColumn(list == null ? null : list.Fields, targetColumnID, false);
		}

		/// <summary>
		/// Refills the target-column dropdown and the dependent-column checkbox list with the same
		/// candidates from CanFieldBeLookupTarget, then selects targetColumnID in the dropdown.
		/// Each list gets its own ListItem objects, so ticking a dependent box cannot change the
		/// dropdown's selection. When no field qualifies, a single "ID" entry is offered so a
		/// target is always selectable.
		/// </summary>
		protected virtual void SetTargetColumn(SPFieldCollection fields, string targetColumnID,
				bool includeHiddenGroup) {
			this.DropDownFieldControl.Items.Clear();
			this.CheckListDependentLookupFieldsControl.Items.Clear();
			List<ListItem> listItemsSorted = new List<ListItem>();
			List<ListItem> dependentItemsSorted = new List<ListItem>();
			Utility.GoToAllFields(fields, delegate(SPField field) {
				if (this.CanFieldBeLookupTarget(field, includeHiddenGroup)) {
					var item = new ListItem();
					item.Text = field.Title + " " + field.AuthoringInfo + " ";
					item.Value = field.InternalName;
					listItemsSorted.Add(item);
					item = new ListItem();
					item.Text = field.Title + " " + field.AuthoringInfo + " ";
					item.Value = field.InternalName;
					dependentItemsSorted.Add(item);
				}
			});
			if (listItemsSorted.Count == 0) {
				listItemsSorted.Add(new ListItem("ID", "ID"));
			}
			this.AddItemToDropDown(this.DropDownFieldControl, listItemsSorted, targetColumnID);
			// The checkbox list gets no preselection here; existing dependents are ticked later by
			// SetSelectedDependentLookups.
			this.AddItemToDropDown(this.CheckListDependentLookupFieldsControl, dependentItemsSorted, "");
		}

        /// <summary>
        /// Fills the view filter dropdown with the target list's public, visible views, sorted by
        /// title, and selects targetListViewId or the first view. A null list leaves the dropdown
        /// empty.
        /// </summary>
        protected virtual void SetTargetListView(SPList list, string targetListViewId)
        {
            this.DropDownViewControl.Items.Clear();
            if (list != null)
            {
                SPViewCollection views = list.Views;
                List<ListItem> listItemsSorted = new List<ListItem>();
                foreach (SPView view in views)
                {
                    if (!view.Hidden && !view.PersonalView)
                    {
                        listItemsSorted.Add(new ListItem(view.Title, view.ID.ToString()));
                    }
                }
                this.AddItemToDropDown(this.DropDownViewControl, listItemsSorted, targetListViewId);
            }
        }

        /// <summary>
        /// Brings existing dependents in line with the ticked boxes. Unticked ones are deleted,
        /// kept ones get the primary's group, direction and multi-value and length settings, and
        /// ticked targets with no dependent yet are created. For example, with dependents on Title
        /// and Created and boxes Title and Modified: Created is deleted, Title is updated and a
        /// Modified column is added.
        /// </summary>
        private void UpdateDependentLookups(CommonLookupField field, bool allowMultipleValues, bool unlimitedLengthInDocumentLibrary)
        {
            SPContext current = SPContext.Current;
            SPList list = current.List;
            SPWeb web = current.Web;
            NameValueCollection selectedDependentLookupNames = this.GetSelectedDependentLookupNames();
            string[] internalNames = field.GetDependentLookupInternalNames().ToArray();
            for (int i = 0; i < internalNames.Length; i++)
            {
                string internalName = internalNames[i];
                SPFieldLookup fieldByInternalName = (SPFieldLookup) Utility.GetFieldByInternalName(list.Fields, internalName);
                // Columns listed as dependents that are missing or no longer dependent are ignored
                // and not recreated.
                if ((fieldByInternalName != null) && fieldByInternalName.IsDependentLookup)
                {
                    if (selectedDependentLookupNames.Get(fieldByInternalName.LookupField) == null)
                    {
                        list.Fields.Delete(internalName);
                        continue;
                    }
                    // Sealed columns keep their own settings but are still passed to Update below.
                    if (!((SPField) fieldByInternalName).Sealed)
                    {
                        ((SPField) fieldByInternalName).Group = ((SPField) field).Group;
                        if (web.RegionalSettings.IsRightToLeft)
                        {
                            ((SPField) fieldByInternalName).Direction = ((SPField) field).Direction;
                        }
                        fieldByInternalName.AllowMultipleValues = allowMultipleValues;
                        fieldByInternalName.UnlimitedLengthInDocumentLibrary = unlimitedLengthInDocumentLibrary;
                    }
                    ((SPField) fieldByInternalName).Update();
                    // When content types are allowed but not enabled, the first content type's
                    // field link is given the dependent column's Required value so the two stay
                    // consistent.
                    if (((list != null) && list.AllowContentTypes) && !list.ContentTypesEnabled)
                    {
                        SPContentType contentType = list.ContentTypes[0];
                        SPFieldLink link = null;
                        try
                        {
                            // The indexer can throw ArgumentException for a missing link; that
                            // case is treated like a null link and skipped.
                            link = contentType.FieldLinks[((SPField) fieldByInternalName).InternalName];
                        }
                        catch (ArgumentException)
                        {
                        }
                        if (link != null)
                        {
                            link.Required = ((SPField) fieldByInternalName).Required;
                            contentType.Update();
                        }
                    }
                    // Removing handled entries leaves only the targets that still need new
                    // dependent columns.
                    selectedDependentLookupNames.Remove(fieldByInternalName.LookupField);
                }
            }
            if (selectedDependentLookupNames.Count != 0)
            {
                // New dependents go into the default view only when the primary column is already
                // shown there.
                bool addToDefaultView = false;
                SPList parentList = ((SPField) field).ParentList;
                if (parentList != null)
                {
                    SPView defaultView = parentList.DefaultView;
                    if (defaultView != null)
                    {
                        SPViewFieldCollection viewFields = defaultView.ViewFields;
                        if ((viewFields != null) && viewFields.Exists(((SPField) field).InternalName))
                        {
                            addToDefaultView = true;
                        }
                    }
                }
                CreateDependentLookups(field, selectedDependentLookupNames, addToDefaultView);
            }
        }

        /// <summary>
        /// Resolved from the request on first use and cached for the life of this control,
        /// including a null result.
        /// </summary>
        protected SPContentType CurrentContentType
        {
            get
            {
                if (!this._contentTypeFetched)
                {
                    this._contentTypeFetched = true;
                    this._contentType = Utility.GetCurrentContentType(this.Request);
                }
                return this._contentType;
            }
        }

        /// <summary>
        /// Base default; IFieldEditor.DisplayAsNewSection forwards to this, so derived editors
        /// override it to change the layout.
        /// </summary>
        protected virtual bool DisplayAsNewSection
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Null by default, which makes InitializeWithField and OnSaveChange skip the item-editing
        /// setting entirely.
        /// </summary>
        protected virtual RadioButtonList ItemsEditingControl
        {
            get
            {
                return null;
            }
        }

        bool IFieldEditor.DisplayAsNewSection
        {
            get
            {
                return this.DisplayAsNewSection;
            }
        }

        /// <summary>
        /// Kept in ViewState because it is set only on the first request but read by
        /// FillFieldsPicker on later postbacks as well.
        /// </summary>
        private List<string> ShowFieldsInPicker
        {
            get
            {
                return this.ViewState["ShowFieldsInPicker"] as List<string>;
            }
            set
            {
                this.ViewState["ShowFieldsInPicker"] = value;
            }
        }

        /// <summary>
        /// Text of the "allow item editing" choice (value "1"); empty unless overridden.
        /// </summary>
        protected virtual string STRING_AllowItemEditing_Custom
        {
            get 
			{ 
				return ""; 
			}
        }

        /// <summary>
        /// Text of the "no item editing" choice (value "0"); empty unless overridden.
        /// </summary>
        protected virtual string STRING_AllowItemEditing_None
        {
            get 
			{ 
				return ""; 
			}
        }

        /// <summary>
        /// When overridden to false, every picker-dialog step is skipped: filling, visibility,
        /// client handlers and saving of picker properties.
        /// </summary>
        protected virtual bool SupporPickerDialog
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Abstract control accessors let each derived editor supply its own markup; the base class
        /// reads and writes state only through them.
        /// </summary>
        protected abstract Microsoft.SharePoint.WebControls.GroupedItemPicker PickerShowFieldsPickerControl { get; }

        /// <summary>
        /// Entry i must describe DatabaseMode value i, because option values are array indexes.
        /// </summary>
        protected abstract string[] STRINGS_DatabaseModes { get; }

        /// <summary>
        /// Entry i must describe LookupDocumentViewMode value i, because option values are array
        /// indexes.
        /// </summary>
        protected abstract string[] STRINGS_DocumentViewModes { get; }

        protected abstract HtmlButton AddButtonControl { get; }
        protected abstract Label AvailableListColumnsControl { get; }
        protected abstract HtmlButton ButtonDownControl { get; }
        protected abstract HtmlButton ButtonUpControl { get; }
        protected abstract HtmlControl CellListViewFilterControl { get; }
        protected abstract HtmlControl CellSubFoldersFilterControl { get; }
        protected abstract CheckBox CheckAllowMultiValueControl { get; }
        protected abstract CheckBoxList CheckListDependentLookupFieldsControl { get; }
        protected abstract CheckBox CheckUseFilterByFoldersControl { get; }
        protected abstract CheckBox CheckUseFilterByViewControl { get; }
        protected abstract CheckBox CheckUsePickerDialogControl { get; }
        protected abstract RadioButtonList DatabaseModeControl { get; }
        protected abstract RadioButtonList DocumentRadioItemTypesControl { get; }
        protected abstract DropDownList DropDownFieldControl { get; }
        protected abstract DropDownList DropDownFoldersControl { get; }
        protected abstract DropDownList DropDownViewControl { get; }
        protected abstract InputFormControl FormDocumentItemTypesControl { get; }
        protected abstract InputFormControl FormFilterBySubFolderControl { get; }
        protected abstract InputFormControl FormLabelDependentLookupFieldsControl { get; }
        protected abstract Label LabelRowLimitControl { get; }
        protected abstract Literal LiteralItemsTypeControl { get; }
        protected abstract HtmlControl PickerDialogAreaControl { get; }
        protected abstract HtmlButton RemoveButtonControl { get; }
        protected abstract SPHtmlSelect SelectCandidateControl { get; }
        protected abstract SPHtmlSelect SelectResultControl { get; }
        protected abstract Label ShowInPickerDialogControl { get; }
        protected abstract HtmlGenericControl SpanDocLibWarningControl { get; }
        protected abstract HtmlGenericControl SpanLengthWarningControl { get; }
        protected abstract TextBox TextDefaultValueControl { get; }
        protected abstract TextBox TextRowLimitControl { get; }
        protected abstract CheckBox UnlimitedLengthInDocLibControl { get; }

        /// <summary>
        /// Conversion rules for turning existing SharePoint lookup columns into this product's
        /// lookup type, used by the ConvertFieldFormSection added in InitializeWithField.
        /// </summary>
        public abstract class CommonLookupConvertFieldHelper : ConvertFieldHelper
        {
            public CommonLookupConvertFieldHelper(CommonLookupField field, SPList list) : base(field, list)
            {
            }

            /// <summary>
            /// SPFieldUser derives from SPFieldLookup, so user and group columns are excluded
            /// explicitly, leaving plain lookups only.
            /// </summary>
            protected internal override bool CanFieldBeConvertedToJaldevexColumn(SPField field)
            {
                return ((base.CanFieldBeConvertedToJaldevexColumn(field) && (field is SPFieldLookup)) && !(field is SPFieldUser));
            }

            /// <summary>
            /// Chooses the derived class's multi-value or single-value type name from the source
            /// column's AllowMultipleValues; a non-lookup field yields an empty string.
            /// </summary>
            protected override string GetNewFieldJaldevexType(SPField field)
            {
                string typeName = "";
                SPFieldLookup lookup = field as SPFieldLookup;
                if (lookup != null)
                {
                    typeName = lookup.AllowMultipleValues ? this.LookupMultiFieldTypeName : this.LookupFieldTypeName;
                }
                return typeName;

            }

            /// <summary>
            /// Same choice using SharePoint's built-in type names "LookupMulti" and "Lookup"; empty
            /// for non-lookup fields.
            /// </summary>
            protected override string GetNewFieldCustomType(SPField field)
            {
                string typeName = "";
                SPFieldLookup lookup = field as SPFieldLookup;
                if (lookup != null)
                {
                    typeName = lookup.AllowMultipleValues ? "LookupMulti" : "Lookup";
                }
                return typeName;
            }

            protected abstract string LookupFieldTypeName { get; }

            protected abstract string LookupMultiFieldTypeName { get; }
        }

        /// <summary>
        /// Carries the dependent-column choices of a new field between IFieldEditor.OnSaveChange
        /// and CreateDependentLookupsOnFieldAdded as serialized XML. The pairs are held as two
        /// parallel lists in which index i of InternalNames goes with index i of DisplayNames.
        /// </summary>
        public class DependentLokupFieldData
        {
            private List<string> _displayNames;
            private List<string> _internalNames;

            public bool AddToDefaultView { get; set; }

            /// <summary>
            /// Rebuilds the collection from the parallel lists, keyed by internal name. The setter
            /// clears both lists first, so the lazy getters start them empty again, and a null
            /// value leaves them empty. For a key holding several values, Get returns them joined
            /// by commas as one display name.
            /// </summary>
            internal NameValueCollection Columns
            {
                get
                {
                    NameValueCollection values = new NameValueCollection();
                    for (int i = 0; i < this.InternalNames.Count; i++)
                    {
                        values.Add(this.InternalNames[i], this.DisplayNames[i]);
                    }
                    return values;
                }
                set
                {
                    this.InternalNames = null;
                    this.DisplayNames = null;
                    if (value != null)
                    {
                        foreach (string internalName in value.AllKeys)
                        {
                            this.InternalNames.Add(internalName);
                            this.DisplayNames.Add(value.Get(internalName));
                        }
                    }
                }
            }

            /// <summary>
            /// Created on first access, so callers never see null even after a null assignment.
            /// </summary>
            public List<string> DisplayNames
            {
                get
                {
                    if (this._displayNames == null)
                    {
                        this._displayNames = new List<string>();
                    }
                    return this._displayNames;
                }
                set
                {
                    this._displayNames = value;
                }
            }

            /// <summary>
            /// Created on first access, like DisplayNames; its count drives the loop in Columns, so
            /// both lists must have the same length.
            /// </summary>
            public List<string> InternalNames
            {
                get
                {
                    if (this._internalNames == null)
                    {
                        this._internalNames = new List<string>();
                    }
                    return this._internalNames;
                }
                set
                {
                    this._internalNames = value;
                }
            }
        }
    }
}
