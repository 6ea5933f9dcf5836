/*
 * Adds the embedded cascadedlookup.js resource to the page's ScriptManager and registers a startup
 * script that creates the client component for each editable cascaded lookup. The descriptor is
 * attached to the field's content div and carries the parent column's title, internal name and,
 * when found, the client ID of the parent control, which the script uses to find the control it
 * depends on.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using Jaldevex.Common;
using System.Collections.Generic;
using Microsoft.SharePoint;

[assembly: WebResource("Jaldevex.CascadedLookup.Layouts.Jaldevex.CascadedLookup.cascadedlookup.js", "text/javascript")]

namespace Jaldevex.CascadedLookup
{
    internal class ScriptControl
    {
        public static void BuildScripts(BaseFieldControl fieldControl, Control ctrlContent)
        {
            TryCatch.Run(delegate
            {
                if (fieldControl.ControlMode == SPControlMode.Edit || fieldControl.ControlMode == SPControlMode.New)
                {
                    CascadedLookupField cascadedLookupField = fieldControl.Field as CascadedLookupField;

                    ScriptReference sr = new ScriptReference(
                        "Jaldevex.CascadedLookup.Layouts.Jaldevex.CascadedLookup.cascadedlookup.js",
                        typeof(CascadedLookupField).Assembly.FullName);
                    // The reference is added on every call, for each field control on the page.
                    ScriptManager.GetCurrent(fieldControl.Page).Scripts.Add(sr);

                    CascadedLookupScriptControlDescriptor cs = new CascadedLookupScriptControlDescriptor(
                        "Jaldevex.CascadedLookup.CascadedLookup", ctrlContent);
                    // A field without a parent column gets no parentColumn property, so its client
                    // component has no parent to track.
                    SPField parentColumn = cascadedLookupField.CascadedLookupParentColumn;
                    if (null != parentColumn)
                    {
                        Dictionary<string, string> pColumn = new Dictionary<string, string>();
                        pColumn.Add("Title", parentColumn.Title);
                        pColumn.Add("InternalName", parentColumn.InternalName);
                        // The parent is resolved from the field control through the helper;
                        // ClientID is left out when no parent control is on the form.
                        string parentClientID = GetParentControlID(fieldControl, parentColumn.InternalName);
                        if (!string.IsNullOrEmpty(parentClientID))
                        {
                            pColumn.Add("ClientID", parentClientID);
                        }
                        cs.AddProperty("parentColumn", pColumn);
                    }
                    string csScript = cs.GetScript();

                    // The key combines the content div's UniqueID with "startup", so each field
                    // registers its script only once per page, even if PreRender runs the builder
                    // repeatedly.
                    ScriptManager.RegisterStartupScript(ctrlContent, typeof(CascadedLookupField), ctrlContent.UniqueID + "startup", csScript, true);
                }
            });
        }

        static string GetParentControlID(BaseFieldControl fieldControl, String parentColumnName)
        {
            BaseFieldControl parent = CascadedLookupHelper.GetParentCascadedControl(fieldControl);
            return null == parent ? null : parent.ClientID;
        }
    }
}
