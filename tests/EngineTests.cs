/*
 * Starts the proxy with Run on port 0, takes its port from the ready event, sends requests through
 * it with Harness.Get or Harness.GetTls, and checks the JSON events it prints. Origin serves the
 * Paths table, over TLS when given a certificate from TlsOrigin. Upstream is a next hop whose Seen
 * count shows which requests reached it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dralavan.Proxy.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Maps each path to the content type and body that Origin serves for it; the video body is
        /// ASCII text, not real media.
        /// </summary>
        private static readonly Dictionary<string, (string, byte[])> Paths = new Dictionary<string, (string, byte[])>
        {
            ["/video.mp4"] = ("video/mp4", Encoding.ASCII.GetBytes("not really a video")),
            ["/page.html"] = ("text/html", Encoding.ASCII.GetBytes("<p>page</p>"))
        };

        /// <summary>A TLS origin for localhost whose certificate a private CA signed, saved as ca.cer.</summary>
        private static Origin TlsOrigin(string directory)
        {
            // This ProxyServer is used only for its CertificateManager: after Certificates.Load on
            // the directory, its root is exported as ca.cer and signs the localhost certificate,
            // which is made before the server is disposed.
            using (var ca = new Titanium.Web.Proxy.ProxyServer(false, false, false))
            {
                Certificates.Load(ca, directory);
                File.WriteAllBytes(Path.Combine(directory, "ca.cer"), ca.CertificateManager.RootCertificate.Export(X509ContentType.Cert));
                return new Origin(Paths, ca.CertificateManager.CreateServerCertificate("localhost").Result);
            }
        }

        private static int Events(Run run, string name)
        {
            return run.Seen.Count(value => (string)value["event"] == name);
        }

        [Fact]
        public void CapturesMediaOverHttp()
        {
            using (Origin origin = new Origin(Paths))
            using (Run run = new Run("run", "--port", "0", "--stdin-control", "--all-requests", "--include-headers", "--state-dir", Harness.NewDirectory()))
            {
                int port = (int)run.Next("ready")["port"];
                Assert.Contains("not really a video", Harness.Get(port, "http://127.0.0.1:" + origin.Port + "/video.mp4"));
                Assert.Contains("<p>page</p>", Harness.Get(port, "http://127.0.0.1:" + origin.Port + "/page.html"));
                run.Input.Add("stop");
                run.Next("stopped");
                // Only the video/mp4 fetch is expected to give a media event, while with
                // --all-requests both fetches are expected to give request and response events.
                JObject media = run.Seen.Single(value => (string)value["event"] == "media");
                Assert.Equal("http://127.0.0.1:" + origin.Port + "/video.mp4", (string)media["url"]);
                Assert.Equal("video/mp4", (string)media["content_type"]);
                // With --include-headers, the media event is expected to carry the request's Host
                // header, origin port included.
                Assert.Equal("127.0.0.1:" + origin.Port, (string)media["headers"]["Host"]);
                Assert.Equal(2, Events(run, "request"));
                Assert.Equal(2, Events(run, "response"));
                Assert.Equal(0, run.Wait());
            }
            // With no stdin control, --duration 1 alone is expected to end the run with stopped.
            using (Run run = new Run("run", "--port", "0", "--duration", "1", "--state-dir", Harness.NewDirectory()))
                run.Next("stopped");
        }

        [Fact]
        public void CapturesMediaOverHttps()
        {
            string directory = Harness.NewDirectory(), state = Harness.NewDirectory();
            using (Origin origin = TlsOrigin(directory))
            using (Run run = new Run("run", "--port", "0", "--upstream-ca", Path.Combine(directory, "ca.cer"), "--state-dir", state))
            {
                int port = (int)run.Next("ready")["port"];
                // This fetch tests the decrypting path: the client trusts the proxy's root from
                // the state directory, and the proxy trusts the origin's CA through --upstream-ca.
                Assert.Contains("not really a video", Harness.GetTls(port, "localhost", origin.Port, Harness.Root(state)));
                Assert.Equal("https://localhost:" + origin.Port + "/video.mp4", (string)run.Next("media")["url"]);
            }
        }

        [Fact]
        public void FilteredHttpsIsTunnelledWithoutEvents()
        {
            string directory = Harness.NewDirectory();
            // Each of the four options, including --capture-host naming another host, is expected
            // to leave localhost as a tunnel.
            using (Origin origin = TlsOrigin(directory))
                foreach (string[] filter in new[] { new[] { "--tunnel-only" }, new[] { "--bypass-host", "localhost" }, new[] { "--exclude-host", "localhost" }, new[] { "--capture-host", "other.example" } })
                    using (Run run = new Run(new[] { "run", "--port", "0", "--stdin-control", "--state-dir", Harness.NewDirectory() }.Concat(filter).ToArray()))
                    {
                        int port = (int)run.Next("ready")["port"];
                        // The client is given ca.cer rather than the proxy's root, which fits the
                        // origin's own certificate reaching it through the tunnel.
                        Assert.Contains("not really a video", Harness.GetTls(port, "localhost", origin.Port, new X509Certificate2(Path.Combine(directory, "ca.cer"))));
                        run.Input.Add("stop");
                        run.Next("stopped");
                        Assert.Equal(0, Events(run, "media"));
                    }
        }

        [Fact]
        public void PolicyBlocksPlatformsAndFollowsStdin()
        {
            using (Upstream upstream = new Upstream())
            using (Run run = new Run("run", "--port", "0", "--stdin-control", "--blocked-platform", "Bilibili_Base", "--policy-version", "2",
                "--upstream", "http://127.0.0.1:" + upstream.Port, "--state-dir", Harness.NewDirectory()))
            {
                int port = (int)run.Next("ready")["port"];
                // A host of the blocked platform is refused with 403, both as plain HTTP here and
                // at CONNECT on the next line.
                Assert.StartsWith("HTTP/1.1 403", Harness.Get(port, "http://www.bilibili.com/"));
                Assert.StartsWith("HTTP/1.1 403", Harness.GetTls(port, "bilibili.com", 443, null));
                run.Input.Add("{\"command\":\"policy\",\"platforms\":[]}");
                run.Next("policy_applied");
                // After the empty platform list is applied, a CONNECT to service.example is still
                // expected to answer 403.
                Assert.StartsWith("HTTP/1.1 403", Harness.GetTls(port, "service.example", 443, null));
                // bilibili.com now reaches the upstream, whose reply ends with "upstream", and the
                // upstream is expected to have counted only this request.
                Assert.EndsWith("upstream", Harness.Get(port, "http://www.bilibili.com/"));
                Assert.Equal(1, upstream.Seen);
                run.Input.Add("{\"command\":\"policy\",\"platforms\":[\"Nope\"]}");
                // An unknown platform name is expected to give policy_error and then stopped.
                run.Next("policy_error");
                run.Next("stopped");
            }
        }

        [Fact]
        public void NetworkModesAndUpstreamCa()
        {
            string directory = Harness.NewDirectory(), state = Harness.NewDirectory();
            using (Upstream upstream = new Upstream())
            using (Origin origin = new Origin(Paths))
            {
                string url = "http://127.0.0.1:" + origin.Port + "/page.html";
                Harness.NewWinInet();
                WinInetProxy.Write(new ProxySettings { Flags = 3, Server = "127.0.0.1:" + upstream.Port, Bypass = "*.example", AutoConfigUrl = "" });
                foreach (string[] mode in new[] { new[] { "--upstream", "http://127.0.0.1:" + upstream.Port }, new[] { "--network-mode", "auto" }, new[] { "--network-mode", "direct" } })
                    using (Run run = new Run(new[] { "run", "--port", "0", "--state-dir", state }.Concat(mode).ToArray()))
                    {
                        int seen = upstream.Seen;
                        JObject network = (JObject)run.Next("ready")["network"];
                        // network.Parent is its JProperty, and that property's Parent is the ready
                        // event object, which holds port beside network.
                        Assert.Contains("<p>page</p>", Harness.Get((int)network.Parent.Parent["port"], url));
                        Assert.Equal(mode[1] == "direct" ? seen : seen + 1, upstream.Seen);
                        Assert.Equal(mode[1] == "direct" ? null : "127.0.0.1:" + upstream.Port, (string)network["upstream"]);
                    }
            }
            using (Origin origin = TlsOrigin(directory))
            using (Run run = new Run("run", "--port", "0", "--upstream-ca", Path.Combine(directory, "ca.cer"), "--state-dir", state))
            {
                int port = (int)run.Next("ready")["port"];
                Assert.Contains("not really a video", Harness.GetTls(port, "localhost", origin.Port, Harness.Root(state)));
                Assert.DoesNotContain("not really a video", Harness.GetTls(port, "127.0.0.1", origin.Port, Harness.Root(state)));
            }
        }
    }
}
