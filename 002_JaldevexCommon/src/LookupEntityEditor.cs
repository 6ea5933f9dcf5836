/*
 * Entity editor that resolves typed text into items of a lookup list. Its settings, including web,
 * list, display field and filter query, travel in CustomProperty as serialized
 * CommonLookupPickerData and are read back lazily through PickerData. Every lookup goes through
 * CommonLookupField.OpenLookupWebWithParams, which is given a private callback that receives the
 * web, list and field. ValidateEntity uses it for exact matches, and ResolveErrorBySearch uses it
 * for prefix matches. Matching items become resolved PickerEntity objects built by GetEntity.
 */
using System;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.SharePoint.Utilities;

[assembly: System.Web.UI.WebResource("Jaldevex.Common.lookupeditor.js", "text/javascript")]

namespace Jaldevex.Common
{
    /// <summary>
    /// The typical use case of this class is: instead of spfieldlookup in control create CommonLookupEntityEditor in code.
    /// </summary>
    public class CommonLookupEntityEditor : EntityEditorWithPicker
    {
        private CommonLookupPickerData _pickerData;

        internal static CommonLookupPickerData GetCustomProperty(string customProperty)
        {
            return CommonLookupPickerData.Deserialize(customProperty);
        }

        /// <summary>
        /// Key holds the item ID as invariant text, and Description joins the ID and the display
        /// text with a dot: item 7 showing Alpha gives key 7 and description 7.Alpha.
        /// </summary>
        private PickerEntity GetEntity(SPListItem item)
        {
            PickerEntity entity = new PickerEntity();

            string text = CommonLookupPickerDialog.GetFieldValue(item, PickerData.FieldName);

            entity.DisplayText = text;
            entity.Key = item.ID.ToString(CultureInfo.InvariantCulture);
            entity.Description = string.Format("{0}.{1}", item.ID, text);
            entity.IsResolved = true;
      

            return entity;
        }

        public PickerEntity GetEntityById(int id)
        {
            return GetEntityByValue("ID", id.ToString(CultureInfo.InvariantCulture));
        }

        internal PickerEntity GetEntityByValue(string fieldName, string value)
        {
            return CommonLookupField.OpenLookupWebWithParams(PickerData.WebId, PickerData.ListId, fieldName, new CommonLookupField.OpenLookupWebWithParamsDelegate<PickerEntity>(GetEntityByValue), value);
        }

        private PickerEntity GetEntityByValue(SPWeb web, SPList list, SPField field, object param)
        {
            PickerEntity res = null;
            var val = (string)param;
            // The picker's own filter query is extended with an equality condition on the field,
            // so only items that the filter allows can match.
            SPQuery query = PickerData.GetFilterQuery();
            var operand = QueryBuilder.BuildQueryOperand(field, val, QueryBuilder.ArithmeticOperator.Eq);
            QueryBuilder.AppendQueryOperandToQuery(query, operand, QueryBuilder.ArithmeticOperator.And);
                           
            
            SPListItem item = null;           
            SPListItemCollection items = list.GetItems(query);
            // Each returned item is still compared by the text of its value, case-sensitively, and
            // the first exact match wins; items with a null value are passed over.
            for (int i = 0; i < items.Count; i++)
            {
                SPListItem curItem = items[i];
               
                var curVal = curItem[field.Id];
                if (curVal != null && val.Equals(string.Format("{0}", curVal)))
                {
                    item = curItem;
                    break;
                }
            }

            if (item != null)
            {
                res = GetEntity(item);
            }

            return res;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Set during init so that the base editor opens CommonLookupPickerDialog when
            // browsing.
            PickerDialogType = typeof(CommonLookupPickerDialog);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Registers the script embedded under the name declared by the WebResource attribute
            // at the top.
            this.Page.ClientScript.RegisterClientScriptResource(typeof(CommonLookupEntityEditor), "Jaldevex.Common.lookupeditor.js");
        }

        protected override PickerEntity[] ResolveErrorBySearch(string unresolvedText)
        {
            PickerEntity[] result = null;
            TryCatch.Run(() =>
            {
                var resolveResult = CommonLookupField.OpenLookupWebWithParams(this.PickerData, new CommonLookupField.OpenLookupWebWithParamsDelegate<List<PickerEntity>>(ResolveErrorBySearch), unresolvedText);
                // A null list from the lookup becomes an empty array.
                result = resolveResult == null ? new PickerEntity[0] : resolveResult.ToArray();
            });

            return result;
        }

        private List<PickerEntity> ResolveErrorBySearch(SPWeb web, SPList list, SPField field, object unresolvedText)
        {

            // Collects, in query order, every item whose display text starts with the typed text,
            // ignoring case under the current culture: typing al matches Alpha and ALbert. Items
            // with empty text are skipped, and if the display field is not found in the list, the
            // result is empty.
            var entities = new List<PickerEntity>();            
            SPQuery query = this.PickerData.GetFilterQuery();

            //NOTE: optimization of query returning too many fields (actually all fields) which is a real hit of performance.
            query.ViewFields = string.Format(@"
<FieldRef Name='{0}'/>
<FieldRef Name='{1}'/>", "ID", PickerData.FieldName);

            SPListItemCollection items = list.GetItems(query);

            var lookupTitleField = Utility.GetFieldByInternalName(list.Fields, this.PickerData.FieldName);
            if (lookupTitleField != null)
            {
                foreach (SPListItem item in items)
                {

                    string text = Utility.GetItemValueAsText(item, lookupTitleField);
                    if (!string.IsNullOrEmpty(text))
                    {
                        if (text.StartsWith((string)unresolvedText, StringComparison.CurrentCultureIgnoreCase))
                        {
                            entities.Add(GetEntity(item));
                        }
                    }
                }
            }

            return entities;
        }

        internal void SetCustomProperty(CommonLookupPickerData pickerData)
        {
            this.CustomProperty = pickerData.Serialize();
        }

        public override PickerEntity ValidateEntity(PickerEntity needsValidation)
        {

            // The input entity is returned unchanged when its display text is empty or when no
            // lookup finds an item.
            var entityResult = needsValidation;

            TryCatch.Run(() =>
            {
                if (!string.IsNullOrEmpty(needsValidation.DisplayText))
                {

                    // Three tries, in order: the key as an ID, the display text as a value of the
                    // display field, then the display text as an ID, so an entity whose key was
                    // lost can still resolve by its text.
                    PickerEntity entity = GetEntityByValue("ID", needsValidation.Key);
                    if (entity == null)
                    {
                        entity = GetEntityByValue(PickerData.FieldName, needsValidation.DisplayText);
                    }

                    //it is better to search by ID after searching by title since title is more relavent.
                    if (entity == null)
                    {
                        entity = GetEntityByValue("ID", needsValidation.DisplayText);
                    }
         
                    if (entity != null)
                    {
                        entityResult = entity;
                    }
                }
            });
         

            return entityResult;
        }

        protected override bool DefaultPlaceButtonsUnderEntityEditor
        {
            get
            {
                return false;
            }
        }

        protected override int DefaultRows
        {
            get
            {
                // Multi-select editors show two rows; single-select keeps the base default.
                return this.MultiSelect ? 2 : base.DefaultRows;
            }
        }

        internal CommonLookupPickerData PickerData
        {
            get 
            {
                // Deserialized from CustomProperty on first read, then reused for the rest of the
                // instance's life.
                if (_pickerData == null)
                {
                    _pickerData = GetCustomProperty(this.CustomProperty);
                }
                return _pickerData; 
            }
        }
    }
}
