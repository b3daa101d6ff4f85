/*
 * Entry point that dispatches on the parsed command. Help, build-info and version print and return
 * without authentication, and "watchdog" is handed off before options are parsed; any other
 * command first connects LocalAuthentication and then runs through Execute. Run starts the proxy
 * engine, optionally leases the system proxy, emits a "ready" event, and polls every 200 ms until
 * Ctrl+C, the stdin reader, a broken event pipe, lost authentication, a network change or the
 * duration limit ends it. Any exception becomes one "fatal" JSON line on stdout, a message on
 * stderr and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Titanium.Web.Proxy;

namespace Dralavan.Proxy {
internal static class Program {
    /// <summary>
    /// Printed for the "help" command, which is also what Options.Parse returns when no arguments
    /// are given.
    /// </summary>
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
        // UTF8Encoding(false) writes no byte-order mark, so the first JSON line on stdout starts
        // with its opening brace.
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            // The "watchdog" value is compared on the raw first argument before Options.Parse
            // runs, so the watchdog's arguments never go through option validation.
            if (args.Length > 0 && args[0] == "watchdog")
                return SystemProxyLease.Watchdog(args);
            Options options = Options.Parse(args);
            if (options.Command == "help") {
                Console.WriteLine(Help);
                return 0;
            }
            if (options.Command == "build-info") {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Prints the embedded descriptor JSON on one line, with the names of every
                // embedded resource added under "resources".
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
            // Authentication is established before any operational command runs, and disposed once
            // Execute returns or throws.
            using (LocalAuthentication authentication = LocalAuthentication.Connect(options, args)) {
                return Execute(options, authentication);
            }
        } catch (Exception error) {
            // The stdout summary carries only the exception type name and, for Win32Exception, its
            // native code, otherwise 0; the message text goes to stderr alone.
            System.ComponentModel.Win32Exception native = error as System.ComponentModel.Win32Exception;
            string summary = new Newtonsoft.Json.Linq.JObject {
                ["event"] = "fatal",
                ["error_type"] = error.GetType().Name,
                ["native_code"] = native == null ? 0 : native.NativeErrorCode
            }.ToString(Newtonsoft.Json.Formatting.None);
            TextWriter output = Console.Out;
            TextWriter errors = Console.Error;
            // Writing on a background thread joined for at most 250 ms means a blocked stdout or
            // stderr pipe cannot keep Main from returning 1; IOException and
            // ObjectDisposedException from a closed pipe are swallowed.
            Thread reporter = new Thread(delegate () {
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
            reporter.IsBackground = true;
            reporter.Start();
            reporter.Join(250);
            return 1;
        }
    }

    /// <summary>
    /// "recover" and "run" are handled before any ProxyServer exists; the certificate and doctor
    /// commands share one path that loads the root certificate from the state directory, and any
    /// other command is rejected only after that load has run.
    /// </summary>
    private static int Execute(Options options, LocalAuthentication authentication) {
        if (options.Command == "recover") {
            SystemProxyLease.Recover(options.StateDirectory);
            Console.WriteLine("System proxy recovery completed.");
            return 0;
        }
        if (options.Command == "run")
            return Run(options, authentication);
        bool certificateCommand = options.Command == "cert-export" || options.Command == "cert-trust" ||
            options.Command == "cert-untrust";
        bool doctor = options.Command == "doctor";
        using (ProxyServer server = new ProxyServer(false, false, false)) {
            Certificates.Load(server, options.StateDirectory);
            X509Certificate2 certificate = server.CertificateManager.RootCertificate;
            if (!certificateCommand && !doctor)
                throw new ArgumentException("Unknown command: " + options.Command);
            if (certificateCommand) {
                if (options.Command == "cert-export") {
                    if (options.Output == null)
                        throw new ArgumentException("cert export requires --out <file.cer>.");
                    // X509ContentType.Cert exports the public certificate alone, without its
                    // private key.
                    File.WriteAllBytes(options.Output, certificate.Export(X509ContentType.Cert));
                } else if (options.Command == "cert-trust") {
                    Certificates.SetTrusted(certificate, true, options.OwnerWindow);
                } else {
                    // Untrusting always passes 0 as the owner window; Options.Parse rejects
                    // --owner-window for any command but cert-trust.
                    Certificates.SetTrusted(certificate, false, 0);
                }
            }
            // Every certificate command and doctor ends with this one diagnostic line; after trust
            // or untrust, "certificate_trusted" shows the state that results from the change.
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
        // Events is the outermost using, so the "stopped" event emitted in the inner finally is
        // written before the event writer is disposed.
        using (Events events = new Events()) {
        using (ManualResetEvent stop = new ManualResetEvent(false)) {
            using (ProxyEngine engine = new ProxyEngine(options, events)) {
                // Both Ctrl+C and the stdin thread can call this after the using block has
                // disposed the stop event, so ObjectDisposedException is ignored.
                Action signalStop = delegate () {
                    try { stop.Set(); } catch (ObjectDisposedException) { }
                };
                ConsoleCancelEventHandler handler = delegate (object sender, ConsoleCancelEventArgs e) {
                    // Cancelling the default termination lets the main loop exit normally, so the
                    // finally block still runs.
                    e.Cancel = true;
                    signalStop();
                };
                Console.CancelKeyPress += handler;
                SystemProxyLease lease = null;
                try {
                    // The engine starts first so engine.Port holds the real port (port 0 picks a
                    // free one) before the lease or the ready event uses it.
                    engine.Start();
                    if (options.SystemProxy) {
                        // With --system-proxy the lease receives the port, listen address and
                        // engine.ConfigureNetwork as a callback; without it, the engine is
                        // configured once from the current WinINET settings.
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
                        // Reads one JSON command per line; a "stop" line or EOF ends the reader,
                        // and a "video_probe" command goes straight to the engine without the
                        // policy checks. A policy must have exactly two properties, as in
                        // {"command":"policy","platforms":["a","b"]}, with at most 512 string
                        // entries. Any exception, including a line over 32 K characters, emits
                        // "policy_error" and then stops the whole run.
                        Thread stdin = new Thread(delegate () {
                            try {
                                for (; ; ) {
                                    string line = Console.ReadLine();
                                    if (line == null || line.Trim() == "stop")
                                        break;
                                    if (line.Length > 32 * 1024)
                                        throw new ArgumentException("Policy command too large.");
                                    Newtonsoft.Json.Linq.JObject command =
                                        Newtonsoft.Json.Linq.JObject.Parse(line);
                                    if ((string)command["command"] == "video_probe") {
                                        engine.SetVideoProbe(command);
                                        continue;
                                    }
                                    Newtonsoft.Json.Linq.JArray platforms =
                                        command["platforms"] as Newtonsoft.Json.Linq.JArray;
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
                            // Reached on stop, EOF or error alike, so the main loop ends whenever
                            // the reader does.
                            signalStop();
                        });
                        // Background, so a thread still blocked in Console.ReadLine does not keep
                        // the process alive after Run returns.
                        stdin.IsBackground = true;
                        stdin.Start();
                    }
                    Stopwatch watchdog = Stopwatch.StartNew();
                    TimeSpan nextNetworkCheck = TimeSpan.FromSeconds(1);
                    // Wakes every 200 ms, so stop requests and the duration limit take effect
                    // within about that long; a broken event pipe also ends the loop.
                    while (!stop.WaitOne(200) && !events.BrokenPipe.WaitOne(0)) {
                        if (!authentication.IsAlive)
                            break;
                        // Lease currency is checked at most once a second; once it is no longer
                        // current, "network_changed" is emitted and the run stops.
                        if (lease != null && watchdog.Elapsed >= nextNetworkCheck) {
                            if (!lease.IsCurrent) {
                                events.Emit("network_changed", new Newtonsoft.Json.Linq.JObject());
                                break;
                            }
                            nextNetworkCheck = watchdog.Elapsed + TimeSpan.FromSeconds(1);
                        }
                        if (options.Duration > 0 && watchdog.Elapsed.TotalSeconds >= options.Duration)
                            break;
                    }
                } finally {
                    // Runs even when Start or Acquire throws: the lease is disposed before the
                    // engine, then the Ctrl+C handler is removed and "stopped" is emitted, after
                    // which any exception reaches Main's fatal handler.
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
