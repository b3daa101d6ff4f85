/*
 * Checks that a system-proxy lease points the WinINET settings at the proxy and later restores the
 * earlier ones, whether the run ends by itself, a watchdog sees its owner killed, or recover is
 * run. Each test starts from its own settings file.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dralavan.Proxy.Tests
{
    public class SystemProxyTests
    {
        /// <summary>
        /// Known starting settings; AssertBefore compares all public members through JSON, so every
        /// one must come back unchanged.
        /// </summary>
        private static readonly ProxySettings Before = new ProxySettings { Flags = 5, Server = "", Bypass = "", AutoConfigUrl = "http://127.0.0.1:9/proxy.pac" };

        private static void AssertBefore()
        {
            Assert.Equal(JObject.FromObject(Before), JObject.FromObject(WinInetProxy.Read()));
        }

        [Fact]
        public void LeasedRunPointsTheSystemProxyHereThenRestoresIt()
        {
            Harness.NewWinInet();
            WinInetProxy.Write(Before);
            string state = Harness.NewDirectory();
            // --duration makes the run end by itself, so stopped arrives without a stop command.
            using (Run run = new Run("run", "--system-proxy", "--port", "0", "--duration", "3", "--state-dir", state))
            {
                JObject ready = run.Next("ready");
                Assert.True((bool)ready["system_proxy"]);
                ProxySettings leased = WinInetProxy.Read();
                Assert.Equal("127.0.0.1:" + ready["port"], leased.Server);
                // The lease keeps the service bypass list at the end of its bypass string.
                Assert.EndsWith(BuiltinDomainPolicy.ServiceProxyBypass, leased.Bypass);
                run.Next("stopped");
            }
            AssertBefore();
            // A clean stop leaves no lease file in the state directory.
            Assert.Empty(Directory.GetFiles(state, "*.json"));
        }

        [Fact]
        public void ChangedSettingStopsTheRun()
        {
            Harness.NewWinInet();
            using (Run run = new Run("run", "--system-proxy", "--port", "0", "--state-dir", Harness.NewDirectory()))
            {
                run.Next("ready");
                // Writing other settings while leased is reported as a network change, and the run
                // then stops.
                WinInetProxy.Write(Before);
                run.Next("network_changed");
                run.Next("stopped");
            }
        }

        [Fact]
        public void WatchdogRecoversAfterSigkill()
        {
            Harness.NewWinInet();
            WinInetProxy.Write(Before);
            string state = Harness.NewDirectory();
            using (Process victim = Process.Start("sleep", "60"))
            using (Process watchdog = Harness.Start("watchdog", victim.Id.ToString(), state))
            {
                // The lease is taken here in the test process for port 8877 with an empty callback
                // and recorded in the state directory the watchdog was given.
                SystemProxyLease.Acquire(state, 8877, IPAddress.Loopback, delegate { });
                Assert.Equal("127.0.0.1:8877", WinInetProxy.Read().Server);
                victim.Kill();
                // Once the victim dies, the watchdog must exit with 0 within 20 seconds, having
                // restored the settings.
                Assert.True(watchdog.WaitForExit(20000));
                Assert.Equal(0, watchdog.ExitCode);
            }
            AssertBefore();
        }

        [Fact]
        public void RecoverRestoresALeftProfileOnly()
        {
            Harness.NewWinInet();
            WinInetProxy.Write(Before);
            string state = Harness.NewDirectory();
            SystemProxyLease.Acquire(state, 8877, IPAddress.Loopback, delegate { });
            // recover puts back the settings saved by the lease.
            Assert.Equal("System proxy recovery completed.", Harness.Execute("recover", "--state-dir", state));
            AssertBefore();
            // A second recover leaves settings written after recovery untouched and still reports
            // completion.
            WinInetProxy.Write(new ProxySettings { Flags = 1, Server = "127.0.0.1:1" });
            Assert.Equal("System proxy recovery completed.", Harness.Execute("recover", "--state-dir", state));
            Assert.Equal("127.0.0.1:1", WinInetProxy.Read().Server);
        }
    }
}
