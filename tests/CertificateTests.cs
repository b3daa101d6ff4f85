/*
 * Runs the doctor and cert commands against a state directory and checks their JSON output against
 * the root that Harness.Root reads back: doctor makes a root with its private key and reports the
 * WinInet settings, export writes only the public part, and trust and untrust flip
 * certificate_trusted.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dralavan.Proxy.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void DoctorCreatesTheRootOnceAndLoadReadsItAgain()
        {
            Harness.NewWinInet();
            WinInetProxy.Write(new ProxySettings { Flags = 3, Server = "127.0.0.1:3128", Bypass = "<local>" });
            string state = Path.Combine(Harness.NewDirectory(), "state");
            JObject diagnostic = JObject.Parse(Harness.Execute("doctor", "--state-dir", state));
            Assert.Equal("diagnostic", (string)diagnostic["event"]);
            Assert.Equal(state, (string)diagnostic["state_directory"]);
            Assert.False((bool)diagnostic["certificate_trusted"]);
            // AutoConfigUrl is left unset above, yet the expected system_proxy value carries it as
            // an empty string.
            Assert.Equal("{\"Flags\":3,\"Server\":\"127.0.0.1:3128\",\"Bypass\":\"<local>\",\"AutoConfigUrl\":\"\"}", diagnostic["system_proxy"].ToString(Newtonsoft.Json.Formatting.None));
            X509Certificate2 root = Harness.Root(state);
            Assert.True(root.HasPrivateKey);
            Assert.Equal((string)diagnostic["certificate_thumbprint"], root.Thumbprint);
            // A second read of the same state gives the same thumbprint, so the root is made once
            // and then reused.
            Assert.Equal(root.Thumbprint, Harness.Root(state).Thumbprint);
        }

        [Fact]
        public void ExportWritesThePublicRootAndNeedsOut()
        {
            string state = Harness.NewDirectory(), file = Path.Combine(state, "root.cer");
            JObject diagnostic = JObject.Parse(Harness.Execute("cert", "export", "--out", file, "--state-dir", state));
            X509Certificate2 exported = new X509Certificate2(File.ReadAllBytes(file));
            Assert.Equal((string)diagnostic["certificate_thumbprint"], exported.Thumbprint);
            Assert.False(exported.HasPrivateKey);
            // Without --out, the test expects Run.Wait to throw ArgumentException.
            using (Run run = new Run("cert", "export", "--state-dir", state))
                Assert.Throws<System.ArgumentException>(() => run.Wait());
        }

        [Fact]
        public void TrustThenUntrust()
        {
            string state = Harness.NewDirectory();
            Assert.True((bool)JObject.Parse(Harness.Execute("cert", "trust", "--owner-window", "7", "--state-dir", state))["certificate_trusted"]);
            // A separate doctor run on the same state directory still reports the root as trusted.
            Assert.True((bool)JObject.Parse(Harness.Execute("doctor", "--state-dir", state))["certificate_trusted"]);
            Assert.False((bool)JObject.Parse(Harness.Execute("cert", "untrust", "--state-dir", state))["certificate_trusted"]);
        }
    }
}
