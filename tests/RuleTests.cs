/*
 * Checks option parsing, host normalization and matching, and the built-in domain policy by
 * calling them directly, without running the proxy.
 */
using System;
using Xunit;

namespace Dralavan.Proxy.Tests
{
    public class RuleTests
    {
        [Fact]
        public void OptionsParseRules()
        {
            // A command word is accepted with leading dashes and in any case, and the two-word
            // cert command becomes one hyphenated name; "cert" with no subcommand is rejected.
            Assert.Equal("cert-trust", Options.Parse(new[] { "--Cert", "trust" }).Command);
            Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "cert" }));
            Options run = Options.Parse(new[] { "run", "--tunnel-only", "--port", "0", "--mobile-access" });
            Assert.True(run.TunnelOnly);
            Assert.Equal(0, run.Port);
            // Mobile access without --listen leaves the listen address at IPAddress.Any.
            Assert.Equal(System.Net.IPAddress.Any, run.Listen);
            Assert.Equal("127.0.0.1", Options.Parse(new[] { "run", "--listen", "127.0.0.1", "--mobile-access" }).Listen.ToString());
            Assert.Equal(new IntPtr(7), Options.Parse(new[] { "cert", "trust", "--owner-window", "7" }).OwnerWindow);
            // auto followed by --upstream ends up manual, while the reverse order below is
            // rejected, so the order of these two options matters.
            Assert.Equal("manual", Options.Parse(new[] { "run", "--network-mode", "auto", "--upstream", "http://127.0.0.1:1" }).NetworkMode);
            // Rejected in turn: a missing value, a port above 65535, an unknown option,
            // --owner-window on untrust or with 0, an IPv6 listen with mobile access or system
            // proxy, manual mode without upstream, an unknown mode, --policy-version 1, a repeated
            // --parent-pid, and a host with an empty label.
            foreach (string[] bad in new[]
            {
                new[] { "run", "--port" }, new[] { "run", "--port", "65536" }, new[] { "run", "--tunnel-only", "--nope", "x" },
                new[] { "cert", "untrust", "--owner-window", "7" }, new[] { "cert", "trust", "--owner-window", "0" },
                new[] { "run", "--mobile-access", "--listen", "::1" }, new[] { "run", "--system-proxy", "--listen", "::1" },
                new[] { "run", "--upstream", "http://127.0.0.1:1", "--network-mode", "auto" }, new[] { "run", "--network-mode", "manual" },
                new[] { "run", "--network-mode", "other" }, new[] { "run", "--policy-version", "1" },
                new[] { "run", "--parent-pid", "1", "--parent-pid", "1" }, new[] { "run", "--capture-host", "a..b" }
            })
                Assert.Throws<ArgumentException>(() => Options.Parse(bad));
            // Case is lowered and a trailing dot removed; a leading "*." or "." is dropped only
            // when wildcards are allowed, and a label starting with a hyphen fails.
            Assert.Equal("example.com", Options.NormalizeHost("*.Example.COM.", true));
            Assert.Equal("example.com", Options.NormalizeHost(".example.com", true));
            Assert.Throws<ArgumentException>(() => Options.NormalizeHost("*.example.com", false));
            Assert.Throws<ArgumentException>(() => Options.NormalizeHost("-a.example", true));
            string[] patterns = { "example.com" };
            // Subdomains match on whole labels and a trailing dot is ignored; a name that only
            // ends in the same text, or has an empty label, does not match.
            Assert.True(Options.HostMatches("cdn.example.com.", patterns));
            Assert.False(Options.HostMatches("badexample.com", patterns));
            Assert.False(Options.HostMatches("a..example.com", patterns));
        }

        [Fact]
        public void BuiltinDomainPolicyRules()
        {
            BuiltinDomainPolicy policy = new BuiltinDomainPolicy(new[] { "Bilibili_Base", "Jianshe99_Base", "Med66_Base" });
            // A listed name blocks its domain and every nested subdomain, but not a name that
            // merely ends in the same text.
            Assert.True(policy.IsBlocked("a.b.bilibili.com"));
            Assert.False(policy.IsBlocked("notbilibili.com"));
            Assert.True(policy.IsBlocked("x.cdeledu.com"));
            // URL checks need an absolute URL with a host, so a path-like string or an empty host
            // is not blocked.
            Assert.True(policy.IsBlockedUrl("https://www.bilibili.com/video"));
            Assert.False(policy.IsBlockedUrl("/www.bilibili.com/video"));
            Assert.False(policy.IsBlockedUrl("http://"));
            Assert.False(policy.IsBlocked("bad..bilibili.com"));
            // With no names given, the service's own domain, its subdomains and its address are
            // still blocked, while a lookalike name and the platform domains are not.
            BuiltinDomainPolicy none = new BuiltinDomainPolicy(new string[0]);
            Assert.True(none.IsBlocked("api.service.example"));
            Assert.True(none.IsBlocked("203.0.113.9"));
            Assert.False(none.IsBlocked("xservice.example"));
            Assert.False(none.IsBlocked("bilibili.com"));
            // Names are case-sensitive: the lowercase form throws.
            Assert.Throws<ArgumentException>(() => new BuiltinDomainPolicy(new[] { "bilibili_base" }));
            // The exact bypass list: the address, the bare domain and its wildcard, joined by
            // semicolons.
            Assert.Equal("203.0.113.9;service.example;*.service.example", BuiltinDomainPolicy.ServiceProxyBypass);
        }
    }
}
