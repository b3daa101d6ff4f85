/*
 * Turns a command-line argument array into a settings object. The first argument picks the
 * command, a "cert" command takes its subcommand from the next argument, and every later argument
 * is either a flag or an option that consumes the following argument as its value. After the loop,
 * cross-option rules adjust or reject combinations of listen address, phone access, system proxy
 * and network mode. Host rules are normalized once by NormalizeHost at parse time, so HostMatches
 * can test an incoming host against the stored patterns with plain string comparisons.
 */
using System;
using System.Collections.Generic;

namespace Dralavan.Proxy
{
    internal sealed class Options
    {
        /// <summary>
        /// Field initializers are the defaults that Parse starts from, so an empty argument array
        /// yields the "help" command with every other default unchanged.
        /// </summary>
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
        /// <summary>
        /// Stays zero unless --owner-window was given, and Parse accepts that option only for the
        /// cert-trust command.
        /// </summary>
        public IntPtr OwnerWindow;
        public string AuthPipe;
        /// <summary>
        /// Parse accepts only "auto", "direct" or "manual" here; --upstream switches it to
        /// "manual".
        /// </summary>
        public string NetworkMode = "direct";
        public string Upstream;
        public string UpstreamCa;
        /// <summary>
        /// The repeatable options append here; capture, exclude and bypass entries are stored as
        /// normalized patterns, while blocked platform IDs are kept exactly as given.
        /// </summary>
        public readonly List<string> CaptureHosts = new List<string>();
        public readonly List<string> ExcludeHosts = new List<string>();
        public readonly List<string> BypassHosts = new List<string>();
        public readonly List<string> BlockedPlatforms = new List<string>();

        public static Options Parse(string[] args)
        {
            var result = new Options();
            bool explicitListen = false;
            if (args.Length == 0) return result;
            // Leading dashes are stripped and the text lowercased, so "--Run" and "run" both
            // select "run".
            result.Command = args[0].TrimStart('-').ToLowerInvariant();
            int i = 1;
            if (result.Command == "cert")
            {
                if (args.Length < 2) throw new ArgumentException("Expected cert export, cert trust, or cert untrust.");
                // The subcommand is appended as written, so "cert trust" becomes "cert-trust".
                result.Command += "-" + args[i++];
            }
            for (; i < args.Length; i++)
            {
                var arg = args[i];
                // Flags `continue` the loop here; anything else, including an unknown option,
                // consumes the next argument as its value, so an unknown option at the very end
                // reports a missing value rather than an unknown option.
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
                // The pre-increment moves i onto the value, and the loop's own i++ then steps past
                // it to the next option.
                if (++i >= args.Length) throw new ArgumentException("Missing value for " + arg);
                var value = args[i];
                switch (arg)
                {
                    // Recording an explicit address stops --mobile-access from replacing it with
                    // IPv4 Any after the loop.
                    case "--listen": result.Listen = System.Net.IPAddress.Parse(value); explicitListen = true; break;
                    case "--port": result.Port = ParseNumber(value, 0, 65535, arg); break;
                    case "--state-dir": result.StateDirectory = System.IO.Path.GetFullPath(value); break;
                    case "--out": result.Output = System.IO.Path.GetFullPath(value); break;
                    // NumberStyles.None accepts only plain decimal digits, with no sign or
                    // whitespace; a zero handle, a second occurrence or use with any other command
                    // is rejected.
                    case "--owner-window": uint window; if (result.Command != "cert-trust" || result.OwnerWindow != IntPtr.Zero || !uint.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out window) || window == 0) throw new ArgumentException("Invalid certificate owner window."); result.OwnerWindow = new IntPtr((int)window); break;
                    // Parent PID and auth pipe reject repeats, while other value options let the
                    // last occurrence win.
                    case "--parent-pid": if (result.ParentPid != 0) throw new ArgumentException("Duplicate parent PID."); result.ParentPid = ParseNumber(value, 1, Int32.MaxValue, arg); break;
                    case "--auth-pipe": if (result.AuthPipe != null) throw new ArgumentException("Duplicate authentication pipe."); result.AuthPipe = value; break;
                    case "--duration": result.Duration = ParseNumber(value, 1, 86400, arg); break;
                    // Order matters: a later --network-mode overrides this, and then the check
                    // after the loop rejects the upstream unless that mode is "manual".
                    case "--upstream": result.Upstream = value; result.NetworkMode = "manual"; break;
                    case "--network-mode": result.NetworkMode = value; break;
                    case "--upstream-ca": result.UpstreamCa = System.IO.Path.GetFullPath(value); break;
                    case "--capture-host": result.CaptureHosts.Add(NormalizeHost(value, true)); break;
                    case "--exclude-host": result.ExcludeHosts.Add(NormalizeHost(value, true)); break;
                    case "--bypass-host": result.BypassHosts.Add(NormalizeHost(value, true)); break;
                    case "--blocked-platform": result.BlockedPlatforms.Add(value); break;
                    // Range 2..2 means only the value 2 passes; the number is checked but not
                    // stored.
                    case "--policy-version": ParseNumber(value, 2, 2, arg); break;
                    default: throw new ArgumentException("Unknown option: " + arg);
                }
            }
            // With phone access and no --listen, the proxy binds every IPv4 interface instead of
            // loopback.
            if (result.MobileAccess && !explicitListen) result.Listen = System.Net.IPAddress.Any;
            if (result.MobileAccess && result.Listen.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) throw new ArgumentException("Phone access requires an IPv4 listen address.");
            if (result.SystemProxy && result.Listen.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) throw new ArgumentException("System proxy mode requires an IPv4 listen address.");
            if (result.NetworkMode != "auto" && result.NetworkMode != "direct" && result.NetworkMode != "manual") throw new ArgumentException("Invalid network mode.");
            // Manual mode needs a non-empty upstream, and any other mode rejects an upstream given
            // at all.
            if (result.NetworkMode == "manual") { if (String.IsNullOrEmpty(result.Upstream)) throw new ArgumentException("Manual network mode requires an upstream proxy."); }
            else if (result.Upstream != null) throw new ArgumentException("Upstream requires manual network mode.");
            return result;
        }

