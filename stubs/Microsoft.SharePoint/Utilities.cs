// Stand-in for SharePoint 2010's utilities (Microsoft.SharePoint.Utilities) and core resource
// strings (Microsoft.SharePoint.SPResource): not SharePoint, only the types and members this
// project calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint
{
    /// <summary>SharePoint's own UI strings that the project shows, in English.</summary>
    public static class SPResource
    {
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            { "MissingRequiredField", "You must specify a value for this required field." },
            { "LookupFieldNoneOption", "(None)" },
            { "PrependIdFormat", "{0} - {1}" },
            { "InputLengthGreaterThanMaxLength", "The value of this field may not contain more than {0} characters." },
            { "TooManyIndexedFieldsFromFldEdit", "This list has the maximum of {0} indexed columns." },
            { "InvalidQueryString", "The query string parameter {0} is not valid." },
            { "InvalidPrimaryLookup", "The primary lookup column is not valid." },
            { "CannotCreateFieldOfGivenType", "A column of type {0} cannot be created here." },
            { "DependentLookupsNotDeleted", "These dependent lookup columns could not be deleted:" },
        };

        public static string GetString(string strName, params object[] values)
        {
            string format;
            if (!Strings.TryGetValue(strName, out format)) throw new ArgumentException("No SharePoint resource string " + strName);
            return values == null || values.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, values);
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags { Default = 0, CheckUrl = 1, Trusted = 2, RelativeToLayoutsPage = 4, UseSource = 8, RelativeToLocalizedLayoutsPage = 16, DoNotEncodeUrl = 32, DoNotEndResponse = 64, Static = 128 }

    public static partial class SPUtility
    {
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            if ((flags & SPRedirectFlags.UseSource) != 0 && !string.IsNullOrEmpty(context.Request.QueryString["Source"]))
                url = context.Request.QueryString["Source"];
            else if ((flags & SPRedirectFlags.RelativeToLayoutsPage) != 0)
                url = "/_layouts/" + url;
            context.Response.Redirect(url, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }

        /// <summary>
        /// The localizable flag is ignored here, and the name is only joined to /_layouts/.
        /// </summary>
        public static string MakeBrowserCacheSafeLayoutsUrl(string name, bool localizable) { return "/_layouts/" + name.TrimStart('/'); }

        public static string MapToIcon(SPWeb web, string fileName, string progId)
        {
            string ext = System.IO.Path.GetExtension(fileName ?? string.Empty).TrimStart('.').ToLowerInvariant();
            return ext.Length == 0 ? "icgen.gif" : "ic" + ext + ".gif";
        }

        public static Pair MapWebToIcon(SPWeb web) { return new Pair("SharePointFoundation16.png", "SharePointFoundation16.png"); }

        public static DateTime CreateSystemDateTimeFromXmlDataDateTimeFormat(string strDT)
        {
            return DateTime.Parse(strDT, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtValue)
        {
            return dtValue.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>A lookup on a list of its own web can enforce a relationship.</summary>
        public static bool DoesFieldSupportIsRelationship(SPField field)
        {
            SPFieldLookup lookup = field as SPFieldLookup;
            return lookup != null && field.ParentList != null && (lookup.LookupWebId == Guid.Empty || lookup.LookupWebId == field.ParentList.ParentWeb.ID);
        }

        /// <summary>
        /// Always true in this stub, unlike SharePoint, which checks the request's form digest.
        /// </summary>
        public static bool ValidateFormDigest() { return true; }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(object value) { return value == null ? null : HttpUtility.HtmlEncode(value.ToString()); }
        public static string HtmlDecode(string value, bool deep) { return HttpUtility.HtmlDecode(value); }
        public static string HtmlEncodeAllowSimpleTextFormatting(string value) { return HttpUtility.HtmlEncode(value); }
        public static string NoEncode(string value) { return value; }
        public static string UrlKeyValueEncode(object value) { return value == null ? null : HttpUtility.UrlEncode(value.ToString()); }

        public static string EcmaScriptStringLiteralEncode(string value)
        {
            return value == null ? null : HttpUtility.JavaScriptStringEncode(value).Replace("<", "\\u003c").Replace(">", "\\u003e");
        }
    }

    public static class SPUrlUtility
    {
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            if (string.IsNullOrEmpty(baseUrlPath)) return additionalNodes;
            if (string.IsNullOrEmpty(additionalNodes)) return baseUrlPath;
            return baseUrlPath.TrimEnd('/') + "/" + additionalNodes.TrimStart('/');
        }
    }

    public class DateOptions
    {
        public DateOptions(string lcid, SPCalendarType calendarType, string workWeek, string firstDayOfWeek, string hijriAdjustment, string timeSpan, string selectedDate)
        {
        }
    }
}
