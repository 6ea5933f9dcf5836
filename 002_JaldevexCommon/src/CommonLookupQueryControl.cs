/*
 * Runs the search behind a picker dialog over a lookup's source list. IssueQuery passes the search
 * text and group name into the lookup web opened by CommonLookupField.OpenLookupWebWithParams. The
 * callback builds a DataTable from the picker's filter query plus an optional search condition,
 * and that table becomes the dialog's results. GetEntity then turns a chosen row into a resolved
 * PickerEntity keyed by the item ID. Settings come from the dialog's CustomProperty, decoded once
 * and cached.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;

namespace Jaldevex.Common
{
    public class CommonLookupQueryControl : SimpleQueryControl
    {
        #region Constants

        /// <summary>
        /// Column that carries the list item ID; GetEntity reads it as the entity key.
        /// </summary>
        internal const string FIELD_ID = "ID";

        #endregion

        #region Fields

        private CommonLookupPickerData _pickerData;

        #endregion

        #region Methods

        public override PickerEntity GetEntity(DataRow dr)
        {
            PickerEntity entity = new PickerEntity();

            TryCatch.Run(
            delegate()
            {
                string key = dr[FIELD_ID].ToString();
                // Reads the column named by PickerData.FieldName, which GetListTable fills under
                // the field's internal name, so both names must be the same text.
                string displayText = dr[PickerData.FieldName].ToString();

                entity.Key = key;
                entity.DisplayText = displayText ;
                entity.Description = displayText;
                entity.IsResolved = true;
            });
            return entity;
        }

        private DataTable GetListTable(string searchText, string groupName)
        {
            return CommonLookupField.OpenLookupWebWithParams<DataTable>
            (
                this.PickerData,
                GetListTable,
                new KeyValuePair<string,string>(searchText, groupName)
            );
        }

        private DataTable GetListTable(SPWeb web, SPList list, SPField field, object param)
        {
            // param is the KeyValuePair packed by the other overload: Key is the search text and
            // Value is the group name.
            KeyValuePair<string, string> parameter = (KeyValuePair<string,string>)param;
            string searchText = parameter.Key;
            string groupName = parameter.Value;

            //NOTE: Create data table
            DataTable table = new DataTable();

            //NOTE: add columns
            for (int index = 0; index < PickerData.ShowFields.Count; index++)
            {
                string displayField = PickerData.ShowFields[index];
                table.Columns.Add(displayField);
            }

            // ID and the lookup field's column are added only if ShowFields did not already
            // contain them, which avoids adding a duplicate column name.
            if (!table.Columns.Contains(FIELD_ID))
            {
                table.Columns.Add(FIELD_ID);
            }

            if (!table.Columns.Contains(field.InternalName))
            {
                table.Columns.Add(field.InternalName);
            }

            //NOTE: get items
            SPQuery query = this.PickerData.GetFilterQuery();
            // The picker's row limit is applied to the filter query, which GetFilterQuery builds
            // fresh on each call.
            query.RowLimit = (uint)this.PickerData.RowLimit;
            //NOTE: create query filter
            if (!string.IsNullOrEmpty(searchText))
            {
                // The group name is used as the single field to search, and its condition is ANDed
                // onto the picker's filter. For example, group "Title" with text "abc" adds a
                // condition on Title alongside any not-equal filters.
                Dictionary<List<string>, string> dictionary = new Dictionary<List<string>, string>();
                List<string> searchFields = new List<string>
                    {
                        groupName
                    };
                dictionary[searchFields] = searchText;
                string oprText = new SearchQueryBuilder(dictionary, list).BuildQueryWhereContent();
                QueryBuilder.AppendQueryOperandToQuery(query, oprText, QueryBuilder.ArithmeticOperator.And);
            }

            foreach (SPListItem listItem in list.GetItems(query))
            {
                var dr = table.NewRow();

                dr[FIELD_ID] = listItem.ID.ToString();

                // A field that can't be found leaves its cell empty rather than being written.
                SPField spField = Utility.GetFieldByInternalName(list.Fields, this.PickerData.FieldName);

                if (null != spField)
                {
                    dr[spField.InternalName] = Utility.GetItemValueAsText(listItem, spField);
                }

                //NOTE: add extended columns
                for (int index = 0; index < PickerData.ShowFields.Count; index++)
                {
                    string fieldName = PickerData.ShowFields[index];
                    SPField showField = Utility.GetFieldByInternalName(list.Fields, fieldName);

                    if (null != showField)
                    {
                        dr[showField.InternalName] = Utility.GetItemValueAsText(listItem, showField);
                    }
                }

                //NOTE: add row to data table
                table.Rows.Add(dr);
            }

            //NOTE: return result
            return table;
        }

        protected override int IssueQuery(string search, string groupName, int pageIndex, int pageSize)
        {
            
            // count stays 0 unless the delegate reaches its last statement.
            int count = 0;
            TryCatch.Run(
            delegate()
            {
                DataTable dt = GetListTable(search, groupName);
                this.PickerDialog.Results = dt;
                count = ((null == dt) ? 0 : dt.Rows.Count);
            });
            return count;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Decoded from PickerDialog.CustomProperty on first use and kept for the control's
        /// lifetime, so later changes to that property are not seen.
        /// </summary>
        internal CommonLookupPickerData PickerData
        {
            get
            {
                if (_pickerData == null)
                {
                    _pickerData = CommonLookupEntityEditor.GetCustomProperty(PickerDialog.CustomProperty);
                }
                return _pickerData;
            }
        }

        #endregion

    }
}
