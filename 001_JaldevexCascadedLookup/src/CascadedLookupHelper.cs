/*
 * Static helpers that link cascaded lookup field controls on one list form. They locate a
 * control's parent and children by field internal name, copy the parent's current value onto the
 * child's field, and make sure an ASP.NET AJAX ScriptManager exists. Matching uses the form
 * context's FieldControlCollection, with a page-wide control search as a fallback when looking for
 * the parent.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Jaldevex.Common;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using System.Web;

namespace Jaldevex.CascadedLookup 
{
    /// <summary>
    /// Utility class for CascadedLookup 
    /// </summary>
    internal static class CascadedLookupHelper
    {
        /// <summary>
        /// Ensures the SharePoint script manager.
        /// </summary>
        /// <param name="ctrl">The CTRL.</param>
        /// <returns></returns>
        public static ScriptManager EnsureScriptManager(Control ctrl)
        {
            // A page can hold only one ScriptManager, so a new one is added under ctrl only when
            // GetCurrent finds none.
            ScriptManager scriptManager = ScriptManager.GetCurrent(ctrl.Page);
            if (scriptManager == null)
            {
                scriptManager = new ScriptManager();
                ctrl.Controls.Add(scriptManager);
            }

            return scriptManager;
        }

        /// <summary>
        /// Get child lookup fields
        /// </summary>
        /// <param name="ctrlCascadedField"></param>
        /// <returns></returns>
        public static List<BaseFieldControl> GetChildCascadedControls(BaseFieldControl ctrlCascadedField)
        {
            List<BaseFieldControl> res = new List<BaseFieldControl>();
            // Children are controls implementing ICascadedLookup whose ParentLookupFieldName
            // equals this control's internal name, ignoring case. A control with the same internal
            // name as this one is skipped. For example, a "Country" control returns the "City"
            // control whose ParentLookupFieldName is "country". With no internal name the list is
            // empty.
            string columnName = FieldUtility.GetFieldInternalName(ctrlCascadedField);
            if (!string.IsNullOrEmpty(columnName))
            {
                System.Collections.ArrayList fieldControlList = ctrlCascadedField.ItemContext.FormContext.FieldControlCollection;
                for(int i = 0; i< fieldControlList.Count; i++)
                {
                    BaseFieldControl ctrl = fieldControlList[i] as BaseFieldControl;
                    var cf = ctrl as ICascadedLookup;
                    if (ctrl != null && cf != null && ctrl != null
                        && FieldUtility.GetFieldInternalName(ctrl) != columnName
                        && columnName.Equals(cf.ParentLookupFieldName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        res.Add(ctrl);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Get parent cascaded lookup control
        /// </summary>
        /// <param name="ctrlCascadedField"></param>
        /// <returns></returns>
        public static BaseFieldControl GetParentCascadedControl(BaseFieldControl ctrlCascadedField)
        {
            BaseFieldControl lookupFieldCtrl_Parent = null;

            // The first form-context control whose internal name matches
            // CascadedLookupParentColumnName wins. If none matches, every BaseFieldControl on the
            // page is searched, and null is returned when both searches fail.
            CascadedLookupField cascadeLookupField = ctrlCascadedField.Field as CascadedLookupField;

            System.Collections.ArrayList fieldControlList = ctrlCascadedField.ItemContext.FormContext.FieldControlCollection;

            for (int i = 0; i < fieldControlList.Count; i++)
            {
                BaseFieldControl ctrl = fieldControlList[i] as BaseFieldControl;
                if (ctrl != null && FieldUtility.GetFieldInternalName(ctrl).Equals(cascadeLookupField.CascadedLookupParentColumnName, StringComparison.InvariantCultureIgnoreCase))
                {
                    lookupFieldCtrl_Parent = ctrl;
                    break;
                }
            }
            if (lookupFieldCtrl_Parent == null)
            {
                List<BaseFieldControl> controls = ControlUtility.GetChildControlsByType<BaseFieldControl>(ctrlCascadedField.Page);
                foreach (BaseFieldControl ctrl in controls)
                {
                    if (ctrl != null && FieldUtility.GetFieldInternalName(ctrl).Equals(cascadeLookupField.CascadedLookupParentColumnName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return ctrl;
                    }
                }
                
            }
            return lookupFieldCtrl_Parent;
        }

        /// <summary>
        /// Refresh cascaded lookup value
        /// </summary>
        /// <param name="ctrlCascadedField"></param>
        public static void RefreshCascadedFilterLookupValue(BaseFieldControl ctrlCascadedField)
        {
            CascadedLookupField cascadeLookupField = ctrlCascadedField.Field as CascadedLookupField;

            BaseFieldControl lookupFieldCtrl_Parent = GetParentCascadedControl(ctrlCascadedField);

            object value = null;
             
            if (lookupFieldCtrl_Parent != null)
            {
                // On a postback the parent's Value holds the user's current choice. On the first
                // load the stored ItemFieldValue of the item being edited is preferred, falling
                // back to Value when it is null, as on a New form.
                if (ctrlCascadedField.Page.IsPostBack)
                {
                    value = lookupFieldCtrl_Parent.Value;
                }
                else
                {
                    value = lookupFieldCtrl_Parent.ItemFieldValue ?? lookupFieldCtrl_Parent.Value;
                }

                // Both the parent's value and its SPField are stored on this field for later
                // filtering. When no parent control is found, the field is left unchanged.
                cascadeLookupField.ParentValue = value;
                cascadeLookupField.CascadedLookupParentColumn = lookupFieldCtrl_Parent.Field;
            }
        }
    }
}
