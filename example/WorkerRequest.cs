/*
 * Adapts one SiteRequest to ASP.NET's worker-request interface and gathers everything ASP.NET
 * sends back into a SiteResponse. The constructor splits the raw URL into file path, path info and
 * query, and the getters answer ASP.NET from those parts and from the stored headers and body.
 * Status, headers and body bytes accumulate as ASP.NET sends them. EndOfRequest, which may be
 * called more than once, freezes the body into Response and sets Ended, the handle SiteHost waits
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.Win32.SafeHandles;

namespace Jaldevex.Example
{
    /// <summary>Gives one plain-data request to ASP.NET and collects its response.</summary>
    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly SiteRequest request;
        private readonly string filePath;
        private readonly string pathInfo;
        private readonly string query;
        /// <summary>
        /// Collects body bytes from every SendResponse call until EndOfRequest copies them out.
        /// </summary>
        private readonly MemoryStream body = new MemoryStream();

        /// <summary>The collected response; complete once <see cref="Ended"/> is set.</summary>
        internal readonly SiteResponse Response = new SiteResponse();

        /// <summary>Set when ASP.NET has ended the request.</summary>
        internal readonly ManualResetEvent Ended = new ManualResetEvent(false);

        /// <summary>Splits the request's URL into file path, path info and query string.</summary>
        internal WorkerRequest(SiteRequest request)
            : base(string.Empty, string.Empty, null)
        {
            this.request = request;
            string path = request.RawUrl;
            query = string.Empty;
            // Only the first '?' separates, so "/a.aspx?x=1?y" gives the query "x=1?y"; the query
            // stays escaped while the path is unescaped.
            int mark = path.IndexOf('?');
            if (mark >= 0)
            {
                query = path.Substring(mark + 1);
                path = path.Substring(0, mark);
            }
            path = Uri.UnescapeDataString(path);

            // "/a/page.aspx/more": the file is the first part that exists, the rest is path info.
            filePath = path;
            pathInfo = string.Empty;
            // Tries each prefix that ends before a slash, shortest first: for "/a/page.aspx/more"
            // it tests "/a", then "/a/page.aspx", which exists, leaving "/more" as path info. If
            // no prefix is a file, the whole path stays the file path.
            for (int slash = path.IndexOf('/', 1); slash > 0; slash = path.IndexOf('/', slash + 1))
            {
                if (File.Exists(MapPath(path.Substring(0, slash))))
                {
                    filePath = path.Substring(0, slash);
                    pathInfo = path.Substring(slash);
                    break;
                }
            }
        }

        /// <summary>HTTP/1.0, so that ASP.NET does not chunk a flushed response: the body is sent whole.</summary>
        public override string GetHttpVersion() => "HTTP/1.0";

        public override string GetHttpVerbName() => request.Verb;
        public override string GetRawUrl() => request.RawUrl;
        /// <summary>
        /// Rejoins the parts, giving the unescaped path without the query.
        /// </summary>
        public override string GetUriPath() => filePath + pathInfo;
        public override string GetFilePath() => filePath;
        public override string GetPathInfo() => pathInfo;
        public override string GetQueryString() => query;
        public override string GetLocalAddress() => request.LocalAddress;
        public override int GetLocalPort() => request.LocalPort;
        public override string GetRemoteAddress() => request.RemoteAddress;
        public override int GetRemotePort() => request.RemotePort;
        public override string GetFilePathTranslated() => MapPath(filePath);

        /// <summary>Maps a virtual path of the site ("/a/b.aspx") to its file under the site folder.</summary>
        public override string MapPath(string virtualPath)
        {
            // Leading slashes are removed so that Path.Combine does not treat the path as rooted
            // and drop the site folder.
            string relative = virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(HttpRuntime.AppDomainAppPath, relative);
        }

        public override string GetKnownRequestHeader(int index)
        {
            // Known headers are looked up by their standard name in the same stored list as the
            // others.
            return GetHeader(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return GetHeader(name);
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> headers = new List<string[]>();
            foreach (KeyValuePair<string, string> header in request.Headers)
            {
                // Headers that ASP.NET knows by index are left out, since it asks for those
                // through GetKnownRequestHeader.
                if (GetKnownRequestHeaderIndex(header.Key) < 0)
                {
                    headers.Add(new[] { header.Key, header.Value });
                }
            }
            return headers.ToArray();
        }

        private string GetHeader(string name)
        {
            string found = null;
            foreach (KeyValuePair<string, string> header in request.Headers)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    // Repeated values are joined, so two Accept pairs "a" and "b" give "a, b"; an
                    // absent header gives null.
                    found = found == null ? header.Value : found + ", " + header.Value;
                }
            }
            return found;
        }

        /// <summary>
        /// The whole body was read beforehand, so it is all handed over as preloaded, and
        /// ReadEntityBody has nothing more to return.
        /// </summary>
        public override byte[] GetPreloadedEntityBody() => request.Body;
        public override int GetPreloadedEntityBodyLength() => request.Body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int GetTotalEntityBodyLength() => request.Body.Length;
        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Response.StatusCode = statusCode;
            Response.StatusText = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            // Known headers are stored by name, the same way as unknown ones.
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            // Mono's System.Web names no charset here; browsers would then guess the encoding.
            if (name == "Content-Type" && (value == "text/html" || value == "text/plain") && HttpContext.Current != null)
            {
                value += "; charset=" + HttpContext.Current.Response.Charset;
            }
            Response.Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            body.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                Copy(file, offset, length);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            // Passing false for ownsHandle leaves the handle open after the copy, since it was
            // passed in by ASP.NET.
            using (FileStream file = new FileStream(new SafeFileHandle(handle, false), FileAccess.Read))
            {
                Copy(file, offset, length);
            }
        }

        /// <summary>Adds length bytes (all if negative) of the file from offset to the body.</summary>
        private void Copy(FileStream file, long offset, long length)
        {
            file.Seek(offset, SeekOrigin.Begin);
            // A negative length means "to the end": offset 100 in a 1000-byte file copies 900
            // bytes.
            long left = length < 0 ? file.Length - offset : length;
            byte[] buffer = new byte[81920];
            int n;
            // Stops after length bytes or at end of file, whichever comes first; Min keeps each
            // read within the buffer and the int cast within range.
            while (left > 0 && (n = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
            {
                body.Write(buffer, 0, n);
                left -= n;
            }
        }

        /// <summary>
        /// Nothing is sent here, because bytes are held until EndOfRequest.
        /// </summary>
        public override void FlushResponse(bool finalFlush)
        {
        }

        /// <summary>Ends the request too: Mono's error and 503 paths close without EndOfRequest.</summary>
        public override void CloseConnection()
        {
            EndOfRequest();
        }

        public override void EndOfRequest()
        {
            // The lock and the null check make this idempotent: a second call, such as
            // CloseConnection after EndOfRequest, finds Body already set, so it neither copies
            // again nor signals twice.
            lock (body)
            {
                if (Response.Body == null)
                {
                    Response.Body = body.ToArray();
                    Ended.Set();
                }
            }
        }
    }
}
