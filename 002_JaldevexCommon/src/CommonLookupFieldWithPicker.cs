/*
 * Edits the value of a CommonLookupField through a CommonLookupEntityEditor picker instead of a
 * plain lookup list. CreateChildControls adds a hidden input and the editor, and sets the editor
 * up from the field's picker data and its multi-value setting. Writing Value turns a lookup string
 * or lookup object into resolved picker entities. Reading Value turns those entities back into an
 * SPFieldLookupValue or an SPFieldLookupValueCollection. Validate checks a required field against
 * what Value returns.
 */
using Microsoft.SharePoint.WebControls;
using System.Collections;
using Microsoft.SharePoint;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;

namespace Jaldevex.Common
{
    /// <summary>
    /// 代表去掉“修改所有项”一项的查找字段控件。
    /// </summary>
    public class CommonLookupFieldWithPicker : BaseFieldControl
    {
        #region Fields

        /// <summary>
        /// Null until CreateChildControls assigns it. Value and SetFieldControlValue test for null
        /// before they use it.
        /// </summary>
        private CommonLookupEntityEditor lookupEditor;

        #endregion


        #region Properties

        /// <summary>
        /// Chooses between the single and multi shapes in Value, SetFieldControlValue and Validate.
        /// The cast throws InvalidCastException if Field is not a CommonLookupField.
        /// </summary>
        private bool AllowMultipleValues
        {
            get
            {
                return ((CommonLookupField)this.Field).AllowMultipleValues;
            }
        }


        #endregion


        #region Implements

