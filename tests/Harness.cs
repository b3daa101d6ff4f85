/*
 * Shared helpers start the proxy program in two ways: as a mono child process, or in-process by
 * calling Execute through reflection. They also provide a loopback origin server and a loopback
 * upstream proxy for the program to reach. The static constructor points the certificate store and
 * the WinINET settings file at fresh temporary directories before any Harness member is first
 * used, and child processes started later inherit those variables. Run swaps the process-wide
 * Console streams for blocking queues, so tests read events line by line and type stdin commands;
 * this is why the assembly turns off parallel test execution.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dralavan.Proxy.Tests
{
    internal static class Harness
    {
        /// <summary>
        /// Path of the assembly that defines Options; Start hands it to mono as the program to run.
        /// </summary>
        public static readonly string Exe = typeof(Options).Assembly.Location;
        /// <summary>One character a byte, so bodies read as text turn back into bytes.</summary>
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        static Harness()
        {
            // Mono keeps the current user's certificate stores under XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDirectory());
            // Gives the process a fresh WinINET settings file; tests that need a known starting
            // state call NewWinInet again themselves.
            NewWinInet();
        }

        public static string NewDirectory()
        {
            // The GUID in "N" format is 32 hex digits with no dashes, so each call yields a new
            // directory; CreateDirectory also creates the shared parent on first use.
            string path = Path.Combine(Path.GetTempPath(), "lel-proxy-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A settings file of its own for the WinINET stand-in.</summary>
        public static void NewWinInet()
        {
            // Only the environment variable changes, and no file is written here; processes
            // started later with Start inherit it, so child commands see the same settings file as
            // the in-process code.
            Environment.SetEnvironmentVariable("WININET_STUB_FILE", Path.Combine(NewDirectory(), "wininet"));
        }

        public static Process Start(params string[] args)
        {
            // Arguments are joined with single spaces and are not quoted, so each one must be free
            // of spaces and quotes; all three standard streams are redirected, so the caller owns
            // them.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
            });
        }

        public static int Main(out string output, out string error, params string[] args)
        {
            using (Process process = Start(args))
            {
                // stderr is drained asynchronously while stdout is read to the end, so a child
                // that fills one pipe can't stall while the other is being read.
                var errorText = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Read only after exit, when stderr has closed and the read task can complete.
                error = errorText.Result;
                return process.ExitCode;
            }
        }

        public static string Execute(params string[] args)
        {
            // The run is in-process; Wait rethrows any exception from Execute, and a nonzero exit
            // code fails the assertion. Lines are joined with "\n" once the thread has ended.
            using (Run run = new Run(args))
            {
                Assert.Equal(0, run.Wait());
                return string.Join("\n", run.Lines);
            }
        }

        public static X509Certificate2 Root(string stateDirectory)
        {
            // A throwaway server used only to load the root certificate kept in stateDirectory, so
            // tests can compare it with what the proxy serves.
            using (var server = new Titanium.Web.Proxy.ProxyServer(false, false, false))
            {
                Certificates.Load(server, stateDirectory);
                return server.CertificateManager.RootCertificate;
            }
        }

        public static string Get(int proxyPort, string url)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", proxyPort))
            {
                Stream stream = client.GetStream();
                Uri uri = new Uri(url);
                // An absolute-form request line, as sent to a plain HTTP proxy; Connection: close
                // makes the reply end when the server closes the socket, which is what ReadToEnd
                // waits for.
                Send(stream, "GET " + url + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\nConnection: close\r\n\r\n");
                // Returns the full response, status line and headers included; Latin1 keeps each
                // byte as one char, so binary bodies can be recovered with Latin1.GetBytes.
                return new StreamReader(stream, Latin1).ReadToEnd();
            }
        }

        /// <summary>An HTTPS request through a CONNECT tunnel; the tunnel's answer when refused.</summary>
        public static string GetTls(int proxyPort, string host, int port, X509Certificate2 trusted)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", proxyPort))
            {
                Stream stream = client.GetStream();
                Send(stream, "CONNECT " + host + ":" + port + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\n\r\n");
                string answer = "";
                // Reads one byte at a time up to the blank line that ends the CONNECT reply, so no
                // TLS bytes are buffered away from the SslStream; at end of stream the loop stops
                // with a partial answer.
                for (int value; !answer.EndsWith("\r\n\r\n") && (value = stream.ReadByte()) >= 0; ) answer += (char)value;
                // Any status other than 200, including a cut-off reply, is handed back as text,
                // e.g. a refused tunnel.
                if (!answer.StartsWith("HTTP/1.1 200")) return answer;
                SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) =>
                {
                    // Accepts the server certificate only if its signature verifies with the
                    // trusted certificate's public key; chain and name errors reported by the
                    // platform are ignored, and any exception in the check rejects it.
                    try { DotNetUtilities.FromX509Certificate(certificate).Verify(DotNetUtilities.FromX509Certificate(trusted).GetPublicKey()); }
                    catch (Exception) { return false; }
                    return true;
                });
                // Throws when the callback above returns false.
                ssl.AuthenticateAsClient(host);
                // The path is fixed; callers choose only host and port.
                Send(ssl, "GET /video.mp4 HTTP/1.1\r\nHost: " + host + "\r\nConnection: close\r\n\r\n");
                return new StreamReader(ssl, Encoding.UTF8).ReadToEnd();
            }
        }

        public static void Send(Stream stream, string text)
        {
            // Non-ASCII characters become '?', so only request and header text goes through here;
            // bodies are written as raw bytes.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }

    /// <summary>
    /// A local origin, HTTPS when given a certificate, answering each path from a table.
    /// </summary>
    internal sealed class Origin : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Port reads the actual one after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly int Port;

        public Origin(System.Collections.Generic.Dictionary<string, (string type, byte[] body)> paths, X509Certificate2 certificate = null)
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Runs on a background thread so it doesn't keep the test process alive; it serves one
            // connection at a time and one request per connection.
            new Thread(() =>
            {
                for (; ; )
                    try
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            Stream stream = client.GetStream();
                            if (certificate != null)
                            {
                                SslStream ssl = new SslStream(stream);
                                // The TLS handshake comes before any request bytes are read, so
                                // with a certificate the origin speaks only HTTPS.
                                ssl.AuthenticateAsServer(certificate);
                                stream = ssl;
                            }
                            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                            // Takes the second token of the request line, e.g. "/small.json" from
                            // "GET /small.json HTTP/1.1", so clients must send origin-form paths.
                            string path = reader.ReadLine().Split(' ')[1];
                            // Skips headers up to the blank line; request bodies are not read.
                            while (reader.ReadLine() != "") { }
                            // A path missing from the table throws, the catch-all below drops that
                            // connection unanswered, and the loop goes on accepting.
                            var answer = paths[path];
                            // Content-Type is left out when the table's type is null;
                            // Content-Length is the body's byte count.
                            Harness.Send(stream, "HTTP/1.1 200 OK\r\n" + (answer.type == null ? "" : "Content-Type: " + answer.type + "\r\n") +
                                "Content-Length: " + answer.body.Length + "\r\nConnection: close\r\n\r\n");
                            stream.Write(answer.body, 0, answer.body.Length);
                        }
                    }
                    catch (SocketException) { return; }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Stopping makes the pending accept fail, and the thread returns when that surfaces as
            // a SocketException or ObjectDisposedException.
            listener.Stop();
        }
    }

    /// <summary>
    /// A local upstream proxy on the Titanium.Web.Proxy stand-in that counts requests; it answers
    /// for hosts other than 127.0.0.1 and localhost itself, so nothing leaves this machine.
    /// </summary>
    internal sealed class Upstream : IDisposable
    {
        private readonly Titanium.Web.Proxy.ProxyServer server = new Titanium.Web.Proxy.ProxyServer(false, false, false);
        public readonly int Port;
        public int Seen;

        public Upstream()
        {
            // Explicit endpoint on loopback with port 0, so the port is assigned at start and read
            // afterwards.
            var endPoint = new Titanium.Web.Proxy.Models.ExplicitProxyEndPoint(IPAddress.Loopback, 0, false);
            server.AddEndPoint(endPoint);
            server.BeforeRequest += (sender, e) =>
            {
                string host = e.HttpClient.Request.RequestUri.Host;
                // Requests for any other host get a canned "upstream" body from this server, so a
                // test can tell such answers from a local origin's; loopback requests are not
                // answered here.
                if (host != "127.0.0.1" && host != "localhost") e.Ok("upstream");
                // Interlocked because the handler can run on several threads at once; the count
                // includes loopback requests.
                return System.Threading.Tasks.Task.FromResult(Interlocked.Increment(ref Seen));
            };
            server.Start(false);
            // Read after Start, when the endpoint holds the port the system assigned.
            Port = endPoint.Port;
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    /// <summary>
    /// Program's Execute on a thread, behind a LocalAuthentication made from a pipe the test holds.
    /// </summary>
    internal sealed class Run : IDisposable
    {
        /// <summary>
        /// Holds one entry per WriteLine(string) from the program; it is completed when Execute
        /// ends, so a waiting Next returns early instead of waiting out its timeout.
        /// </summary>
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        /// <summary>
        /// Lines the program reads as stdin; completing it makes ReadLine return null, which reads
        /// as end of input.
        /// </summary>
        public readonly BlockingCollection<string> Input = new BlockingCollection<string>();
        /// <summary>
        /// Every event Next has taken, in order, including the ones it skipped.
        /// </summary>
        public readonly System.Collections.Generic.List<JObject> Seen = new System.Collections.Generic.List<JObject>();
        /// <summary>
        /// The test keeps the writing end; LocalAuthentication gets the reading end, and Dispose
        /// closes this one.
        /// </summary>
        public readonly AnonymousPipeServerStream Pipe = new AnonymousPipeServerStream(PipeDirection.Out);
        private readonly Thread thread;
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the real console
        /// before it is replaced.
        /// </summary>
        private readonly TextWriter savedOut = Console.Out;
        private readonly TextReader savedIn = Console.In;
        /// <summary>
        /// Stays -1 unless Execute returns a code.
        /// </summary>
        private int exitCode = -1;
        private Exception failure;

        public Run(params string[] args)
        {
            // Parsed on the calling thread, so bad arguments throw from the constructor before the
            // console is swapped.
            Options options = Options.Parse(args);
            var authentication = new LocalAuthentication(new AnonymousPipeClientStream(PipeDirection.In, Pipe.ClientSafePipeHandle), Process.GetCurrentProcess());
            // Console is process-wide, so while a Run is alive every WriteLine(string) from any
            // thread lands in Lines.
            Console.SetOut(new LineWriter(Lines));
            Console.SetIn(new LineReader(Input));
            // Execute is non-public and static, found by name; it takes the parsed options and the
            // authentication object.
            MethodInfo execute = typeof(Options).Assembly.GetType("Dralavan.Proxy.Program").GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Static);
            thread = new Thread(() =>
            {
                // The using disposes the authentication once Execute returns or throws; an
                // exception thrown inside Execute arrives wrapped by reflection and is unwrapped
                // for Wait to rethrow.
                try { using (authentication) exitCode = (int)execute.Invoke(null, new object[] { options, authentication }); }
                catch (TargetInvocationException error) { failure = error.InnerException; }
                Lines.CompleteAdding();
            });
            thread.Start();
        }

        /// <summary>The next event of that name, skipping others.</summary>
        public JObject Next(string name)
        {
            // Waits up to 20 seconds for each line, not for the whole search, so steady unrelated
            // events extend the wait; each line must be JSON or Parse throws.
            for (string line; Lines.TryTake(out line, 20000); )
            {
                JObject value = JObject.Parse(line);
                Seen.Add(value);
                if ((string)value["event"] == name) return value;
            }
            // Reached after a 20-second gap, or when the program ended without that event.
            throw new TimeoutException("No " + name + " event.");
        }

        public int Wait()
        {
            // Fails the test if Execute has not returned within 30 seconds; an exception captured
            // from Execute is rethrown instead of returning a code.
            Assert.True(thread.Join(30000));
            if (failure != null) throw failure;
            return exitCode;
        }

        public void Dispose()
        {
            // Input is completed and the pipe closed before the join, so a program blocked on
            // stdin sees end of input; the join waits up to 30 seconds without asserting, and the
            // console is restored only afterwards so late output still goes to Lines.
            Input.CompleteAdding();
            Pipe.Dispose();
            thread.Join(30000);
            Console.SetOut(savedOut);
            Console.SetIn(savedIn);
        }

        private sealed class LineWriter : TextWriter
        {
            private readonly BlockingCollection<string> lines;
            public LineWriter(BlockingCollection<string> lines) { this.lines = lines; }
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            /// <summary>
            /// Only this overload is overridden, so each WriteLine(string) call becomes one entry,
            /// and text written through Write alone is not collected.
            /// </summary>
            public override void WriteLine(string value) { lines.Add(value); }
        }

        private sealed class LineReader : TextReader
        {
            private readonly BlockingCollection<string> lines;
            public LineReader(BlockingCollection<string> lines) { this.lines = lines; }
            public override string ReadLine()
            {
                string line;
                // Blocks with no timeout until a line arrives; returns null once Input is
                // completed and empty, or disposed.
                try { return lines.TryTake(out line, -1) ? line : null; }
                catch (ObjectDisposedException) { return null; }
            }
        }
    }
}