        /// <summary>
        /// Bounds are inclusive, so --port 0 and --port 65535 pass while --port 65536 throws.
        /// </summary>
        private static int ParseNumber(string value, int minimum, int maximum, string name)
        {
            int parsed;
            if (!Int32.TryParse(value, out parsed) || parsed < minimum || parsed > maximum)
                throw new ArgumentException("Invalid value for " + name);
            return parsed;
        }

        /// <summary>
        /// Returns false for an empty list or a host that fails normalization. A pattern matches
        /// itself or any subdomain on a dot boundary: "example.com" matches "cdn.example.com" but
        /// not "badexample.com". Patterns containing ':' (IPv6 literals) match only exactly.
        /// </summary>
        public static bool HostMatches(string host, IList<string> patterns)
        {
            if (patterns.Count == 0) return false;
            // Passing false keeps a leading "*." or "." on the host, so such a host fails the
            // label check and never matches.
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
            // " Example.COM. " becomes "example.com": whitespace, trailing dots and case are
            // removed before anything else.
            var host = value.Trim().TrimEnd('.').ToLowerInvariant();
            // Only for stored patterns, "*.example.com" and ".example.com" both reduce to
            // "example.com", which HostMatches then treats as that domain plus its subdomains.
            if (pattern && host.StartsWith("*.")) host = host.Substring(2);
            else if (pattern && host.StartsWith(".")) host = host.Substring(1);
            System.Net.IPAddress address;
            // IP literals come back in IPAddress.ToString's canonical form and skip the label
            // rules.
            if (System.Net.IPAddress.TryParse(host, out address)) return address.ToString();
            // IdnMapping turns Unicode labels into their ASCII (punycode) form and throws
            // ArgumentException on input it cannot map, which HostMatches catches.
            host = new System.Globalization.IdnMapping().GetAscii(host);
            if (host.Length > 253)
                throw new ArgumentException("Domain rule is too long.");
            // Each label must be 1 to 63 letters, digits or hyphens, not starting or ending with a
            // hyphen, so empty labels ("a..b"), ports, paths, underscores and a leftover "*" all
            // throw.
            foreach (var label in host.Split('.'))
                if (!System.Text.RegularExpressions.Regex.IsMatch(label, @"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    throw new ArgumentException("Use a domain without a scheme, port, path or wildcard.");
            return host;
        }

    }
}
