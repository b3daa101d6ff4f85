using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Titanium.Web.Proxy;

namespace Dralavan.Proxy
{
    internal sealed class Options
    {
        public string Command = "help";
        public System.Net.IPAddress Listen = System.Net.IPAddress.Loopback;
        public int Port = 8877;
        public string StateDirectory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dralavan", "Proxy");
        public string Output;
        public bool SystemProxy;
        public bool AllRequests;
        public bool IncludeHeaders;
        public bool IncludePlayback;
        public bool StdinControl;
        public bool TunnelOnly;
        public bool Diagnostics;
        public bool MobileAccess;
        public int ParentPid;
        public int Duration;
        public IntPtr OwnerWindow;
        public string AuthPipe;
        public string NetworkMode = "direct";
        public string Upstream;
        public string UpstreamCa;
        public readonly List<string> CaptureHosts = new List<string>();
        public readonly List<string> ExcludeHosts = new List<string>();
        public readonly List<string> BypassHosts = new List<string>();
        public readonly List<string> BlockedPlatforms = new List<string>();

        public static Options Parse(string[] args)
        {
            var result = new Options();
            bool explicitListen = false;
            // With no arguments the command stays "help" and every other field keeps its default.
            if (args.Length == 0) return result;
            // Leading dashes are stripped and the result is lowercased, so "--Help" becomes
            // "help".
            result.Command = args[0].TrimStart('-').ToLowerInvariant();
            int i = 1;
            if (result.Command == "cert")
            {
                if (args.Length < 2) throw new ArgumentException("Expected cert export, cert trust, or cert untrust.");
                // The subcommand is joined to the command, so "cert trust" becomes "cert-trust".
                // The subcommand keeps its original case.
                result.Command += "-" + args[i++];
            }
            for (; i < args.Length; i++)
            {
                var arg = args[i];
                switch (arg)
                {
                    case "--system-proxy": result.SystemProxy = true; continue;
                    case "--all-requests": result.AllRequests = true; continue;
                    case "--include-headers": result.IncludeHeaders = true; continue;
                    case "--include-playback": result.IncludePlayback = true; continue;
                    case "--stdin-control": result.StdinControl = true; continue;
                    case "--tunnel-only": result.TunnelOnly = true; continue;
                    case "--diagnostics": result.Diagnostics = true; continue;
                    case "--mobile-access": result.MobileAccess = true; continue;
                }
                // Each option is either a flag, which returns to the loop through continue above,
                // or takes the next argument as its value; the increment here steps past that
                // value so it is never read as an option.
                if (++i >= args.Length) throw new ArgumentException("Missing value for " + arg);
                var value = args[i];
                switch (arg)
                {
                    case "--listen": result.Listen = System.Net.IPAddress.Parse(value); explicitListen = true; break;
                    case "--port": result.Port = ParseNumber(value, 0, 65535, arg); break;
                    case "--state-dir": result.StateDirectory = System.IO.Path.GetFullPath(value); break;
                    case "--out": result.Output = System.IO.Path.GetFullPath(value); break;
                    // Accepted only for cert-trust, only once, and only as plain digits with a
                    // non-zero value. Values above Int32.MaxValue wrap to a negative int in the
                    // cast.
                    case "--owner-window": uint window; if (result.Command != "cert-trust" || result.OwnerWindow != IntPtr.Zero || !uint.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out window) || window == 0) throw new ArgumentException("Invalid certificate owner window."); result.OwnerWindow = new IntPtr((int)window); break;
                    case "--parent-pid": if (result.ParentPid != 0) throw new ArgumentException("Duplicate parent PID."); result.ParentPid = ParseNumber(value, 1, Int32.MaxValue, arg); break;
                    case "--auth-pipe": if (result.AuthPipe != null) throw new ArgumentException("Duplicate authentication pipe."); result.AuthPipe = value; break;
                    case "--duration": result.Duration = ParseNumber(value, 1, 86400, arg); break;
                    case "--upstream": result.Upstream = value; result.NetworkMode = "manual"; break;
                    case "--network-mode": result.NetworkMode = value; break;
                    case "--upstream-ca": result.UpstreamCa = System.IO.Path.GetFullPath(value); break;
                    case "--capture-host": result.CaptureHosts.Add(NormalizeHost(value, true)); break;
                    case "--exclude-host": result.ExcludeHosts.Add(NormalizeHost(value, true)); break;
                    case "--bypass-host": result.BypassHosts.Add(NormalizeHost(value, true)); break;
                    case "--blocked-platform": result.BlockedPlatforms.Add(value); break;
                    // Only the value 2 is accepted, and the parsed number is discarded.
                    case "--policy-version": ParseNumber(value, 2, 2, arg); break;
                    default: throw new ArgumentException("Unknown option: " + arg);
                }
            }
            // With phone access and no --listen, the proxy binds to every interface; an explicit
            // --listen is kept and must pass the IPv4 check below.
            if (result.MobileAccess && !explicitListen) result.Listen = System.Net.IPAddress.Any;
            if (result.MobileAccess && result.Listen.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) throw new ArgumentException("Phone access requires an IPv4 listen address.");
            if (result.SystemProxy && result.Listen.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) throw new ArgumentException("System proxy mode requires an IPv4 listen address.");
            if (result.NetworkMode != "auto" && result.NetworkMode != "direct" && result.NetworkMode != "manual") throw new ArgumentException("Invalid network mode.");
            // --upstream switches the mode to manual, so a later --network-mode other than manual
            // makes this throw. Option order matters here.
            if (result.NetworkMode == "manual") { if (String.IsNullOrEmpty(result.Upstream)) throw new ArgumentException("Manual network mode requires an upstream proxy."); }
            else if (result.Upstream != null) throw new ArgumentException("Upstream requires manual network mode.");
            return result;
        }

