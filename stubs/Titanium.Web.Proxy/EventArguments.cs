// Stand-in for Titanium.Web.Proxy's event arguments (Titanium.Web.Proxy 3.2.3 is served by no
// registry here): only the members that the program calls.
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;

namespace Titanium.Web.Proxy.EventArguments
{
    public delegate Task AsyncEventHandler<in TEventArgs>(object sender, TEventArgs e);

    public abstract class SessionEventArgsBase
    {
        internal SessionEventArgsBase(Request request)
        {
            HttpClient = new HttpWebClient(request);
        }

        public HttpWebClient HttpClient { get; }
        public bool IsHttps { get { return HttpClient.Request.IsHttps; } }
        public object UserData { get; set; }
    }

    public class SessionEventArgs : SessionEventArgsBase
    {
        internal SessionEventArgs(Request request) : base(request)
        {
        }

        /// <summary>The response that a handler made in place of the origin's.</summary>
        internal Response Reply { get; private set; }
        internal byte[] ReplyBody { get; private set; }
        /// <summary>The origin's response body, once a handler has asked for it.</summary>
        internal byte[] ResponseBody { get; private set; }
        internal System.Func<byte[]> ReadResponseBody { get; set; }

        /// <summary>
        /// In this stub the cancellation token is ignored and the body is read once, synchronously,
        /// through ReadResponseBody and then cached; Titanium reads it from the connection
        /// asynchronously.
        /// </summary>
        public Task<byte[]> GetResponseBody(CancellationToken cancellationToken = default)
        {
            if (ResponseBody == null) ResponseBody = ReadResponseBody();
            return Task.FromResult(ResponseBody);
        }

        /// <summary>
        /// This stub always decodes as UTF-8; Titanium uses the encoding that the response
        /// declares.
        /// </summary>
        public async Task<string> GetResponseBodyAsString(CancellationToken cancellationToken = default)
        {
            return Encoding.UTF8.GetString(await GetResponseBody(cancellationToken));
        }

        /// <summary>
        /// closeServerConnection is ignored here and in the other overloads, unlike Titanium, which
        /// can close the origin connection.
        /// </summary>
        public void Ok(string html, IEnumerable<HttpHeader> headers = null, bool closeServerConnection = false)
        {
            GenericResponse(Encoding.UTF8.GetBytes(html), HttpStatusCode.OK, headers, "text/html; charset=utf-8");
        }

        public void Ok(byte[] result, IEnumerable<HttpHeader> headers = null, bool closeServerConnection = false)
        {
            GenericResponse(result, HttpStatusCode.OK, headers, null);
        }

        public void GenericResponse(string html, HttpStatusCode status, IEnumerable<HttpHeader> headers = null, bool closeServerConnection = false)
        {
            GenericResponse(Encoding.UTF8.GetBytes(html), status, headers, "text/html; charset=utf-8");
        }

        private void GenericResponse(byte[] body, HttpStatusCode status, IEnumerable<HttpHeader> headers, string contentType)
        {
            Response reply = new Response { StatusCode = (int)status, StatusLine = "HTTP/1.1 " + (int)status + " " + status };
            if (headers != null)
                foreach (HttpHeader header in headers) reply.Headers.Add(header.Name, header.Value);
            if (contentType != null && reply.Headers.GetFirstHeader("Content-Type") == null) reply.Headers.Add("Content-Type", contentType);
            Reply = reply;
            ReplyBody = body;
        }
    }

    public class TunnelConnectSessionEventArgs : SessionEventArgsBase
    {
        internal TunnelConnectSessionEventArgs(Request request) : base(request)
        {
            DecryptSsl = true;
        }

        public bool DecryptSsl { get; set; }
        public bool DenyConnect { get; set; }
    }

    public class CertificateValidationEventArgs
    {
        internal CertificateValidationEventArgs(X509Certificate certificate, SslPolicyErrors sslPolicyErrors)
        {
            Certificate = certificate;
            SslPolicyErrors = sslPolicyErrors;
            IsValid = sslPolicyErrors == SslPolicyErrors.None;
        }

        public X509Certificate Certificate { get; }
        public SslPolicyErrors SslPolicyErrors { get; }
        public bool IsValid { get; set; }
    }
}
