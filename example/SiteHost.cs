using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;

namespace Jaldevex.Example
{
    /// <summary>Runs requests inside the ASP.NET application domain.</summary>
    public class SiteHost : MarshalByRefObject
    {
        /// <summary>Set when ASP.NET unloads this domain (it does when bin, Web.config or Global.asax change).</summary>
        private static readonly ManualResetEvent Unloading = new ManualResetEvent(false);

        static SiteHost()
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Unloading.Set();
        }

        /// <summary>Lives as long as the process.</summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Sets up the example site.</summary>
        public void Start(string url)
        {
            ExampleSite.Start(url);
        }

        /// <summary>Runs one request through ASP.NET and returns its response.</summary>
        /// <remarks>Throws AppDomainUnloadedException when ASP.NET drops its domain meanwhile.</remarks>
        public SiteResponse Process(SiteRequest request)
        {
            WorkerRequest worker = new WorkerRequest(request);
            HttpRuntime.ProcessRequest(worker);
            if (WaitHandle.WaitAny(new WaitHandle[] { worker.Ended, Unloading }) != 0)
            {
                throw new AppDomainUnloadedException();
            }
            return worker.Response;
        }
    }

    /// <summary>An HTTP request as plain data.</summary>
    [Serializable]
    public class SiteRequest
    {
        public string Verb;
        public string RawUrl;
        public string LocalAddress;
        public int LocalPort;
        public string RemoteAddress;
        public int RemotePort;
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body;
    }

    /// <summary>An HTTP response as plain data.</summary>
    [Serializable]
    public class SiteResponse
    {
        public int StatusCode = 200;
        public string StatusText = "OK";
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body;
    }
}
