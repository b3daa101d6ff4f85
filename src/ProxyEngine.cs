/*
 * Runs a Titanium ProxyServer that marks traffic to captured hosts and turns matching responses
 * into JSON events through Events. CONNECT tunnels are denied, left encrypted, or decrypted by
 * OnTunnelConnect. OnRequest then serves the phone setup pages, blocks URLs by policy, or flags
 * captured sessions through UserData. Only flagged sessions reach the classification in
 * OnResponse. Commands from other threads swap policy and videoProbe as whole values, and
 * ConfigureNetwork picks the upstream proxy from the user's original WinINET settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Titanium.Web.Proxy;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;

namespace Dralavan.Proxy
{
    /// <summary>
    /// The proxy: captures media as events, blocks platforms, follows the network mode and serves
    /// phone setup.
    /// </summary>
    internal sealed class ProxyEngine : IDisposable
    {
        /// <summary>Playback API bodies longer than this are cut.</summary>
        private const int PlaybackBodyLimit = 256 * 1024;
        /// <summary>
        /// This one path serves three places: the link in the setup page, the route in ServePhone,
        /// and certificate_url in MobileSnapshot.
        /// </summary>
        private const string CertificatePath = "/LEL-proxy.cer";
        /// <summary>
        /// These are prefixes compared against the lowercased content type, before any ";"
        /// parameters.
        /// </summary>
        private static readonly string[] MediaTypes = { "video/", "audio/", "application/vnd.apple.mpegurl", "application/x-mpegurl", "application/dash+xml" };
        private static readonly string[] MediaExtensions = { ".mp4", ".m4v", ".m4a", ".m4s", ".mov", ".webm", ".mkv", ".flv", ".ts", ".mp3", ".aac", ".ogg", ".wav", ".flac", ".m3u8", ".mpd" };
        private readonly Options options;
        private readonly Events events;
        /// <summary>
        /// Titanium's three flags here ask it not to trust the root certificate itself, neither for
        /// the user nor the machine nor as administrator.
        /// </summary>
        private readonly ProxyServer server = new ProxyServer(false, false, false);
        private readonly ExplicitProxyEndPoint endPoint;
        private readonly X509Certificate2 upstreamCa;
        /// <summary>
        /// Both fields are replaced as whole values and are volatile, so request handlers on other
        /// threads see the new value without a lock.
        /// </summary>
        private volatile BuiltinDomainPolicy policy;
        private volatile bool videoProbe;
        /// <summary>
        /// ConfigureNetwork replaces this object whole, and NetworkSnapshot hands out deep copies,
        /// so callers cannot change it.
        /// </summary>
        private JObject network = new JObject { ["mode"] = "direct", ["upstream"] = null };

        public ProxyEngine(Options options, Events events)
        {
            this.options = options;
            this.events = events;
            policy = new BuiltinDomainPolicy(options.BlockedPlatforms);
            // The root certificate is loaded or created before the endpoint exists, so decryption
            // always has a root to sign host certificates with.
            Certificates.Load(server, options.StateDirectory);
            if (options.UpstreamCa != null) upstreamCa = new X509Certificate2(options.UpstreamCa);
            // The third argument is whether CONNECT tunnels are decrypted. With TunnelOnly set,
            // none are, and OnTunnelConnect can only deny or pass them.
            endPoint = new ExplicitProxyEndPoint(options.Listen, options.Port, !options.TunnelOnly);
            endPoint.BeforeTunnelConnectRequest += OnTunnelConnect;
            server.AddEndPoint(endPoint);
            server.BeforeRequest += OnRequest;
            server.BeforeResponse += OnResponse;
            server.ServerCertificateValidationCallback += OnServerCertificate;
            server.ExceptionFunc = delegate (Exception error)
            {
                // The exception message is written only with Diagnostics set; otherwise only the
                // type name appears.
                Console.Error.WriteLine("[ERROR] " + error.GetType().Name + (options.Diagnostics ? ": " + error.Message : ""));
            };
        }

        public int Port { get { return endPoint.Port; } }
        public X509Certificate2 Certificate { get { return server.CertificateManager.RootCertificate; } }
        public JObject NetworkSnapshot { get { return (JObject)network.DeepClone(); } }

        public JObject MobileSnapshot
        {
            get
            {
                if (!options.MobileAccess) return new JObject { ["enabled"] = false };
                JArray addresses = new JArray();
                foreach (IPAddress address in PhoneAddresses())
                {
                    string origin = "http://" + address + ":" + Port;
                    addresses.Add(new JObject { ["address"] = address.ToString(), ["port"] = Port, ["setup_url"] = origin + "/", ["certificate_url"] = origin + CertificatePath });
                }
                return new JObject { ["enabled"] = true, ["addresses"] = addresses };
            }
        }

        public void Start()
        {
            // False keeps Titanium from changing the system proxy settings.
            server.Start(false);
        }

        public void SetBuiltinPolicy(string[] platforms)
        {
            policy = new BuiltinDomainPolicy(platforms);
        }

        public void SetVideoProbe(JObject command)
        {
            JToken enabled = command["enabled"];
            // A missing or non-boolean "enabled" throws, so the string "true" is refused.
            if (enabled == null || enabled.Type != JTokenType.Boolean) throw new ArgumentException("Invalid video probe command.");
            videoProbe = (bool)enabled;
        }

        /// <summary>
        /// direct uses no upstream; manual uses --upstream; auto inherits the original WinINET
        /// proxy server and bypass list, else its auto-config script.
        /// </summary>
        public void ConfigureNetwork(ProxySettings original)
        {
            if (options.NetworkMode == "manual")
            {
                Uri upstream = new Uri(options.Upstream);
                server.UpStreamHttpProxy = server.UpStreamHttpsProxy = new ExternalProxy(upstream.Host, upstream.Port);
                network = new JObject { ["mode"] = "manual", ["upstream"] = upstream.Host + ":" + upstream.Port };
            }
            else if (options.NetworkMode == "auto" && (original.Flags & 2) != 0 && !string.IsNullOrEmpty(original.Server))
            {
                IExternalProxy http = null, https = null;
                // Server is either one "host:port" for every scheme or entries such as
                // "http=a:80;https=b:443". The first entry gives http a:80 and the second gives
                // https b:443. A bare "c:8080" fills both. The first match wins, and other schemes
                // such as ftp are ignored.
                foreach (string entry in original.Server.Split(';'))
                {
                    string[] parts = entry.Split('=');
                    IExternalProxy proxy = ParseProxy(parts[parts.Length - 1]);
                    if (parts.Length == 1 || parts[0].Trim().Equals("http", StringComparison.OrdinalIgnoreCase)) http = http ?? proxy;
                    if (parts.Length == 1 || parts[0].Trim().Equals("https", StringComparison.OrdinalIgnoreCase)) https = https ?? proxy;
                }
                // WinINET bypass lists may be separated by semicolons, spaces or commas.
                string[] bypass = (original.Bypass ?? "").Split(new[] { ';', ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                server.GetCustomUpStreamProxyFunc = delegate (SessionEventArgsBase session)
                {
                    // The upstream is chosen per session. A bypassed host gets null, and so does a
                    // scheme whose entry was missing or could not be parsed.
                    return Task.FromResult(Bypassed(session.HttpClient.Request.RequestUri.Host, bypass) ? null : session.IsHttps ? https : http);
                };
                network = new JObject { ["mode"] = "auto", ["upstream"] = original.Server, ["bypass"] = original.Bypass };
            }
            else if (options.NetworkMode == "auto" && (original.Flags & 4) != 0 && !string.IsNullOrEmpty(original.AutoConfigUrl))
            {
                server.UpstreamProxyConfigurationScript = new Uri(original.AutoConfigUrl);
                server.ForwardToUpstreamGateway = true;
                network = new JObject { ["mode"] = "auto", ["upstream"] = null, ["auto_config_url"] = original.AutoConfigUrl };
            }
            else network = new JObject { ["mode"] = options.NetworkMode, ["upstream"] = null };
        }

        private static IExternalProxy ParseProxy(string value)
        {
            value = value.Trim();
            Uri uri;
            if (!Uri.TryCreate(value.Contains("://") ? value : "http://" + value, UriKind.Absolute, out uri)) return null;
            return new ExternalProxy(uri.Host, uri.Port);
        }

        /// <summary>WinINET bypass entries: "&lt;local&gt;" for names without a dot, else * wildcards.</summary>
        private static bool Bypassed(string host, string[] bypass)
        {
            foreach (string entry in bypass)
            {
                // "<local>" matches dotless names such as "intranet" but not "intranet.corp".
                if (entry == "<local>") { if (host.IndexOf('.') < 0) return true; continue; }
                // Only "*" acts as a wildcard. The entry "*.corp.example" becomes
                // ^.*\.corp\.example$, which matches "a.corp.example" but not "corp.example",
                // ignoring case.
                if (Regex.IsMatch(host, "^" + Regex.Escape(entry).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }

        private bool Captured(string host)
        {
            // An empty CaptureHosts captures every host, and ExcludeHosts always overrides it.
            return (options.CaptureHosts.Count == 0 || Options.HostMatches(host, options.CaptureHosts)) && !Options.HostMatches(host, options.ExcludeHosts);
        }

        private Task OnTunnelConnect(object sender, TunnelConnectSessionEventArgs e)
        {
            string host = e.HttpClient.Request.RequestUri.Host;
            // A blocked host's CONNECT is refused. Uncaptured or bypassed hosts are tunnelled
            // without decryption, so their inner requests never reach OnRequest or OnResponse.
            if (policy.IsBlocked(host)) e.DenyConnect = true;
            else if (!Captured(host) || Options.HostMatches(host, options.BypassHosts)) e.DecryptSsl = false;
            return Task.FromResult(0);
        }

        private Task OnRequest(object sender, SessionEventArgs e)
        {
            Request request = e.HttpClient.Request;
            // Requests addressed to the proxy itself are answered locally, ahead of the block
            // policy.
            if (IsAddressedToProxy(request.RequestUri)) ServePhone(e, request.RequestUri.AbsolutePath);
            else if (policy.IsBlockedUrl(request.Url)) e.GenericResponse("Blocked by policy.", HttpStatusCode.Forbidden);
            else if (Captured(request.RequestUri.Host))
            {
                // This flag is the only thing that makes OnResponse look at the session; unflagged
                // sessions return at its first line.
                e.UserData = true;
                if (options.AllRequests) events.Emit("request", new JObject { ["url"] = request.Url, ["method"] = request.Method });
            }
            return Task.FromResult(0);
        }

        private async Task OnResponse(object sender, SessionEventArgs e)
        {
            if (!(e.UserData is bool)) return;
            Request request = e.HttpClient.Request;
            Response response = e.HttpClient.Response;
            // For example, "Video/MP4; codecs=avc1" normalises to "video/mp4", and a missing type
            // becomes "".
            string type = (response.ContentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
            JObject fields = new JObject
            {
                ["url"] = request.Url,
                ["method"] = request.Method,
                ["status"] = response.StatusCode,
                ["content_type"] = response.ContentType,
                ["content_length"] = response.ContentLength
            };
            // Every captured response gets a response event, whether or not it turns out to be
            // media.
            if (options.AllRequests) events.Emit("response", (JObject)fields.DeepClone());
            bool media = MediaTypes.Any(prefix => type.StartsWith(prefix, StringComparison.Ordinal)) ||
                MediaExtensions.Contains(Path.GetExtension(request.RequestUri.AbsolutePath).ToLowerInvariant());
            // JSON bodies are reported only for non-media responses. Because this branch returns,
            // such a response never also yields a media event.
            if (!media && options.IncludePlayback && (type == "application/json" || type.EndsWith("+json", StringComparison.Ordinal)))
            {
                string body = await e.GetResponseBodyAsString();
                // The limit counts UTF-16 characters, not bytes. A 300,000-character body is
                // marked truncated and keeps its first 262,144 characters.
                fields["truncated"] = body.Length > PlaybackBodyLimit;
                fields["body"] = body.Length > PlaybackBodyLimit ? body.Substring(0, PlaybackBodyLimit) : body;
                events.Emit("playback", fields);
                return;
            }
            // The probe reads the whole body, and only for responses with no type or
            // application/octet-stream.
            if (!media && videoProbe && (type == "" || type == "application/octet-stream") && IsVideo(await e.GetResponseBody()))
            {
                media = true;
                fields["probe"] = true;
            }
            if (!media) return;
            if (options.IncludeHeaders)
            {
                JObject headers = new JObject();
                // These are request headers, not response headers. A repeated header name keeps
                // its last value.
                foreach (HttpHeader header in request.Headers) headers[header.Name] = header.Value;
                fields["headers"] = headers;
            }
            events.Emit("media", fields);
        }

        /// <summary>The first bytes of MP4 or fragmented MP4 boxes, FLV, MPEG-TS or Matroska/WebM.</summary>
        private static bool IsVideo(byte[] body)
        {
            // An MP4 box starts with a 4-byte size, so bytes 4 to 7 hold its type.
            if (body.Length >= 8 && new[] { "ftyp", "styp", "moof", "moov", "sidx" }.Contains(Encoding.ASCII.GetString(body, 4, 4))) return true;
            if (body.Length >= 3 && body[0] == 'F' && body[1] == 'L' && body[2] == 'V') return true;
            // MPEG-TS packets are 188 bytes, each starting with the sync byte 0x47. Checking three
            // packets needs at least 377 bytes.
            if (body.Length > 376 && body[0] == 0x47 && body[188] == 0x47 && body[376] == 0x47) return true;
            // These four bytes are the EBML header that starts Matroska and WebM files.
            return body.Length >= 4 && body[0] == 0x1A && body[1] == 0x45 && body[2] == 0xDF && body[3] == 0xA3;
        }

        /// <summary>
        /// An origin certificate whose only fault is a chain that ends in --upstream-ca is accepted;
        /// name mismatches are still refused.
        /// </summary>
        private Task OnServerCertificate(object sender, CertificateValidationEventArgs e)
        {
            e.IsValid = e.SslPolicyErrors == SslPolicyErrors.None;
            // Equality with the chain-error flag alone means that any name mismatch, which adds
            // another flag, still fails.
            if (!e.IsValid && upstreamCa != null && e.SslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.ExtraStore.Add(upstreamCa);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                X509ChainElementCollection elements = chain.Build(new X509Certificate2(e.Certificate)) ? chain.ChainElements : null;
                // The certificate passes only if the built chain's last element is --upstream-ca
                // itself. A chain ending at some other unknown root is refused, even though
                // AllowUnknownCertificateAuthority lets it build.
                e.IsValid = elements != null && elements[elements.Count - 1].Certificate.Thumbprint == upstreamCa.Thumbprint;
            }
            return Task.FromResult(0);
        }

        private IEnumerable<IPAddress> PhoneAddresses()
        {
            // A specific listen address is the only one offered. Listening on Any offers every
            // IPv4, non-loopback address of an adapter that is up.
            if (!options.Listen.Equals(IPAddress.Any)) return new[] { options.Listen };
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address));
        }

        /// <summary>A request to the proxy's own address and port rather than through it.</summary>
        private bool IsAddressedToProxy(Uri uri)
        {
            IPAddress address;
            if (uri.Port != Port || !IPAddress.TryParse(uri.Host, out address)) return uri.Port == Port && uri.Host == "localhost";
            // An IP host matches when it is loopback, the listen address, or, while listening on
            // Any, one of the phone addresses.
            return IPAddress.IsLoopback(address) || address.Equals(options.Listen) || (options.Listen.Equals(IPAddress.Any) && PhoneAddresses().Contains(address));
        }

        private void ServePhone(SessionEventArgs e, string path)
        {
            // Anything else addressed to the proxy gets a 404, and so do both phone pages when
            // mobile access is off.
            if (options.MobileAccess && path == "/")
            {
                // The page shows the host the phone itself used, which is an address that phone
                // can reach.
                string proxy = e.HttpClient.Request.RequestUri.Host + ":" + Port;
                e.Ok("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>LEL-proxy phone setup</title></head><body>" +
                    "<h1>Phone setup</h1><p>1. In the phone's Wi-Fi settings, set the proxy to manual: " + WebUtility.HtmlEncode(proxy) + ".</p>" +
                    "<p>2. <a href=\"" + CertificatePath + "\">Download the certificate</a> and install it as a trusted CA certificate.</p></body></html>");
            }
            else if (options.MobileAccess && path == CertificatePath)
                e.Ok(Certificate.Export(X509ContentType.Cert), new[]
                {
                    new HttpHeader("Content-Type", "application/x-x509-ca-cert"),
                    new HttpHeader("Content-Disposition", "attachment; filename=\"LEL-proxy.cer\"")
                });
            else e.GenericResponse("Not found.", HttpStatusCode.NotFound);
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
