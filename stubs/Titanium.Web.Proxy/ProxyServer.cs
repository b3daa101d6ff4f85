// Stand-in for Titanium.Web.Proxy's ProxyServer (Titanium.Web.Proxy 3.2.3 is served by no registry
// here): an HTTP/1.1 proxy with one request per connection. It raises the events the program
// handles, forwards to the origin or an upstream proxy, and decrypts CONNECT tunnels with
// certificates that CertificateManager signs. It never changes the system proxy and does not
// evaluate PAC scripts (UpstreamProxyConfigurationScript is kept, not used).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;
using Titanium.Web.Proxy.Network;

namespace Titanium.Web.Proxy
{
    public delegate void ExceptionHandler(Exception exception);

    public class ProxyServer : IDisposable
    {
        private readonly List<ProxyEndPoint> endPoints = new List<ProxyEndPoint>();
        private readonly List<TcpListener> listeners = new List<TcpListener>();

        /// <summary>
        /// The three trust flags are ignored in this stub; Titanium passes them to its
        /// CertificateManager to decide which certificate stores trust the root.
        /// </summary>
        public ProxyServer(bool userTrustRootCertificate = true, bool machineTrustRootCertificate = false, bool trustRootCertificateAsAdmin = false)
        {
            CertificateManager = new CertificateManager();
        }

        public CertificateManager CertificateManager { get; }
        public event AsyncEventHandler<SessionEventArgs> BeforeRequest;
        public event AsyncEventHandler<SessionEventArgs> BeforeResponse;
        public event AsyncEventHandler<CertificateValidationEventArgs> ServerCertificateValidationCallback;
        public IExternalProxy UpStreamHttpProxy { get; set; }
        public IExternalProxy UpStreamHttpsProxy { get; set; }
        public Func<SessionEventArgsBase, Task<IExternalProxy>> GetCustomUpStreamProxyFunc { get; set; }
        /// <summary>
        /// This stub never reads this property; in Titanium, setting it chains requests to the
        /// system's configured upstream proxy.
        /// </summary>
        public bool ForwardToUpstreamGateway { get; set; }
        public Uri UpstreamProxyConfigurationScript { get; set; }
        public ExceptionHandler ExceptionFunc { get; set; }

        public void AddEndPoint(ProxyEndPoint endPoint)
        {
            // This stub never listens on an endpoint added after Start; Titanium starts listening
            // on it at once.
            endPoints.Add(endPoint);
        }