        private static int ParseNumber(string value, int minimum, int maximum, string name)
        {
            int parsed;
            // Parsing uses the current culture's number format.
            if (!Int32.TryParse(value, out parsed) || parsed < minimum || parsed > maximum)
                throw new ArgumentException("Invalid value for " + name);
            return parsed;
        }

        public static bool HostMatches(string host, IList<string> patterns)
        {
            if (patterns.Count == 0) return false;
            // Hosts are normalised without pattern rules, so a leading "*." is not stripped. A
            // host that fails validation counts as no match instead of throwing.
            try { host = NormalizeHost(host, false); }
            catch (ArgumentException) { return false; }
            foreach (var pattern in patterns)
                if (host.Equals(pattern, StringComparison.OrdinalIgnoreCase) ||
                    (pattern.IndexOf(':') < 0 && host.EndsWith("." + pattern, StringComparison.OrdinalIgnoreCase)))
                    return true;
            return false;
        }

        internal static string NormalizeHost(string value, bool pattern)
        {
            // A trailing dot is removed so "example.com." and "example.com" compare equal.
            var host = value.Trim().TrimEnd('.').ToLowerInvariant();
            // In rules, "*.example.com" and ".example.com" both reduce to "example.com", which
            // HostMatches then applies to subdomains as well.
            if (pattern && host.StartsWith("*.")) host = host.Substring(2);
            else if (pattern && host.StartsWith(".")) host = host.Substring(1);
            System.Net.IPAddress address;
            // IP addresses return their canonical text and skip the label checks below.
            if (System.Net.IPAddress.TryParse(host, out address)) return address.ToString();
            // Unicode names are converted to their ASCII form before the length and label checks.
            host = new System.Globalization.IdnMapping().GetAscii(host);
            if (host.Length > 253)
                throw new ArgumentException("Domain rule is too long.");
            // Each label must be 1 to 63 letters, digits or hyphens and cannot start or end with a
            // hyphen. An empty label, as from "a..b", is rejected.
            foreach (var label in host.Split('.'))
                if (!System.Text.RegularExpressions.Regex.IsMatch(label, @"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    throw new ArgumentException("Use a domain without a scheme, port, path or wildcard.");
            return host;
        }

    }
}

namespace Dralavan.Proxy {
internal static class Program {
    private const string Help =
        "LEL-proxy 1.0.0 (x86, Windows 7 SP1 / 10 / 11)\n" +
        "Requires .NET Framework 4.6.2 or newer.\n" +
        "Operational commands require the downloader's authenticated local pipe.\n\n" +
        "  LEL-proxy run [options]\n" +
        "  LEL-proxy doctor [--state-dir PATH]\n" +
        "  LEL-proxy cert export --out FILE.cer [--state-dir PATH]\n" +
        "  LEL-proxy cert trust [--state-dir PATH]\n" +
        "  LEL-proxy cert untrust [--state-dir PATH]\n" +
        "  LEL-proxy recover [--state-dir PATH]\n\n" +
        "Run options:\n" +
        "  --listen ADDRESS       Bind address (default 127.0.0.1; phones default 0.0.0.0)\n" +
        "  --port PORT            Listen port (default 8877; 0 chooses a free port)\n" +
        "  --system-proxy         Temporarily configure current-user WinINET proxy\n" +
        "  --mobile-access        Enable LAN phone setup, certificate download and capture\n" +
        "  --network-mode MODE    auto inherits original WinINET/PAC; direct; manual\n" +
        "  --upstream URL         Explicit upstream HTTP proxy, e.g. http://127.0.0.1:7890\n" +
        "  --upstream-ca FILE     Additional private CA for this process (names still checked)\n" +
        "  --capture-host HOST    Only capture listed hosts/subdomains; tunnel other HTTPS\n" +
        "  --exclude-host HOST    Exclude this host and subdomains; tunnel HTTPS (repeatable)\n" +
        "  --blocked-platform ID Apply an account-selected platform domain group (repeatable)\n" +
        "  --policy-version 2    Require dynamic account policy support\n" +
        "  --bypass-host HOST     Tunnel HTTPS without decrypting (repeatable)\n" +
        "  --tunnel-only          Forward HTTPS CONNECT without decrypting\n" +
        "  --all-requests         Emit request/response metadata in addition to media\n" +
        "  --include-headers      Include media request headers in stdout events\n" +
        "  --include-playback     Include bounded playback API bodies for Python resolvers\n" +
        "  --diagnostics          Detailed stderr errors (may contain request URLs)\n" +
        "  --parent-pid PID       Must match the authenticated pipe owner\n" +
        "  --stdin-control       Accept policy JSON updates; stop on a 'stop' line or stdin EOF\n" +
        "  --duration SECONDS     Stop after the specified duration\n" +
        "  --state-dir PATH       Certificate and recovery profile outside the repo\n\n" +
        "Run emits JSON Lines on stdout. Diagnostics go to stderr. No capture log is saved.\n" +
        "Certificate trust is an explicit command; run never installs a trusted root.\n" +
        "Credentials can occur in media URLs/headers: send events to your application pipe.\n" +
        "Use the exported CER for phone certificate setup. Private keys stay on this PC.\n" +
        "Applications must use the proxy; certificate-pinned traffic may require bypass.\n";

