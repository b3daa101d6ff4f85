/*
 * Checks the control-pipe rules: doctor exits with 1 and a fatal event both with no pipe and with
 * a pipe that never answers, and a running proxy reports stopped and exits with 0 once its pipe is
 * closed.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Xunit;

namespace Dralavan.Proxy.Tests
{
    public class AuthenticationTests
    {
        [Fact]
        public void OperationalCommandsAreRefusedWithoutTheSignedDownloader()
        {
            // The state path is never created beforehand, so the final check shows that the
            // refused commands left nothing behind.
            string state = Path.Combine(Harness.NewDirectory(), "state"), output, error;
            Assert.Equal(1, Harness.Main(out output, out error, "doctor", "--state-dir", state));
            Assert.Contains("\"event\":\"fatal\"", output);
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("lel-proxy-test-" + Process.GetCurrentProcess().Id, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // This call is not awaited; it only lets the program connect, and the test never
                // writes to the pipe.
                pipe.WaitForConnectionAsync();
                Assert.Equal(1, Harness.Main(out output, out error, "doctor", "--state-dir", state,
                    "--auth-pipe", "lel-proxy-test-" + Process.GetCurrentProcess().Id, "--parent-pid", Process.GetCurrentProcess().Id.ToString()));
                Assert.Contains("\"event\":\"fatal\"", output);
            }
            Assert.False(Directory.Exists(state));
        }

        [Fact]
        public void RunStopsWhenTheDownloaderClosesThePipe()
        {
            using (Run run = new Run("run", "--port", "0", "--state-dir", Harness.NewDirectory()))
            {
                run.Next("ready");
                run.Pipe.Dispose();
                run.Next("stopped");
                Assert.Equal(0, run.Wait());
            }
        }
    }
}
