using System;
using System.Web;

namespace Jaldevex.Common
{
    /// <summary>
    /// This class represents the collection of browser capabilities.
    /// </summary>
    public class BrowserCapabilities
    {
        private HttpRequest m_hrRequest;


        // <summary>
        // Constructor
        // </summary>
        // <param name="request">The associated HTTP request</param>
        public BrowserCapabilities(HttpRequest request)
        {
            m_hrRequest = request;
        }

        /// <summary>
        /// Gets a value indicating if the request is from IE.
        /// </summary>
        public bool IsBrowserIE
        {
            get
            {
                // Opera user agents can contain "MSIE", so Opera is excluded explicitly.
                return ((m_hrRequest.UserAgent != null) && !IsBrowserOpera && (-1 != m_hrRequest.UserAgent.IndexOf("MSIE")));
            }
        }
        /// <summary>
        /// Gets a value indicating if the request is from IE7.
        /// </summary>
        public bool IsBrowserIE7
        {
            get
            {
                // A plain substring test; it matches any user agent containing "MSIE 7.0" that is
                // not Opera.
                return ((m_hrRequest.UserAgent != null) && IsBrowserIE && (-1 != m_hrRequest.UserAgent.IndexOf("MSIE 7.0")));
            }
        }
        /// <summary>
        /// Gets a value indicating if the request is fromIE8.
        /// </summary>
        public bool IsBrowserIE8
        {
            get
            {
                return ((m_hrRequest.UserAgent != null) && IsBrowserIE && (-1 != m_hrRequest.UserAgent.IndexOf("MSIE 8.0")));
            }
        }
        /// <summary>
        /// Gets a value indicating if the request is from a gecko.
        /// </summary>
        public bool IsBrowserMozilla
        {
            get
            {
                // Substring match only, so any user agent containing "Gecko" counts, including
                // ones that say "like Gecko".
                return ((m_hrRequest.UserAgent != null) && (-1 != m_hrRequest.UserAgent.IndexOf("Gecko")));
            }
        }

        /// <summary>
        /// Gets a value indicating if the request is from a Mozilla 3.0.
        /// </summary>
        public bool IsBrowserMozilla3
        {
            get
            {
                // "Firefox/3" also matches any later version string starting with 3, such as
                // "Firefox/3.6".
                return (IsBrowserMozilla && (m_hrRequest.UserAgent != null) && (-1 != m_hrRequest.UserAgent.IndexOf("Firefox/3")));
            }
        }

        /// <summary>
        /// Gets a value indicating if the request is from Opera.
        /// </summary>
        public bool IsBrowserOpera
        {
            get
            {
                return ((m_hrRequest.UserAgent != null) && (-1 != m_hrRequest.UserAgent.IndexOf("Opera")));
            }
        }

        /// <summary>
        /// Gets a value indicating if the request is from Safari.
        /// </summary>
        public bool IsBrowserSafari
        {
            get
            {
                // Any user agent containing "Safari" counts, including browsers that add Safari to
                // their string.
                return ((m_hrRequest.UserAgent != null) && (-1 != m_hrRequest.UserAgent.IndexOf("Safari")));
            }
        }

        /// <summary>
        /// Gets a value indicating if the browser is win IE.
        /// </summary>
        public bool IsBrowserWinIE
        {
            get
            {
                return IsPlatfromWin && IsBrowserIE;
            }
        }

        /// <summary>
        /// Gets a value indicating if the browser platform is Mac.
        /// </summary>
        public bool IsPlatformMac
        {
            // Unlike the user-agent checks, this assumes Browser.Platform is not null; a null
            // platform throws.
            get { return (0 == m_hrRequest.Browser.Platform.ToUpper().IndexOf("MAC")); }
        }
        /// <summary>
        /// Gets a value indicating if the platform is Win 2000.
        /// </summary>
        public bool IsPlatformWin2000
        {
            // Case-sensitive prefix test, unlike the upper-cased Mac check.
            get { return (0 == m_hrRequest.Browser.Platform.IndexOf("Win2000")); }
        }
        /// <summary>
        /// Gets a value indicating if the platform is Win.
        /// </summary>
        public bool IsPlatfromWin
        {
            get { return (m_hrRequest.Browser.Win32); }
        }

    }
}
