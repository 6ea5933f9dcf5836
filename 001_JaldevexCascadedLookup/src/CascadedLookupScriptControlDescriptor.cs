/*
 * Describes a cascaded lookup control for client script. It is keyed by the control's ClientID,
 * carries its UniqueID as the "name" property, and exposes GetScript publicly.
 */
using System.Web.UI;

namespace Jaldevex.CascadedLookup
{
    internal class CascadedLookupScriptControlDescriptor : ScriptControlDescriptor
    {
        public CascadedLookupScriptControlDescriptor(string type, Control ctrl)
            : base(type, ctrl.ClientID)
        {
            AddProperty("name", ctrl.UniqueID);
        }

        public new string GetScript()
        {
            return base.GetScript();
        }
    }
}
