// Stand-in for Titanium.Web.Proxy's HTTP messages (Titanium.Web.Proxy 3.2.3 is served by no
// registry here): a request or response head as read from the wire.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Titanium.Web.Proxy.Models;

namespace Titanium.Web.Proxy.Http
{
    public class HttpWebClient
    {
        internal HttpWebClient(Request request)
        {
            Request = request;
        }

        public Request Request { get; }
        public Response Response { get; internal set; }
    }

    public abstract class RequestResponseBase
    {
        public HeaderCollection Headers { get; } = new HeaderCollection();
        public string ContentType { get { return Headers.GetFirstHeader("Content-Type")?.Value; } }

        /// <summary>-1 when unknown.</summary>
        public long ContentLength
        {
            get
            {
                long length;
                HttpHeader header = Headers.GetFirstHeader("Content-Length");
                return header != null && long.TryParse(header.Value, NumberStyles.None, CultureInfo.InvariantCulture, out length) ? length : -1;
            }
        }

        internal bool IsChunked
        {
            get { return Headers.GetFirstHeader("Transfer-Encoding")?.Value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0; }
        }
    }

    public class Request : RequestResponseBase
    {
        public string Method { get; internal set; }
        public string Url { get { return RequestUri.AbsoluteUri; } }
        public Uri RequestUri { get; internal set; }
        public bool IsHttps { get { return RequestUri.Scheme == Uri.UriSchemeHttps; } }
    }

    public class Response : RequestResponseBase
    {
        public int StatusCode { get; set; }
        internal string StatusLine { get; set; }
    }

    public class HeaderCollection : IEnumerable<HttpHeader>
    {
        private readonly List<HttpHeader> headers = new List<HttpHeader>();

        public HttpHeader GetFirstHeader(string name)
        {
            return headers.Find(header => string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Add(string name, string value)
        {
            headers.Add(new HttpHeader(name, value));
        }

        internal void Remove(string name)
        {
            headers.RemoveAll(header => string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<HttpHeader> GetEnumerator()
        {
            return headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