    private static int Main(string[] args) {
        // UTF-8 without a byte-order mark, so the first JSON line on stdout does not begin with a
        // BOM.
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            // The watchdog subcommand is dispatched before option parsing and authentication, so
            // it never needs the local pipe.
            if (args.Length > 0 && args[0] == "watchdog")
                return SystemProxyLease.Watchdog(args);
            Options options = Options.Parse(args);
            if (options.Command == "help") {
                Console.WriteLine(Help);
                return 0;
            }
            if (options.Command == "build-info") {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream("Dralavan.Proxy.source-info.json"))
                using (StreamReader reader = new StreamReader(stream)) {
                    Newtonsoft.Json.Linq.JObject descriptor =
                        Newtonsoft.Json.Linq.JObject.Parse(reader.ReadToEnd());
                    descriptor["resources"] = new Newtonsoft.Json.Linq.JArray(
                        assembly.GetManifestResourceNames());
                    Console.WriteLine(descriptor.ToString(Newtonsoft.Json.Formatting.None));
                }
                return 0;
            }
            if (options.Command == "version") {
                Console.WriteLine("LEL-proxy 1.0.0; x86; .NET Framework 4.6.2; " +
                    "Titanium.Web.Proxy 3.2.3; local-auth-v1; release");
                return 0;
            }
            // Every command from here on needs the authenticated pipe; help, build-info and
            // version are answered without it.
            using (LocalAuthentication authentication = LocalAuthentication.Connect(options, args)) {
                return Execute(options, authentication);
            }
        } catch (Exception error) {
            System.ComponentModel.Win32Exception native = error as System.ComponentModel.Win32Exception;
            // The fatal event carries only the exception type name and native code, never the
            // message, so URLs or paths in messages stay off stdout; the message goes to stderr
            // only.
            string summary = new Newtonsoft.Json.Linq.JObject {
                ["event"] = "fatal",
                ["error_type"] = error.GetType().Name,
                ["native_code"] = native == null ? 0 : native.NativeErrorCode
            }.ToString(Newtonsoft.Json.Formatting.None);
            // The writers are captured before the thread starts so the thread uses the same
            // streams Main saw, not whatever Console holds later.
            TextWriter output = Console.Out;
            TextWriter errors = Console.Error;
            // Writes happen on a background thread joined for at most 250 ms, so a blocked or
            // closed stdout/stderr pipe cannot stop the process from returning exit code 1.
            Thread fatality = new Thread(delegate () {
                try {
                    output.WriteLine(summary); output.Flush();
                } catch (IOException) {
                } catch (ObjectDisposedException) {
                }
                try {
                    errors.WriteLine("[ERROR] " + error.GetType().Name + ": " + error.Message);
                } catch (IOException) {
                } catch (ObjectDisposedException) {
                }
            });
            fatality.IsBackground = true;
            fatality.Start();
            fatality.Join(250);
            return 1;
        }
    }

