/*
 * Adds a client-side link for editing the item that a single-value lookup control points to.
 * OnPreRender checks the lookup field's settings. RenderEditLink then gets the edit form URL of
 * the lookup list and attaches script to the text box or, when there is none, to the drop-down
 * list. It also registers the script resource and a page flag asking the browser script to open
 * the form in a dialog.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Jaldevex.Common.Common;

[assembly: WebResource("Jaldevex.SharePoint.Common.CommonLookup.Scripts.editlookup.js", "text/javascript")]

namespace Jaldevex.Common
{
    public class EditLinkImpl
    {
        private DropDownList _list;
        private BaseFieldControl _lookupFieldConrol;
        
        private TextBox _text;

        /// <summary>
        /// Either control may be null; RenderEditLink uses the text box when both are given and
        /// falls back to the drop-down list.
        /// </summary>
        public EditLinkImpl(BaseFieldControl lookupField, DropDownList list, TextBox text)
        {
            _lookupFieldConrol = lookupField;
            _list = list;
            _text = text;
        }

        public void OnPreRender()
        {
            CommonLookupField field = (CommonLookupField)_lookupFieldConrol.Field;
            // Only lookups that have item editing on, take a single value and are shown without
            // the picker dialog get the link; every other combination renders nothing extra.
            if (field.LookupEditItem && !field.AllowMultipleValues && !field.UsePickerDialog)
            {
                RenderEditLink();
            }
        }

        private void RenderEditLink()
        {
            WebResourceManager.RegisterScriptResource(_lookupFieldConrol, typeof(EditLinkImpl), "Jaldevex.SharePoint.Common.CommonLookup.Scripts.editlookup.js");

            WebControl control;
            string urlEdit = "";
            CommonLookupField field = (CommonLookupField)_lookupFieldConrol.Field;

            // urlEdit is assigned only inside the callback, so if the callback does not run it
            // stays empty and no script or dialog flag is registered.
            CommonLookupField.OpenLookupWeb(field, delegate(SPWeb web, SPList list, SPField fld)
            {
                urlEdit = Utility.Url.GetListFormUrl(web, list, PAGETYPE.PAGE_EDITFORM, true);
            });

            if (!string.IsNullOrEmpty(urlEdit))
            {
                control = _text;
                if (control == null && _list != null)
                {
                    control = _list;

                    string onchange = control.Attributes["onchange"];
                    // The update call is put in front of the handler already on the list, so it
                    // runs before that handler; the text box path adds no onchange handler.
                    control.Attributes["onchange"] = "Lookup_UpdateEditLink(this);" + (string.IsNullOrEmpty(onchange) ? "" : onchange);
                }
                if (control != null)
                {
                    // The third argument is false only on a postback where the field control
                    // failed validation, and true in every other case.
                    string script = string.Format("Lookup_RegisterItemEditMode('{0}','{1}', {2});", control.ClientID, urlEdit, (_lookupFieldConrol.Page.IsPostBack && !_lookupFieldConrol.IsValid) ? "false" : "true");
                    WebResourceManager.RegisterControlConstructionCode(control, typeof(EditLinkImpl), script);
                }

                WebResourceManager.RegisterStartupScript(_lookupFieldConrol, typeof(EditLinkImpl), "LookupEditInDialog", "window.Lookup_OpenInDialog=true;");
            }
        }
    }
}
