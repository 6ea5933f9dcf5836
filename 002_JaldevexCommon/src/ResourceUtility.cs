using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Web;
using System.Web.UI;

namespace Jaldevex.Common
{
    ////Summary: This class is purely for copying resource related methods of Microsft.SharePoint.Utilities.SPResource class.
    public class ResourceUtility
    {
        public static string GetResourceString(string strId)
        {
            return GetResourceString(strId, new object[0]);
        }


        public static string GetResourceString(string strId, params object[] values)
        {
            string content = HttpContext.GetGlobalResourceObject("wss", strId, CultureInfo.CurrentUICulture) as string;
            return SubstituteArgumentValues(content, values);
        }

        /// <summary>
        /// Replaces %1, %2 and so on with values in order; for example "%1 of %2" with (3, 5)
        /// becomes "3 of 5". A resource that is missing gives null, whatever the values.
        /// </summary>
        internal static string SubstituteArgumentValues(string format, params object[] values)
        {
            for (int i = 0; format != null && i < values.Length; i++)
            {
                string find = "%" + (i + 1).ToString(CultureInfo.InvariantCulture);

                format = format.Replace(find, values[i].ToString());
            }
            return format;
        }
    }
}
