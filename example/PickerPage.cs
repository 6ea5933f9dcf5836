using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;

namespace Jaldevex.Example
{
    /// <summary>
    /// SharePoint's /_layouts/Picker.aspx: it runs the picker dialog page of the type its query string
    /// names (PickerDialogType).
    /// </summary>
    public class PickerPage : Page
    {
        public override void ProcessRequest(HttpContext context)
        {
            Type dialogType = Type.GetType(context.Request.QueryString["PickerDialogType"], true);
            if (!typeof(PickerDialog).IsAssignableFrom(dialogType))
            {
                throw new HttpException(400, "Not a picker dialog type");
            }
            ((PickerDialog)Activator.CreateInstance(dialogType)).ProcessRequest(context);
        }
    }
}
