using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json;

namespace Dralavan.Proxy
{
    /// <summary>
    /// Points the current user's WinINET proxy at this proxy for one run. The settings from before
    /// are saved as the recovery profile first, so recover or the watchdog can put them back when
    /// the run ends without doing so.
    /// </summary>
    internal sealed class SystemProxyLease : IDisposable
    {
        private const string ProfileName = "system-proxy-recovery.json";
        private readonly string stateDirectory;
        private readonly ProxySettings original;
        private readonly ProxySettings leased;

        private SystemProxyLease(string stateDirectory, ProxySettings original, ProxySettings leased)
        {
            this.stateDirectory = stateDirectory;
            this.original = original;
            this.leased = leased;
        }

        public static SystemProxyLease Acquire(string stateDirectory, int port, IPAddress listen, Action<ProxySettings> configureNetwork)
        {
            ProxySettings original = WinInetProxy.Read();
            Directory.CreateDirectory(stateDirectory);
            File.WriteAllText(Path.Combine(stateDirectory, ProfileName), JsonConvert.SerializeObject(original));
            ProcessStartInfo watchdog = new ProcessStartInfo(typeof(SystemProxyLease).Assembly.Location,
                "watchdog " + Process.GetCurrentProcess().Id + " \"" + stateDirectory + "\"");
            watchdog.UseShellExecute = false;
            watchdog.CreateNoWindow = true;
            watchdog.RedirectStandardInput = watchdog.RedirectStandardOutput = watchdog.RedirectStandardError = true;
            Process.Start(watchdog).Dispose();
            string host = listen.Equals(IPAddress.Any) ? "127.0.0.1" : listen.ToString();
            ProxySettings leased = new ProxySettings
            {
                Flags = 3,
                Server = host + ":" + port,
                Bypass = "localhost;127.0.0.1;<local>;" + BuiltinDomainPolicy.ServiceProxyBypass,
                AutoConfigUrl = ""
            };
            WinInetProxy.Write(leased);
            configureNetwork(original);
            return new SystemProxyLease(stateDirectory, original, leased);
        }

        /// <summary>Whether the user's setting is still the one this lease wrote.</summary>
        public bool IsCurrent
        {
            get
            {
                ProxySettings current = WinInetProxy.Read();
                return current.Flags == leased.Flags && current.Server == leased.Server && current.Bypass == leased.Bypass;
            }
        }

        public void Dispose()
        {
            WinInetProxy.Write(original);
            File.Delete(Path.Combine(stateDirectory, ProfileName));
        }

        /// <summary>Puts back the settings a run left in its recovery profile, if it left one.</summary>
        public static void Recover(string stateDirectory)
        {
            string profile = Path.Combine(stateDirectory, ProfileName);
            if (!File.Exists(profile)) return;
            WinInetProxy.Write(JsonConvert.DeserializeObject<ProxySettings>(File.ReadAllText(profile)));
            File.Delete(profile);
        }

        /// <summary>
        /// watchdog PID STATE_DIRECTORY: waits for the run to end, however it ends, then recovers.
        /// </summary>
        public static int Watchdog(string[] args)
        {
            int pid;
            if (args.Length != 3 || !int.TryParse(args[1], out pid)) return 2;
            try
            {
                using (Process run = Process.GetProcessById(pid))
                    while (!run.HasExited) Thread.Sleep(500);
            }
            catch (ArgumentException) { }
            Recover(args[2]);
            return 0;
        }
    }
}
