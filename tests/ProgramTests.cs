/*
 * Runs the built program as a mono child process and checks the help, version and build-info
 * output and the one-line fatal report for a bad option.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dralavan.Proxy.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void HelpVersionBuildInfoAndFatalLine()
        {
            string output, error;
            // Help is shown for the word help in any case, for --help, and with no arguments at
            // all, each exiting with 0.
            foreach (string[] args in new[] { new[] { "help" }, new string[0], new[] { "--help" }, new[] { "HELP" } })
            {
                Assert.Equal(0, Harness.Main(out output, out error, args));
                Assert.StartsWith("LEL-proxy 1.0.0 (x86", output);
            }
            Assert.Equal(0, Harness.Main(out output, out error, "version"));
            Assert.StartsWith("LEL-proxy 1.0.0; x86; .NET Framework 4.6.2; Titanium.Web.Proxy 3.2.3", output);
            Assert.Equal(0, Harness.Main(out output, out error, "build-info"));
            JObject info = JObject.Parse(output);
            Assert.Equal("LEL-proxy", (string)info["program"]);
            Assert.Equal(new JArray("Dralavan.Proxy.source-info.json"), info["resources"]);
            // An unknown option exits with 1: stdout gets only the JSON fatal event naming the
            // exception type, and the readable message goes to stderr.
            Assert.Equal(1, Harness.Main(out output, out error, "run", "--nope", "1"));
            Assert.Equal("{\"event\":\"fatal\",\"error_type\":\"ArgumentException\",\"native_code\":0}", output.Trim());
            Assert.Contains("Unknown option: --nope", error);
        }
    }
}
