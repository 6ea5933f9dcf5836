/*
 * Picker dialog for a lookup field, built from a query control, a table result control and an
 * entity editor. On init it passes PickerData, parsed from CustomProperty, and
 * InitializePickerDialog to CommonLookupField.OpenLookupWebWithParams. That callback fills the
 * result table's column titles and internal names from ShowFields, and fills the query control's
 * search columns. OnInit then sets one empty width per shown field. GetFieldValue is a static
 * helper that turns an item's stored value into display text for lookup, calculated and user
 * fields.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections;

namespace Jaldevex.Common
{
    /// <summary>
    /// Dialog shows when click the picker field
    /// </summary>
    public class CommonLookupPickerDialog : PickerDialog
    {
        /// <summary>
        /// Parsed from CustomProperty on the first read of PickerData and reused after that.
        /// </summary>
        private CommonLookupPickerData _pickerData = null;

        public CommonLookupPickerDialog() : base(new CommonLookupQueryControl(), new TableResultControl(), new CommonLookupEntityEditor()) { }

        private void AddSearchColumn(ArrayList searchColumns, SPList list, string fieldInternalName)
        {
            var field = Utility.GetFieldByInternalName(list.Fields, fieldInternalName);
            // Columns are keyed by display title. A field is not added if the list lacks it, if
            // SearchQueryBuilder rejects it, or if its title is already listed.
            if (field != null && SearchQueryBuilder.IsFieldSupportSearch(field) && !searchColumns.Contains(field.Title))
            {
                searchColumns.Add(field.Title);
            }
        }

        /// <summary>
        /// Find the suit column for searching
        /// </summary>
        private void BuildSearchColumns(ArrayList searchColumns, SPList list)
        {
            // Order matters: the lookup's own field comes first, then at most one title variant,
            // then the remaining shown fields; a duplicate keeps its first position. For example,
            // ShowFields [Price, Title, Code] with FieldName Code gives Code, Title, Price, if
            // each field exists and supports search.
            searchColumns.Clear();

            var showFields = PickerData.ShowFields;

            if (showFields.Contains(PickerData.FieldName))
            {
                AddSearchColumn(searchColumns, list, PickerData.FieldName);
            }

            if (showFields.Contains("Title"))
            {
                AddSearchColumn(searchColumns, list, "Title");
            }
            else if (showFields.Contains("LinkTitle"))
            {
                AddSearchColumn(searchColumns, list, "LinkTitle");
            }
            else if (showFields.Contains("LinkTitleNoMenu"))
            {
                AddSearchColumn(searchColumns, list, "LinkTitleNoMenu");
            }

            // Add all others words **that are needed to show**.
            for (int i = 0; i < showFields.Count; i++)
            {
                AddSearchColumn(searchColumns, list, showFields[i]);
            }
        }

        /// <summary>
        /// Get field value string from an item
        /// </summary>
        internal static string GetFieldValue(SPListItem item, string fieldName)
        {
            var val = "";

            // A missing field and an empty value both give an empty string.
            if (!item.Fields.ContainsField(fieldName))
            {
                return val;
            }

            if (item[fieldName] == null)
            {
                return val;
            }

            val = item[fieldName].ToString();
            var type = item.Fields.GetFieldByInternalName(fieldName).Type;
            switch (type)
            {
                case SPFieldType.Lookup:
                    SPFieldLookupValue lookupFieldValue = new SPFieldLookupValue(val);
                    return lookupFieldValue.LookupValue;
                case SPFieldType.Calculated:
                    SPFieldMultiChoiceValue multiChoiceValue = new SPFieldMultiChoiceValue(val);
                    // The stored text is parsed as a multi-choice value, and the entry at index 1
                    // is returned.
                    return multiChoiceValue[1];
                case SPFieldType.User:
                    // The user value is resolved against the item's own web, and the user's
                    // display name is returned; a group or a user that no longer resolves gives
                    // the name stored in the value.
                    SPFieldUserValue fieldValue = new SPFieldUserValue(item.Web, val);
                    return fieldValue.User == null ? fieldValue.LookupValue : fieldValue.User.Name;
                default:
                    return val;
            }
        }

        /// <summary>
        /// Set the columns going to show in picker dialog
        /// </summary>
        private bool InitializePickerDialog(SPWeb web, SPList list, SPField field, object param)
        {
            var resultControl = (TableResultControl)ResultControl;
            var queryControl = (CommonLookupQueryControl)QueryControl;
            var columnDisplayNames = resultControl.ColumnDisplayNames;
            var columnNames = resultControl.ColumnNames;

            columnDisplayNames.Clear();
            columnNames.Clear();
            // Shown fields not found on the lookup list are skipped, so the title and name lists
            // stay aligned with each other but can be shorter than ShowFields.
            for (int i = 0; i < PickerData.ShowFields.Count; i++)
            {
                string associatedField = PickerData.ShowFields[i];
                var fieldByInternalName = Utility.GetFieldByInternalName(list.Fields, associatedField);
                if (fieldByInternalName != null)
                {
                    columnDisplayNames.Add(fieldByInternalName.Title);
                    columnNames.Add(fieldByInternalName.InternalName);
                }
            }

            BuildSearchColumns(queryControl.SearchColumnNames, list);

            return true;
        }

        /// <summary>
        /// Just set the text and then UI controls will be created automatically
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            TryCatch.Run(delegate
            {
                // InitializePickerDialog is passed as the callback with no extra parameter, and
                // the returned bool is discarded.
                CommonLookupField.OpenLookupWebWithParams<bool>(PickerData, InitializePickerDialog, null);

                var widths = ((TableResultControl)ResultControl).ColumnWidths;
                widths.Clear();
                string width = "";
                for (int i = 0; i < PickerData.ShowFields.Count; i++)
                {
                    // One empty width is added per ShowFields entry.
                    widths.Add(width);
                }
            });
        }

        internal CommonLookupPickerData PickerData
        {
            get
            {
                if (_pickerData == null)
                {
                    _pickerData = CommonLookupEntityEditor.GetCustomProperty(CustomProperty);
                }

                return _pickerData;
            }
        }
    }
}