    private static int Execute(Options options, LocalAuthentication authentication) {
        if (options.Command == "recover") {
            SystemProxyLease.Recover(options.StateDirectory);
            Console.WriteLine("System proxy recovery completed.");
            return 0;
        }
        if (options.Command == "run")
            return Run(options, authentication);
        bool exportCertificate = options.Command == "cert-export" || options.Command == "cert-trust" ||
            options.Command == "cert-untrust";
        bool doctor = options.Command == "doctor";
        // A proxy server is built here only to load the root certificate from the state directory;
        // it is never started.
        using (ProxyServer server = new ProxyServer(false, false, false)) {
            Certificates.Load(server, options.StateDirectory);
            X509Certificate2 certificate = server.CertificateManager.RootCertificate;
            // The command is checked after the certificate loads, so an unknown command still
            // creates or reads certificate state before failing.
            if (!exportCertificate && !doctor)
                throw new ArgumentException("Unknown command: " + options.Command);
            if (exportCertificate) {
                if (options.Command == "cert-export") {
                    if (options.Output == null)
                        throw new ArgumentException("cert export requires --out <file.cer>.");
                    File.WriteAllBytes(options.Output, certificate.Export(X509ContentType.Cert));
                } else if (options.Command == "cert-trust") {
                    Certificates.SetTrusted(certificate, true, options.OwnerWindow);
                } else {
                    // Untrusting passes 0 as the owner window; only trusting uses the caller's
                    // window.
                    Certificates.SetTrusted(certificate, false, 0);
                }
            }
            // Every certificate command and doctor ends with the same diagnostic line, which
            // reports trust state after any change just made.
            Console.WriteLine(new Newtonsoft.Json.Linq.JObject {
                ["event"] = "diagnostic",
                ["process_bits"] = IntPtr.Size * 8,
                ["mobile_access_version"] = 1,
                ["os"] = Environment.OSVersion.VersionString,
                ["runtime"] = Environment.Version.ToString(),
                ["certificate_thumbprint"] = certificate.Thumbprint,
                ["certificate_trusted"] = Certificates.IsTrusted(certificate),
                ["state_directory"] = options.StateDirectory,
                ["system_proxy"] = Newtonsoft.Json.Linq.JObject.FromObject(WinInetProxy.Read())
            }.ToString(Newtonsoft.Json.Formatting.None));
        }
        return 0;
    }