        public void Start(bool changeSystemProxySettings = true)
        {
            foreach (ProxyEndPoint endPoint in endPoints)
            {
                TcpListener listener = new TcpListener(endPoint.IpAddress, endPoint.Port);
                listener.Start();
                endPoint.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listeners.Add(listener);
                new Thread(() => Accept(listener, endPoint)) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            foreach (TcpListener listener in listeners) listener.Stop();
        }

        /// <summary>
        /// In this stub an exception from a handler propagates and ends the whole connection at the
        /// catch in Serve; Titanium catches each handler's exception and passes it to
        /// ExceptionFunc.
        /// </summary>
        internal static async Task Raise<T>(AsyncEventHandler<T> handlers, object sender, T args)
        {
            if (handlers == null) return;
            foreach (AsyncEventHandler<T> handler in handlers.GetInvocationList()) await handler(sender, args);
        }

        private void Accept(TcpListener listener, ProxyEndPoint endPoint)
        {
            for (; ; )
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client, (ExplicitProxyEndPoint)endPoint)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client, ExplicitProxyEndPoint endPoint)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    List<string> head = ReadHead(stream);
                    if (head == null) return;
                    string[] line = head[0].Split(' ');
                    string authority = null;
                    if (line[0] == "CONNECT")
                    {
                        authority = line[1];
                        Uri target = new Uri("https://" + authority);
                        TunnelConnectSessionEventArgs connect = new TunnelConnectSessionEventArgs(NewRequest(head, target));
                        connect.DecryptSsl = endPoint.DecryptSsl;
                        endPoint.OnBeforeTunnelConnectRequest(connect).GetAwaiter().GetResult();
                        if (connect.DenyConnect)
                        {
                            Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            return;
                        }
                        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        if (!connect.DecryptSsl)
                        {
                            using (Stream origin = Connect(target, UpstreamFor(connect), false))
                                Task.WaitAny(stream.CopyToAsync(origin), origin.CopyToAsync(stream));
                            return;
                        }
                        SslStream secure = new SslStream(stream, false);
                        secure.AuthenticateAsServer(CertificateManager.CreateServerCertificate(target.Host).GetAwaiter().GetResult());
                        stream = secure;
                        head = ReadHead(stream);
                        if (head == null) return;
                        line = head[0].Split(' ');
                    }
                    Uri uri;
                    if (authority != null) uri = new Uri("https://" + authority + line[1]);
                    else if (!Uri.TryCreate(line[1], UriKind.Absolute, out uri))
                        uri = new Uri("http://" + NewRequest(head, null).Headers.GetFirstHeader("Host").Value + line[1]);
                    Handle(stream, NewRequest(head, uri));
                }
            }
            catch (Exception error)
            {
                ExceptionFunc?.Invoke(error);
            }
        }

        private void Handle(Stream client, Request request)
        {
            SessionEventArgs session = new SessionEventArgs(request);
            long length = request.ContentLength;
            // This stub reads only a Content-Length request body, so a chunked request body is
            // left unread; Titanium relays chunked request bodies.
            byte[] requestBody = ReadExactly(client, length > 0 ? length : 0);
            Raise(BeforeRequest, this, session).GetAwaiter().GetResult();
            if (session.Reply != null)
            {
                WriteMessage(client, session.Reply, session.ReplyBody);
                return;
            }
            IExternalProxy upstream = UpstreamFor(session);
            using (Stream origin = Connect(request.RequestUri, upstream, true))
            {
                StringBuilder text = new StringBuilder();
                text.Append(request.Method).Append(' ')
                    .Append(upstream != null && !request.IsHttps ? request.RequestUri.AbsoluteUri : request.RequestUri.PathAndQuery)
                    .Append(" HTTP/1.1\r\n");
                foreach (HttpHeader header in request.Headers)
                    if (!IsHopByHop(header.Name)) text.Append(header.Name).Append(": ").Append(header.Value).Append("\r\n");
                text.Append("Connection: close\r\n\r\n");
                Write(origin, text.ToString());
                origin.Write(requestBody, 0, requestBody.Length);
                List<string> head = ReadHead(origin);
                if (head == null) throw new IOException("The origin closed the connection without a response.");
                Response response = new Response { StatusLine = head[0], StatusCode = int.Parse(head[0].Split(' ')[1], CultureInfo.InvariantCulture) };
                AddHeaders(response, head);
                session.HttpClient.Response = response;
                bool bodyless = request.Method == "HEAD" || response.StatusCode / 100 == 1 || response.StatusCode == 204 || response.StatusCode == 304;
                session.ReadResponseBody = () => bodyless ? new byte[0] : ReadBody(origin, response);
                Raise(BeforeResponse, this, session).GetAwaiter().GetResult();
                if (session.ResponseBody != null)
                {
                    response.Headers.Remove("Transfer-Encoding");
                    WriteMessage(client, response, session.ResponseBody);
                    return;
                }
                WriteHead(client, response);
                // The origin was asked to close after the response, so its end ends the body.
                if (!bodyless) origin.CopyTo(client);
            }
        }

        private IExternalProxy UpstreamFor(SessionEventArgsBase session)
        {
            if (GetCustomUpStreamProxyFunc != null) return GetCustomUpStreamProxyFunc(session).GetAwaiter().GetResult();
            return session.IsHttps ? UpStreamHttpsProxy : UpStreamHttpProxy;
        }

        /// <summary>
        /// A connection to the origin, through the upstream proxy when one is given: plain HTTP is
        /// sent to the proxy itself, HTTPS goes through a CONNECT tunnel. With tls, TLS to the origin.
        /// </summary>
        private Stream Connect(Uri target, IExternalProxy upstream, bool tls)
        {
            TcpClient connection = upstream == null ? new TcpClient(target.Host, target.Port) : new TcpClient(upstream.HostName, upstream.Port);
            Stream stream = connection.GetStream();
            if (upstream != null && target.Scheme == Uri.UriSchemeHttps)
            {
                Write(stream, "CONNECT " + target.Authority + " HTTP/1.1\r\nHost: " + target.Authority + "\r\n\r\n");
                List<string> head = ReadHead(stream);
                if (head == null || head[0].Split(' ')[1] != "200") throw new IOException("The upstream proxy refused the tunnel.");
            }
            if (!tls || target.Scheme != Uri.UriSchemeHttps) return stream;
            SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => Validate(target.Host, certificate, chain, errors));
            ssl.AuthenticateAsClient(target.Host);
            return ssl;
        }

        private bool Validate(string host, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Mono leaves out the name check when the chain fails; Windows reports both.
            if (certificate != null && !NameMatches(host, certificate)) errors |= SslPolicyErrors.RemoteCertificateNameMismatch;
            if (ServerCertificateValidationCallback == null) return errors == SslPolicyErrors.None;
            CertificateValidationEventArgs args = new CertificateValidationEventArgs(certificate, errors);
            Raise(ServerCertificateValidationCallback, this, args).GetAwaiter().GetResult();
            return args.IsValid;
        }

        private static bool NameMatches(string host, X509Certificate certificate)
        {
            var names = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificate).GetSubjectAlternativeNames();
            if (names == null) return false;
            foreach (var name in names)
            {
                string value = name[1] as string;
                if (value != null && (string.Equals(value, host, StringComparison.OrdinalIgnoreCase) || (value.StartsWith("*.") &&
                    host.IndexOf('.') > 0 && string.Equals(value.Substring(1), host.Substring(host.IndexOf('.')), StringComparison.OrdinalIgnoreCase))))
                    return true;
            }
            return false;
        }

        private static Request NewRequest(List<string> head, Uri uri)
        {
            Request request = new Request { Method = head[0].Split(' ')[0], RequestUri = uri };
            AddHeaders(request, head);
            return request;
        }

        private static void AddHeaders(RequestResponseBase message, List<string> head)
        {
            for (int i = 1; i < head.Count; i++)
            {
                int colon = head[i].IndexOf(':');
                if (colon > 0) message.Headers.Add(head[i].Substring(0, colon).Trim(), head[i].Substring(colon + 1).Trim());
            }
        }

        private static bool IsHopByHop(string name)
        {
            return Regex.IsMatch(name, "^(Proxy-)?Connection$|^Keep-Alive$", RegexOptions.IgnoreCase);
        }

        /// <summary>The start line and header lines up to the empty line; null at a clean end.</summary>
        private static List<string> ReadHead(Stream stream)
        {
            List<string> lines = new List<string>();
            for (string line; (line = ReadLine(stream)) != null && line.Length > 0; ) lines.Add(line);
            return lines.Count == 0 ? null : lines;
        }

        private static string ReadLine(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            for (int value; (value = stream.ReadByte()) >= 0; )
            {
                if (value == '\n') return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
                bytes.Add((byte)value);
            }
            return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
        }

        private static byte[] ReadBody(Stream stream, Response response)
        {
            if (!response.IsChunked && response.ContentLength >= 0) return ReadExactly(stream, response.ContentLength);
            MemoryStream body = new MemoryStream();
            if (!response.IsChunked)
            {
                stream.CopyTo(body);
                return body.ToArray();
            }
            for (; ; )
            {
                string size = ReadLine(stream) ?? throw new EndOfStreamException();
                long count = long.Parse(size.Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (count == 0) break;
                byte[] chunk = ReadExactly(stream, count);
                body.Write(chunk, 0, chunk.Length);
                ReadLine(stream);
            }
            while (!string.IsNullOrEmpty(ReadLine(stream))) { }
            return body.ToArray();
        }

        private static byte[] ReadExactly(Stream stream, long count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0, read; done < count; done += read)
                if ((read = stream.Read(buffer, done, (int)count - done)) == 0) throw new EndOfStreamException();
            return buffer;
        }

        private static void WriteHead(Stream stream, Response response)
        {
            StringBuilder text = new StringBuilder(response.StatusLine).Append("\r\n");
            foreach (HttpHeader header in response.Headers)
                if (!IsHopByHop(header.Name)) text.Append(header.Name).Append(": ").Append(header.Value).Append("\r\n");
            Write(stream, text.Append("Connection: close\r\n\r\n").ToString());
        }

        private static void WriteMessage(Stream stream, Response response, byte[] body)
        {
            response.Headers.Remove("Content-Length");
            response.Headers.Add("Content-Length", body.Length.ToString(CultureInfo.InvariantCulture));
            WriteHead(stream, response);
            stream.Write(body, 0, body.Length);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
