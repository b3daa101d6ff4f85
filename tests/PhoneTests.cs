/*
 * Tests, through in-process runs against a loopback origin, the pages served for phone setup,
 * capture of playback bodies, and the video probe. Each run reads JSON events with Next, sends
 * stdin commands through Input, and checks the events recorded in Seen afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dralavan.Proxy.Tests
{
    public class PhoneTests
    {
        [Fact]
        public void PhoneAccessServesSetupAndCertificate()
        {
            string state = Harness.NewDirectory();
            using (Run run = new Run("run", "--mobile-access", "--listen", "127.0.0.1", "--port", "0", "--state-dir", state))
            {
                JObject ready = run.Next("ready");
                int port = (int)ready["port"];
                JObject address = (JObject)ready["mobile"]["addresses"].Single();
                Assert.Equal("127.0.0.1", (string)address["address"]);
                Assert.Contains("127.0.0.1:" + port, Harness.Get(port, (string)address["setup_url"]));
                string certificate = Harness.Get(port, (string)address["certificate_url"]);
                Assert.Contains("Content-Type: application/x-x509-ca-cert", certificate);
                // The body starts after the first blank line; Latin1 turns the text back into the
                // exact DER bytes.
                byte[] der = Harness.Latin1.GetBytes(certificate.Substring(certificate.IndexOf("\r\n\r\n") + 4));
                // The served certificate must be the root stored in the state directory.
                Assert.Equal(Harness.Root(state).Thumbprint, new X509Certificate2(der).Thumbprint);
            }
            // Same state directory without --mobile-access: mobile is reported disabled, and a
            // request to the proxy's own address gets 404 instead of a page.
            using (Run run = new Run("run", "--port", "0", "--state-dir", state))
            {
                JObject ready = run.Next("ready");
                Assert.False((bool)ready["mobile"]["enabled"]);
                Assert.StartsWith("HTTP/1.1 404", Harness.Get((int)ready["port"], "http://127.0.0.1:" + ready["port"] + "/"));
            }
        }

        /// <summary>
        /// /small.json is 10 bytes; /large.json is 300 KiB of spaces plus brackets, above the 256
        /// KiB cap checked below; of the two binary bodies only /movie should be reported as media.
        /// </summary>
        private static readonly Dictionary<string, (string, byte[])> Bodies = new Dictionary<string, (string, byte[])>
        {
            ["/small.json"] = ("application/json", Encoding.ASCII.GetBytes("{\"play\":1}")),
            ["/large.json"] = ("application/json", Encoding.ASCII.GetBytes("[" + new string(' ', 300 * 1024) + "]")),
            ["/movie"] = ("application/octet-stream", new byte[] { 0, 0, 0, 24, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'i', (byte)'s', (byte)'o', (byte)'m' }),
            ["/noise"] = ("application/octet-stream", Enumerable.Range(0, 1000).Select(i => (byte)(i * 7919 % 251)).ToArray())
        };

        [Fact]
        public void PlaybackBodiesOnlyWithTheFlag()
        {
            using (Origin origin = new Origin(Bodies))
                foreach (bool playback in new[] { true, false })
                    using (Run run = new Run(new[] { "run", "--port", "0", "--stdin-control", "--state-dir", Harness.NewDirectory() }.Concat(playback ? new[] { "--include-playback" } : new string[0]).ToArray()))
                    {
                        int port = (int)run.Next("ready")["port"];
                        // Requests are sequential, so body events arrive in request order.
                        Harness.Get(port, "http://127.0.0.1:" + origin.Port + "/small.json");
                        Harness.Get(port, "http://127.0.0.1:" + origin.Port + "/large.json");
                        // "stop" over stdin control ends the run, and waiting for stopped puts
                        // every earlier event in Seen.
                        run.Input.Add("stop");
                        run.Next("stopped");
                        JObject[] bodies = run.Seen.Where(value => value["body"] != null).ToArray();
                        // Without the flag, no event carries a body.
                        Assert.Equal(playback ? 2 : 0, bodies.Length);
                        if (!playback) continue;
                        Assert.Equal("{\"play\":1}", (string)bodies[0]["body"]);
                        Assert.False((bool)bodies[0]["truncated"]);
                        Assert.True((bool)bodies[1]["truncated"]);
                        // The large body is cut to 256 * 1024 = 262144 characters and flagged as
                        // truncated, while the small one comes through whole.
                        Assert.Equal(256 * 1024, ((string)bodies[1]["body"]).Length);
                    }
        }

        [Fact]
        public void VideoProbeFindsContainersOnceEnabled()
        {
            using (Origin origin = new Origin(Bodies))
            using (Run run = new Run("run", "--port", "0", "--stdin-control", "--state-dir", Harness.NewDirectory()))
            {
                int port = (int)run.Next("ready")["port"];
                // Fetched before the probe is on; the single-media check at the end shows it went
                // unreported.
                Harness.Get(port, "http://127.0.0.1:" + origin.Port + "/movie");
                run.Input.Add("{\"command\":\"video_probe\",\"enabled\":true}");
                // Waiting for policy_applied, the answer to this second command, holds the next
                // requests until the commands have been read.
                run.Input.Add("{\"command\":\"policy\",\"platforms\":[]}");
                run.Next("policy_applied");
                // /noise must give no media event, or Next("media") below would return it and the
                // URL check would fail.
                Harness.Get(port, "http://127.0.0.1:" + origin.Port + "/noise");
                Harness.Get(port, "http://127.0.0.1:" + origin.Port + "/movie");
                JObject media = run.Next("media");
                Assert.EndsWith("/movie", (string)media["url"]);
                Assert.True((bool)media["probe"]);
                // video_probe without enabled is answered with policy_error, and the run then
                // stops without any stop command.
                run.Input.Add("{\"command\":\"video_probe\"}");
                run.Next("policy_error");
                run.Next("stopped");
                // Seen holds every event read during the run, so exactly one media event means the
                // first /movie and /noise were not reported.
                Assert.Single(run.Seen, value => (string)value["event"] == "media");
            }
        }
    }
}
