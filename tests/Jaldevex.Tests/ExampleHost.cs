using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Jaldevex.Tests
{
    /// <summary>The example host started under Mono on a free port, and a browser's part: GET a form, post it back.</summary>
    public sealed class ExampleHost : IDisposable
    {
        private readonly Process _process;
        public readonly string Url;
        private string _lastPath = "/";

        public ExampleHost()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;

            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Repository.PathOf("example/site/bin/Jaldevex.Example.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["JALDEVEX_PORT"] = port.ToString();
            _process = Process.Start(start);
            for (int i = 0; i < 120 && !Answers(); i++)
            {
                Thread.Sleep(500);
            }
        }

        private bool Answers()
        {
            try { Get("/"); return true; }
            catch (WebException) { return false; }
        }

        public string Get(string path)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                _lastPath = path;
                return client.DownloadString(Url + path);
            }
        }

        /// <summary>Posts the page's form back with its hidden fields and the given fields, as the browser would (signed in as user, if given).</summary>
        public string PostBack(string page, NameValueCollection fields, string user = null)
        {
            NameValueCollection form = new NameValueCollection();
            foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\" />"))
            {
                form[hidden.Groups[1].Value] = HttpUtility.HtmlDecode(hidden.Groups[2].Value);
            }
            // A given field replaces the page's own, as __doPostBack sets __EVENTTARGET and __EVENTARGUMENT.
            foreach (string name in fields)
            {
                form[name] = fields[name];
            }
            string action = HttpUtility.HtmlDecode(Regex.Match(page, "<form method=\"post\"[^>]* action=\"([^\"]*)\"").Groups[1].Value);
            // The action is relative to the page's address (Mono writes a rewritten page's as /ListForm.aspx?...).
            _lastPath = new Uri(new Uri(Url + _lastPath), action).PathAndQuery;
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                if (user != null)
                {
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":"));
                }
                return Encoding.UTF8.GetString(client.UploadValues(Url + _lastPath, form));
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
