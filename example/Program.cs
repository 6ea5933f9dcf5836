/*
 * Runs the site as a standalone loopback web server. Main takes the port from an environment
 * variable or the app settings, creates an ASP.NET application host over the folder above the
 * executable, and then serves HttpListener requests one at a time. Each request is filtered by
 * MayServe, copied by ReadRequest into serializable data, run through the host, and copied back by
 * WriteResponse. When the host's domain has been unloaded, Main starts a new host and reruns the
 * same request once; any other failure is logged, the connection is aborted, and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Web.Hosting;

namespace Jaldevex.Example
{
    /// <summary>Serves the example site on 127.0.0.1 with HttpListener and ASP.NET.</summary>
    internal static class Program
    {
        /// <summary>Folders of the site that are never served, as in IIS.</summary>
        private static readonly string[] HiddenFolders =
        {
            "bin", "app_code", "app_data", "app_browsers", "app_globalresources", "app_localresources", "app_webreferences"
        };

        private static void Main()
        {
            // The environment variable wins over the Port app setting, and an empty variable
            // counts as unset.
            string port = Environment.GetEnvironmentVariable("JALDEVEX_PORT");
            if (string.IsNullOrEmpty(port))
            {
                port = ConfigurationManager.AppSettings["Port"];
            }

            // The exe lives in <site>/bin.
            string binDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            // siteDir is the parent of the folder holding the executable.
            string siteDir = Path.GetDirectoryName(binDir);
            string url = "http://127.0.0.1:" + port + "/";
            SiteHost host = StartHost(siteDir, url);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Console.WriteLine("Serving " + siteDir + " at " + url);

            // Requests are handled one after another on this thread: GetContext blocks until the
            // next one arrives, so a slow request delays all the others.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    // Refused paths get a bare 404 and never reach ASP.NET.
                    if (!MayServe(context.Request.RawUrl))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        continue;
                    }
                    SiteRequest request = ReadRequest(context.Request);
                    SiteResponse response;
                    try
                    {
                        response = host.Process(request);
                    }
                    catch (AppDomainUnloadedException)
                    {
                        // ASP.NET unloads its domain when bin, Web.config or Global.asax change.
                        Console.WriteLine("Restarting the site");
                        // The stale host is replaced and the request is retried once; a second
                        // unload during the retry falls through to the outer catch.
                        host = StartHost(siteDir, url);
                        response = host.Process(request);
                    }
                    WriteResponse(response, context.Response);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    // Abort closes the connection without sending a response, and the loop
                    // continues with the next request.
                    context.Response.Abort();
                }
            }
        }

        /// <summary>Creates the ASP.NET domain of the site and starts the site in it.</summary>
        private static SiteHost StartHost(string siteDir, string url)
        {
            // CreateApplicationHost makes a new application domain rooted at siteDir with virtual
            // path "/" and returns a proxy to a SiteHost inside it; Start then runs in that
            // domain.
            SiteHost host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", siteDir);
            host.Start(url);
            return host;
        }

        /// <summary>False for a path outside the site or in one of its hidden folders.</summary>
        private static bool MayServe(string rawUrl)
        {
            // The query is cut off and the path unescaped before the checks, so percent-encoded
            // dots and slashes are tested in decoded form.
            string path = Uri.UnescapeDataString(rawUrl.Split('?')[0]);
            // Refuses any path that lacks a leading slash, contains "/.." anywhere, or contains a
            // backslash.
            if (!path.StartsWith("/") || path.Contains("/..") || path.Contains("\\"))
            {
                return false;
            }
            // Only the first segment decides. "/bin/x.dll" and "/Bin/x.dll" give "bin" and are
            // refused, while "/" gives an empty segment and is served.
            string folder = path.Split('/')[1].ToLowerInvariant();
            return Array.IndexOf(HiddenFolders, folder) < 0;
        }

        /// <summary>Copies the request into plain data that can cross to the ASP.NET domain.</summary>
        private static SiteRequest ReadRequest(HttpListenerRequest request)
        {
            SiteRequest siteRequest = new SiteRequest();
            siteRequest.Verb = request.HttpMethod;
            siteRequest.RawUrl = request.RawUrl;
            siteRequest.LocalAddress = request.LocalEndPoint.Address.ToString();
            siteRequest.LocalPort = request.LocalEndPoint.Port;
            siteRequest.RemoteAddress = request.RemoteEndPoint.Address.ToString();
            siteRequest.RemotePort = request.RemoteEndPoint.Port;
            // Repeated headers are kept as separate pairs, one per value.
            foreach (string name in request.Headers.AllKeys)
            {
                foreach (string value in request.Headers.GetValues(name))
                {
                    siteRequest.Headers.Add(new KeyValuePair<string, string>(name, value));
                }
            }
            using (MemoryStream body = new MemoryStream())
            {
                // Without a body the array is empty rather than null, so the worker's body-length
                // calls see 0.
                if (request.HasEntityBody)
                {
                    request.InputStream.CopyTo(body);
                }
                siteRequest.Body = body.ToArray();
            }
            return siteRequest;
        }

        /// <summary>Writes the site's response back to the client.</summary>
        private static void WriteResponse(SiteResponse siteResponse, HttpListenerResponse response)
        {
            response.StatusCode = siteResponse.StatusCode;
            response.StatusDescription = siteResponse.StatusText;
            foreach (KeyValuePair<string, string> header in siteResponse.Headers)
            {
                // Names are compared case-insensitively. Content-Type and Location go through
                // their dedicated properties, and the framing headers are dropped because
                // HttpListener sets length and connection handling itself.
                switch (header.Key.ToLowerInvariant())
                {
                    case "content-type":
                        response.ContentType = header.Value;
                        break;
                    case "location":
                        response.RedirectLocation = header.Value;
                        break;
                    case "content-length":
                    case "transfer-encoding":
                    case "connection":
                    case "keep-alive":
                        break;
                    default:
                        response.AppendHeader(header.Key, header.Value);
                        break;
                }
            }
            // Process returns only after the worker has set Body, so the exact length can be sent
            // with the whole body.
            response.ContentLength64 = siteResponse.Body.Length;
            response.OutputStream.Write(siteResponse.Body, 0, siteResponse.Body.Length);
            response.Close();
        }
    }
}
