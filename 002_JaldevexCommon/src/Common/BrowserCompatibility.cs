/*
 * Reports what kind of browser made the request, using ASP.NET's HttpBrowserCapabilities: Internet
 * Explorer 5.5 or later on Win32, exactly Internet Explorer 6 on Win32, or any Win32 client. The
 * Internet Explorer checks match "IE" anywhere in the browser type. IsIE55Plus counts a missing
 * Request or Browser as a match but a null context as no match.
 */
using System.Web;

namespace Jaldevex.Common.Common
{
    public class BrowserCompatibility
    {
        public static bool IsIE55Plus(HttpContext context)
        {
            if (context != null)
            {
                if (context.Request == null) return true;
                HttpBrowserCapabilities browserCaps = context.Request.Browser;
                if (browserCaps == null) return true;
                // && binds tighter than ||, so this reads "major >= 6, or major >= 5 with minor >=
                // 0.5". For example, 7.0 passes on the first test, 5.5 passes on the second, and
                // 5.0 fails both.
                if (browserCaps.Type.IndexOf("IE") >= 0
                    && browserCaps.Win32
                    && (browserCaps.MajorVersion >= 6
                    || browserCaps.MajorVersion >= 5
                    && browserCaps.MinorVersion >= 0.5))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsIE6(HttpContext context)
        {
            bool browserFound = false;
            if (context != null && context.Request != null && context.Request.Browser != null)
            {
                HttpBrowserCapabilities browserCaps = context.Request.Browser;
                browserFound = browserCaps.Type.IndexOf("IE") >= 0
                    && browserCaps.Win32
                    && browserCaps.MajorVersion == 6;
            }
            return browserFound;
        }

        public static bool IsWindows(HttpContext context)
        {
            return context.Request.Browser.Win32;
        }
    }

}