    private static int Run(Options options, LocalAuthentication authentication) {
        using (Events events = new Events()) {
        using (ManualResetEvent stop = new ManualResetEvent(false)) {
            using (ProxyEngine engine = new ProxyEngine(options, events)) {
                // Setting a disposed event throws; the catch covers the stdin thread signalling
                // after Run has left its using blocks.
                Action signalStop = delegate () {
                    try { stop.Set(); } catch (ObjectDisposedException) { }
                };
                ConsoleCancelEventHandler handler = delegate (object sender, ConsoleCancelEventArgs e) {
                    // Cancelling the Ctrl+C default keeps the process alive so the finally block
                    // can restore the system proxy and emit "stopped".
                    e.Cancel = true;
                    signalStop();
                };
                Console.CancelKeyPress += handler;
                SystemProxyLease lease = null;
                try {
                    // The engine starts before the system proxy is leased, so the port reported to
                    // the lease is the one actually bound, including when 0 picked a free port.
                    engine.Start();
                    if (options.SystemProxy) {
                        // With a lease, network configuration goes through the lease callback;
                        // otherwise the current WinINET settings are read once and used directly.
                        lease = SystemProxyLease.Acquire(options.StateDirectory, engine.Port,
                            options.Listen, engine.ConfigureNetwork);
                    } else {
                        engine.ConfigureNetwork(WinInetProxy.Read());
                    }
                    events.Emit("ready", new Newtonsoft.Json.Linq.JObject {
                        ["pid"] = Process.GetCurrentProcess().Id,
                        ["process_bits"] = IntPtr.Size * 8,
                        ["listen"] = options.Listen.ToString(),
                        ["port"] = engine.Port,
                        ["https_decryption"] = !options.TunnelOnly,
                        ["policy_version"] = 2,
                        ["video_probe_version"] = 1,
                        ["mobile_access_version"] = 1,
                        ["mobile"] = engine.MobileSnapshot,
                        ["certificate_thumbprint"] = engine.Certificate.Thumbprint,
                        ["certificate_trusted"] = Certificates.IsTrusted(engine.Certificate),
                        ["system_proxy"] = options.SystemProxy,
                        ["network"] = engine.NetworkSnapshot
                    });
                    if (options.StdinControl) {
                        // Runs as a background thread so a pending ReadLine cannot keep the
                        // process alive after Run returns.
                        Thread stdin = new Thread(delegate () {
                            try {
                                for (; ; ) {
                                    string line = Console.ReadLine();
                                    // EOF (null) counts as stop, so the parent closing stdin ends
                                    // the run.
                                    if (line == null || line.Trim() == "stop")
                                        break;
                                    // Lines over 32 KiB are rejected before JSON parsing to bound
                                    // parse cost.
                                    if (line.Length > 32 * 1024)
                                        throw new ArgumentException("Policy command too large.");
                                    Newtonsoft.Json.Linq.JObject command =
                                        Newtonsoft.Json.Linq.JObject.Parse(line);
                                    // video_probe commands skip the exact-shape check below; that
                                    // check applies only to policy commands.
                                    if ((string)command["command"] == "video_probe") {
                                        engine.SetVideoProbe(command);
                                        continue;
                                    }
                                    Newtonsoft.Json.Linq.JArray platforms =
                                        command["platforms"] as Newtonsoft.Json.Linq.JArray;
                                    // A policy command must have exactly two properties, "command"
                                    // and "platforms", with at most 512 entries; for example
                                    // {"command":"policy","platforms":["a"]}.
                                    if (command.Count != 2 || (string)command["command"] != "policy" ||
                                            platforms == null || platforms.Count > 512) {
                                        throw new ArgumentException("Invalid policy command.");
                                    }
                                    foreach (Newtonsoft.Json.Linq.JToken platform in platforms) {
                                        if (platform.Type != Newtonsoft.Json.Linq.JTokenType.String)
                                            throw new ArgumentException("Invalid platform.");
                                    }
                                    engine.SetBuiltinPolicy(platforms.ToObject<string[]>());
                                    events.Emit("policy_applied", new Newtonsoft.Json.Linq.JObject());
                                }
                            } catch (Exception) {
                                events.Emit("policy_error", new Newtonsoft.Json.Linq.JObject());
                            }
                            signalStop();
                        });
                        stdin.IsBackground = true;
                        stdin.Start();
                    }
                    Stopwatch watchdog = Stopwatch.StartNew();
                    TimeSpan nextNetworkCheck = TimeSpan.FromSeconds(1);
                    // The loop wakes every 200 ms and also ends when stdout is broken, so a
                    // vanished reader stops the proxy.
                    while (!stop.WaitOne(200) && !events.BrokenPipe.WaitOne(0)) {
                        if (!authentication.IsAlive)
                            break;
                        // The lease is rechecked at most once a second; if the system proxy
                        // setting no longer matches it, the run ends with network_changed.
                        if (lease != null && watchdog.Elapsed >= nextNetworkCheck) {
                            if (!lease.IsCurrent) {
                                events.Emit("network_changed", new Newtonsoft.Json.Linq.JObject());
                                break;
                            }
                            nextNetworkCheck = watchdog.Elapsed + TimeSpan.FromSeconds(1);
                        }
                        // A duration of 0 or less means no time limit.
                        if (options.Duration > 0 && watchdog.Elapsed.TotalSeconds >= options.Duration)
                            break;
                    }
                } finally {
                    // The lease is released before the engine is disposed, so the user's proxy
                    // setting is restored while the listener still exists; "stopped" is emitted
                    // last, on every exit path.
                    if (lease != null) lease.Dispose();
                    engine.Dispose();
                    Console.CancelKeyPress -= handler;
                    events.Emit("stopped", new Newtonsoft.Json.Linq.JObject());
                }
            }
        }
        }
        return 0;
    }
}
}