        /// <summary>
        /// The Value getter and setter both call EnsureChildControls, so this runs before any value
        /// is read or written.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            TryCatch.Run(delegate
            {
                HtmlInputHidden hidden = new HtmlInputHidden();
                hidden.ID = "HiddenLookupWithPickerValue";
                this.Controls.Add(hidden);

                lookupEditor = new CommonLookupEntityEditor();
                lookupEditor.ID = "LookupWithPickerFld";

                lookupEditor.ValidatorEnabled = true;

                this.Controls.Add(lookupEditor);

                // The editor is set up from the field's own picker data, and MultiSelect follows
                // AllowMultipleValues, so the number of entities the editor holds matches the
                // shape Value returns.
                CommonLookupPickerData pickerData = ((CommonLookupField)this.Field).ToPickerData();
                lookupEditor.SetCustomProperty(pickerData);
                lookupEditor.MultiSelect = AllowMultipleValues;

            });
        }

        /// <summary>
        /// Lets a subclass reach BaseFieldControl's rendering directly.
        /// </summary>
        protected virtual void OwnRender(HtmlTextWriter writer)
        {
            base.Render(writer);
        }

        /// <summary>
        /// Every lookup id goes through GetEntityById, and ids that resolve to no entity are
        /// dropped. For example, "3;#Alpha;#5;#Beta" in multi mode gives ids 3 and 5; if 5 does not
        /// resolve, only the entity for 3 is shown.
        /// </summary>
        protected void SetFieldControlValue(object value)
        {
            TryCatch.Run(delegate
            {
                if (this.lookupEditor != null)
                {
                    ArrayList pickerEntities = new ArrayList();
                    // The editor is cleared first, so a value of any other type, or a single id
                    // with no entity, leaves the editor empty.
                    this.lookupEditor.Entities.Clear();

                    // An item gives a lookup value as its "id;#text" string.
                    if (value is string)
                    {
                        // The same string is parsed as a collection or as a single value,
                        // depending on AllowMultipleValues.
                        value = AllowMultipleValues ? (object)new SPFieldLookupValueCollection((string)value) : new SPFieldLookupValue((string)value);
                    }

                    if (value is SPFieldLookupValueCollection)
                    {
                        SPFieldLookupValueCollection lookupValueCollection = value as SPFieldLookupValueCollection;
                        foreach (SPFieldLookupValue item in lookupValueCollection)
                        {
                            PickerEntity pickerEntity = this.lookupEditor.GetEntityById(item.LookupId);
                            if (pickerEntity != null)
                                pickerEntities.Add(pickerEntity);
                        }

                        // In multi mode UpdateEntities is called even when the list is empty. In
                        // single mode it is called only when an entity was found.
                        this.lookupEditor.UpdateEntities(pickerEntities);
                    }
                    else if (value is SPFieldLookupValue)
                    {
                        SPFieldLookupValue fieldLookupValue = value as SPFieldLookupValue;

                        PickerEntity pickerEntity = this.lookupEditor.GetEntityById(fieldLookupValue.LookupId);
                        if (pickerEntity != null)
                        {
                            pickerEntities.Add(pickerEntity);

                            this.lookupEditor.UpdateEntities(pickerEntities);
                        }
                    }
                }

            });
        }

        public override void Validate()
        {
            // If the control is read-only, don't perform any validation on the
            // values. Just exit immediately.
            if (this.ControlMode != SPControlMode.Display)
            {

                // If the base class has validated the value (typically, validated against the 
                // "Required field" property) and the user has entered a valid value, check for 
                // consistency between the items the user has entered and whether the column 
                // allows multiple values. 
                if (this.IsValid == true)
                {
                    // The base check runs first and may set IsValid to false; the required-field
                    // checks below then are skipped, so its message stays.
                    base.Validate();
                    if (this.IsValid && this.Field.Required == true)
                    {
                        // If we allow multiple values, verify the collection contains at least one element.
                        if (this.AllowMultipleValues)
                        {
                            // In multi mode Value returns an empty collection when nothing is
                            // resolved, so a Count of 0 means a required value is missing.
                            if ((this.Value as SPFieldLookupValueCollection).Count == 0)
                            {
                                this.ErrorMessage = SPResource.GetString("MissingRequiredField", new object[0]);
                                this.IsValid = false;
                            }
                        }
                        // Otherwise since multiple values are not allowed, ensure that the value entered
                        // represents a valid lookup ID.
                        else if ((this.Value as SPFieldLookupValue).LookupId <= 0)
                        {
                            // When no entity is resolved, Value returns a default
                            // SPFieldLookupValue. A LookupId of zero or less is treated as
                            // missing.
                            this.ErrorMessage = SPResource.GetString("MissingRequiredField", new object[0]);
                            this.IsValid = false;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Each resolved entity becomes "Key;#Description". For example, entities with Key "3" and
        /// "Alpha", and Key "5" and "Beta", give "3;#Alpha;#5;#Beta", which is a collection of two
        /// lookups.
        /// </summary>
        public override object Value
        {
            get
            {
                // Makes sure the editor has been created before its resolved entities are read.
                base.EnsureChildControls();

                if (this.lookupEditor == null)
                {
                    return null;
                }
                else
                {
                    ArrayList resolvedEntities = this.lookupEditor.ResolvedEntities;

                    if (this.AllowMultipleValues)
                    {
                        string values = string.Empty;
                        if (resolvedEntities.Count > 0)
                        {
                            foreach (PickerEntity entity in resolvedEntities)
                            {
                                // The separator goes only between pairs, so the string never
                                // starts with ";#".
                                if (values.Length > 0)
                                {
                                    values = values + ";#";
                                }
                                values = values + entity.Key + ";#" + entity.Description;
                            }
                        }

                        if (!string.IsNullOrEmpty(values))
                        {
                            return new SPFieldLookupValueCollection(values);
                        }

                        return new SPFieldLookupValueCollection();
                    }
                    else
                    {
                        string values = string.Empty;
                        if (resolvedEntities.Count > 0)
                        {
                            // In single mode only the first resolved entity is used, and any
                            // others are ignored.
                            PickerEntity entity = resolvedEntities[0] as PickerEntity;
                            values = values + entity.Key + ";#" + entity.Description;
                        }

                        if (!string.IsNullOrEmpty(values))
                        {
                            return new SPFieldLookupValue(values);
                        }

                        return new SPFieldLookupValue();
                    }
                }
            }
            set
            {
                // Without this call the editor could still be null, and SetFieldControlValue would
                // skip setting the value.
                base.EnsureChildControls();
                this.SetFieldControlValue(value);
            }
        }

        #endregion
    }
}
