/*
 * Defines a lookup field whose choices are narrowed by the value of another column on the same
 * form. A field control sets ParentValue. GetFilterQuery then asks GetFilterQueryOperand for an
 * equality operand on the configured filter column. BuildCascadedFilterOperand builds that operand
 * after FixFieldControlValue turns the raw parent value into a lookup or choice value object, and
 * GetFilterQuery ANDs the result onto the base query. The operand is cached in _filterOperand
 * until ParentValue changes. When the parent column is itself a cascaded lookup over the same
 * list, the parent's own operand is chained in. FieldRenderingControl picks the single or multiple
 * control from AllowMultipleValues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using Jaldevex.Common;

namespace Jaldevex.CascadedLookup
{
    /// <summary>
    /// Ways a new item can be added from the form. The choice is stored as its integer value under
    /// the ItemsAddingType property.
    /// </summary>
    public enum CascadedLookupAddNewItemType
    {
        None = 0,
        UsingNewItemForm = 1
    }

    public sealed class CascadedLookupField : CommonLookupField
    {
        internal const int CASCADEDLOOKUP_MajorVersion = 2;
        internal const string CASCADEDLOOKUP_TYPENAME = "Jaldevex.CascadedLookup";
        internal const string CASCADEDLOOKUPMULTI_TYPENAME = "Jaldevex.CascadedLookupMulti";
        internal const string PROPERTY_AddNewLinkText = "AddNewLinkText";
        internal const string PROPERTY_FilteredLookupColumn = "FilteredLookupColumn";
        internal const string PROPERTY_ItemsAddingType = "ItemsAddingType";
        internal const CascadedLookupAddNewItemType PROPERTY_ItemsAddingType_DEFAULT = CascadedLookupAddNewItemType.None;
        internal const string PROPERTY_ParentLookupColumn = "ParentLookupColumn";

        internal static Guid CASCADEDLOOKUP_Guid = new Guid("831B20B0-51C1-400f-B5C3-7652E6F42FC2");
        /// <summary>
        /// The localised default link text is read from the resource class once, when the type is
        /// initialised.
        /// </summary>
        internal static readonly string PROPERTY_AddNewLinkText_DEFAULT = Jaldevex_CascadedLookup.txt_AddNewLinkText;

        // Some cached values
        private object _defaultFieldValue;

        /// <summary>
        /// Separates a default not yet computed from a computed default that is null, so
        /// base.DefaultValueTyped runs at most once per instance.
        /// </summary>
        private bool _defaultFieldValueSet;
        /// <summary>
        /// The last built filter operand. An empty string means it must be built again on the next
        /// GetFilterQueryOperand call.
        /// </summary>
        private string _filterOperand;
        private object _parentValue;
        /// <summary>
        /// Filled by GetFilterQuery with the lookup list's new-form URL.
        /// CascadedMultipleLookupFieldControl reads it to point its add-new link there.
        /// </summary>
        internal string _sourceListNewFormURL;
        private SPField m_CascadedLookupParentColumn;

        /// <summary>
        /// Set from outside this class. It is used both to normalise ParentValue and, when it is a
        /// CascadedLookupField, to chain the parent's own filter operand.
        /// </summary>
        internal SPField CascadedLookupParentColumn
        {
            get { return m_CascadedLookupParentColumn; }
            set { m_CascadedLookupParentColumn = value; }
        }

        public CascadedLookupField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            // Starts with no operand and no URL, so the first GetFilterQueryOperand call builds
            // the operand.
            _filterOperand = "";
            _sourceListNewFormURL = "";
        }

        public CascadedLookupField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            _filterOperand = "";
            _sourceListNewFormURL = "";
        }

        public string AddNewLinkText
        {
            // Returns the localised default while no text has been stored.
            get { return (string)Helper.GetPropertyValue(PROPERTY_AddNewLinkText, PROPERTY_AddNewLinkText_DEFAULT); }
            set { Helper.SetPropertyValue(PROPERTY_AddNewLinkText, value, false); }
        }

        public string CascadedLookupFilterColumnName
        {
            get { return (string)Helper.GetPropertyValue(PROPERTY_FilteredLookupColumn, ""); }
            set { Helper.SetPropertyValue(PROPERTY_FilteredLookupColumn, value, false); }
        }

        public string CascadedLookupParentColumnName
        {
            // A non-empty parent column name is what turns on cascading in GetFilterQueryOperand.
            get { return (string)Helper.GetPropertyValue(PROPERTY_ParentLookupColumn, ""); }
            set { Helper.SetPropertyValue(PROPERTY_ParentLookupColumn, value, false); }
        }

        public override object DefaultValueTyped
        {
            // Always null, so callers of DefaultValueTyped see no default. The real default is
            // reached only through GetDefaultFieldValueTyped, which calls the base getter.
            get { return null; }
        }

        public CascadedLookupAddNewItemType LookupAddItemType
        {
            get
            {
                // Stored as an int. Any stored integer, such as 5, casts straight to the enum even
                // if no member has that value.
                int value = (int)Helper.GetPropertyValue(PROPERTY_ItemsAddingType, (int)PROPERTY_ItemsAddingType_DEFAULT);
                return (CascadedLookupAddNewItemType)value;
            }
            set { Helper.SetPropertyValue(PROPERTY_ItemsAddingType, (int)value, false); }
        }

        protected override string LookupFieldTypeName
        {
            get { return CASCADEDLOOKUP_TYPENAME; }
        }

        protected override string LookupMultiFieldTypeName
        {
            get { return CASCADEDLOOKUPMULTI_TYPENAME; }
        }

        internal object ParentValue
        {
            get { return _parentValue; }
            set
            {
                // The != on object compares references. Assigning a different object clears the
                // cached operand even when it holds the same value; for example, boxing the int 5
                // twice gives two objects and forces a rebuild. Assigning the same instance keeps
                // the cache.
                if (value != ParentValue)
                {
                    _filterOperand = "";
                    _parentValue = value;
                }
            }
        }

        public override List<string> PickerShowFields
        {
            // Always null, and assignments are ignored.
            get { return null; }
            set { }
        }

        protected override bool RemoveDuplicatedItems
        {
            // Reported as false. The multi-value control deals with repeated names itself by
            // disabling them in its picker.
            get { return false; }
        }

        public override bool UsePickerDialog
        {
            get { return false; }
        }

        /// <summary>
        /// Returns an empty string unless both the filter column and the parent column are known.
        /// refreshLookupValue is true only when the filter column is not a lookup, so a parent
        /// value that carries just an ID gets its text fetched before it is compared with a
        /// non-lookup column.
        /// </summary>
        private string BuildCascadedFilterOperand(object value, SPField fieldFilter, SPField fieldParent)
        {
            string result = "";

            if (fieldFilter != null && fieldParent != null)
            {
                // If we need to filter <column_name> eq <column_value>

                // 1. make sure the value doesn't have invalid ';#' value
                value = FixFieldControlValue(fieldParent, value, !(fieldFilter is SPFieldLookup));

                // 2. build the filter
                result = QueryBuilder.BuildQueryOperand(fieldFilter, value, QueryBuilder.ArithmeticOperator.Eq, true);
            }
            // An empty result makes GetFilterQuery leave the base query unchanged.
            return result;
        }

        /// <summary>
        /// fix the value
        /// 1. fix the  ';#' values
        /// 2. return pairs of lookupvalues & lookuptext
        /// </summary>
        /// <param name="valueFieldControl">value from field control</param>
        private static object FixFieldControlValue(SPField field, object valueFieldControl, bool refreshLookupValue)
        {
            // A null input comes back as null, and fields that are neither lookups nor
            // multi-choice keep the input as it is. A multi-value lookup keeps the input when no
            // collection is built. A single lookup or a multi-choice field gets null when no value
            // object is built.
            object value = valueFieldControl;

            if (valueFieldControl != null)
            {
                // Lookup field
                if (field is SPFieldLookup)
                {
                    if (((SPFieldLookup)field).AllowMultipleValues)
                    {
                        // Taxonomy Value appears here when a parent in another dataview webpart field
                        // is read-only (not tied to current field), which causes SPField.GetFieldValue 
                        // to return TaxonomyValue
                        if (valueFieldControl.GetType().Name == "TaxonomyFieldValueCollection")
                        {
                            // Matched by type name alone, without referencing the taxonomy types.
                            // The value is turned into its validated string so the string branch
                            // below can parse it.
                            valueFieldControl = field.GetValidatedString(valueFieldControl);
                        }
                        if (valueFieldControl is string)
                        {
                            SPFieldLookupValueCollection valueLookups = null;
                            TryCatch.RunWithoutException(delegate
                            {
                                // Parses the "id;#text" pair format; for example, "1;#A;#2;#B"
                                // gives two lookup values.
                                valueLookups = new SPFieldLookupValueCollection((string)valueFieldControl);
                            });
                            // When nothing was parsed, the original input is returned.
                            if (valueLookups != null)
                            {
                                value = valueLookups;
                            }
                        }
                    }
                    else
                    {
                        CommonLookupField.OpenLookupWebDelegate copyLookupTextFromSite = null;
                        SPFieldLookupValue valueLookup = null;
                        if (value != null)
                        {
                            // For example, "3;#Red" parses to LookupId 3 and LookupValue "Red".
                            string strVal = value.ToString();
                            // Taxonomy Value appears here when a parent in another dataview webpart field
                            // is read-only (not tied to current field), which causes SPField.GetFieldValue 
                            // to return TaxonomyValue
                            if (value.GetType().Name.Equals("TaxonomyFieldValue", System.StringComparison.InvariantCultureIgnoreCase))
                            {
                                strVal = field.GetValidatedString(value);
                            }
                            if (!string.IsNullOrEmpty(strVal))
                            {
                                TryCatch.RunWithoutException(() => { valueLookup = new SPFieldLookupValue((string)strVal); });
                            }
                        }
                        // Only a value with an ID and empty text is refreshed. For "3;#" with
                        // refreshLookupValue true, the delegate reads item 3 of the lookup list
                        // and takes the value of the field that OpenLookupWeb passes as its text,
                        // giving "3;#Red" when that value is Red.
                        if (refreshLookupValue && valueLookup != null && 0 < valueLookup.LookupId && string.IsNullOrEmpty(valueLookup.LookupValue))
                        {
                            if (copyLookupTextFromSite == null)
                                copyLookupTextFromSite = delegate(SPWeb web, SPList list, SPField fieldTarget)
                                {
                                    object itemvalue = Jaldevex.Common.Utility.GetListItemById(list, valueLookup.LookupId)[fieldTarget.Id];
                                    if (itemvalue != null)
                                    {
                                        valueLookup = new SPFieldLookupValue(valueLookup.LookupId, itemvalue.ToString());
                                    }
                                };
                            CommonLookupField.OpenLookupWeb((SPFieldLookup)field, copyLookupTextFromSite);
                        }
                        value = valueLookup;
                    }
                }
                else if (field is SPFieldMultiChoice)
                {
                    SPFieldMultiChoiceValue valueMulti = null;
                    // Parses the multi-choice string form into a value object.
                    TryCatch.RunWithoutException(() => { valueMulti = new SPFieldMultiChoiceValue(value.ToString()); });
                    value = valueMulti;
                }
            }
            return value;
        }

        internal object GetDefaultFieldValueTyped()
        {
            // The default is computed once and cached in this instance, together with its
            // duplicate removal.
            if (!_defaultFieldValueSet)
            {
                _defaultFieldValueSet = true;
                _defaultFieldValue = base.DefaultValueTyped;
                // SPFieldLookup.GetDefaultValue erroneously does not remove duplicated	
                // values from a multi-value lookup field, even though it removes duplicates 	
                // from session-persisted values. Remove duplicates here. 	
                if (AllowMultipleValues && _defaultFieldValue != null)
                {
                    // The as cast yields null for a default that is not a lookup collection, and
                    // RemoveDuplicatedValues then does nothing.
                    SPFieldLookupValueCollection multiVal = _defaultFieldValue as SPFieldLookupValueCollection;
                    RemoveDuplicatedValues(multiVal);
                }
            }
            return _defaultFieldValue;
        }

        public override SPQuery GetFilterQuery(SPWeb web, SPList list, SPField field, FilterParam param)
        {
            // Starts from the base query. The new-form URL is recorded first, then the cascaded
            // operand is ANDed on; with no operand the base query is returned unchanged.
            SPQuery query = base.GetFilterQuery(web, list, field, param);
            _sourceListNewFormURL = list.Forms[PAGETYPE.PAGE_NEWFORM].ServerRelativeUrl;
            TryCatch.Run(delegate
            {
                string strFilter = GetFilterQueryOperand(false, web, list);
                if (!string.IsNullOrEmpty(strFilter))
                {
                    QueryBuilder.AppendQueryOperandToQuery(query, strFilter, QueryBuilder.ArithmeticOperator.And);
                }
            });

            return query;
        }

        protected string GetFilterQueryOperand(bool force, SPWeb lookupWeb, SPList lookupList)
        {
            // Builds only when cascading is configured and nothing is cached. An operand that
            // comes out empty is tried again on every call.
            if (!string.IsNullOrEmpty(CascadedLookupParentColumnName) && string.IsNullOrEmpty(_filterOperand))
            {
                _filterOperand = "";
                SPField fieldFilter = Jaldevex.Common.Utility.GetFieldByInternalName(lookupList.Fields,
                                                                                   CascadedLookupFilterColumnName);
                if (fieldFilter != null)
                {
                    _filterOperand = BuildCascadedFilterOperand(ParentValue, fieldFilter, CascadedLookupParentColumn);
                }
                if (!string.IsNullOrEmpty(_filterOperand))
                {
                    CascadedLookupField parentCascadedLookupColumn = CascadedLookupParentColumn as CascadedLookupField;
                    // Chaining is done only when the parent looks up the same list, compared
                    // case-insensitively, because the parent's operand names columns of that list.
                    // For example, City filtered by Region, where Region is filtered by Country,
                    // gives Region eq X And Country eq Y.
                    if (parentCascadedLookupColumn != null &&
                        string.Equals(parentCascadedLookupColumn.LookupList,
                                      LookupList,
                                      System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Recurses up the parent chain against this field's lookup web and list.
                        // Each parent caches its own operand.
                        string parentFilterOperand = parentCascadedLookupColumn.GetFilterQueryOperand(false, lookupWeb,
                                                                                                      lookupList);
                        if (!string.IsNullOrEmpty(parentFilterOperand))
                        {
                            string filterOperand = QueryBuilder.UnionOperands("And",
                                                                              new[]
                                                                                  {_filterOperand, parentFilterOperand});
                            _filterOperand = filterOperand;
                        }
                    }
                }
            }
            return _filterOperand;
        }

        public override BaseFieldControl FieldRenderingControl
        {
            [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
            get
            {
                BaseFieldControl control = null;
                // The multi-value control is used when the field allows several values, and the
                // single-value control otherwise.
                if (AllowMultipleValues)
                {
                    control = new CascadedMultipleLookupFieldControl();
                }
                else
                {
                    control = new CascadedLookupFieldControl();
                }

                // Ties the new control to this field by internal name.
                control.FieldName = this.InternalName;
                return control;
            }
        }

        protected override void RegisterFieldCustomProperties()
        {
            // Base properties are registered first, then this type's four. Only the adding type
            // and the link text get defaults.
            base.RegisterFieldCustomProperties();

            TryCatch.Run(delegate
            {
                Helper.RegisterFieldProperty(PROPERTY_ItemsAddingType, false, (int)PROPERTY_ItemsAddingType_DEFAULT);
                Helper.RegisterFieldProperty(PROPERTY_AddNewLinkText, false, PROPERTY_AddNewLinkText_DEFAULT);
                Helper.RegisterFieldProperty(PROPERTY_ParentLookupColumn, false);
                Helper.RegisterFieldProperty(PROPERTY_FilteredLookupColumn, false);
            });
        }

        /// <summary>
        /// Keeps the first entry for each non-empty text and removes later ones; entries with empty
        /// text stay. Texts are compared, not IDs, so 1;#A and 4;#A are duplicates. For example, A,
        /// B, A, C becomes A, B, C.
        /// </summary>
        private void RemoveDuplicatedValues(SPFieldLookupValueCollection defValues)
        {
            if (defValues != null)
            {
                Hashtable dict = new Hashtable();

                int i = 0;
                while (i < defValues.Count)
                {
                    bool removed = false;

                    SPFieldLookupValue valueLookup = defValues[i];
                    if (valueLookup != null && !string.IsNullOrEmpty(valueLookup.LookupValue))
                    {
                        string strText = valueLookup.LookupValue;
                        // The Hashtable indexer returns null for a key it does not hold, which
                        // marks the first occurrence.
                        if (dict[strText] == null)
                        {
                            dict[strText] = new object();
                        }
                        else
                        {
                            defValues.Remove(valueLookup);
                            removed = true;
                        }
                    }

                    if (!removed)
                    {
                        // The index advances only when nothing was removed, since Remove shifts
                        // later entries down into position i.
                        i++;
                    }
                }
            }
        }
    }
}
