using System;
using System.Web.Hosting;

namespace Jaldevex.CascadedLookup
{
    /// <summary>
    /// The column editor's HostingEnvironment.Impersonate: ASP.NET's where the runtime has it (on
    /// SharePoint it runs the licence checks as the application pool's identity); Mono has no Windows
    /// identities and does not implement it, so there the checks run as the process.
    /// </summary>
    internal static class HostingIdentity
    {
        public static IDisposable Impersonate()
        {
            try
            {
                return HostingEnvironment.Impersonate();
            }
            catch (NotImplementedException)
            {
                return null;
            }
        }
    }
}
