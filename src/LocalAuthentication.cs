/*
 * Admits the process only when it was launched by the signed downloader, by checking the parent
 * and its pipe before any proxying starts. Connect vets the parent process by its version
 * resource's original file name and its Authenticode signer hash, and vets the pipe's server
 * process id. It then exchanges one JSON line each way. On success, the connected pipe and the
 * parent Process pass to the instance. A background reader and IsAlive then report when either of
 * them goes away.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Dralavan.Proxy
{
    /// <summary>
    /// The downloader's authenticated local pipe. Connect refuses, by throwing, unless the parent
    /// process is the signed downloader, serves the pipe and answers the handshake.
    /// </summary>
    internal sealed class LocalAuthentication : IDisposable
    {
        private readonly PipeStream pipe;
        private readonly Process parent;
        private volatile bool connected = true;

        /// <summary>
        /// Used by Connect once its checks pass. A reader notices when the downloader closes its
        /// end of the pipe.
        /// </summary>
        internal LocalAuthentication(PipeStream pipe, Process parent)
        {
            this.pipe = pipe;
            this.parent = parent;
            Thread reader = new Thread(delegate ()
            {
                // ReadByte returns -1 at end of stream, which happens once the downloader closes
                // its end. A read error also ends the loop, so either way connected drops to
                // false.
                try { while (pipe.ReadByte() >= 0) { } }
                catch (Exception) { }
                connected = false;
            });
            reader.IsBackground = true;
            reader.Start();
        }

        public bool IsAlive
        {
            // All three must hold: the reader has not seen the pipe close, the pipe reports itself
            // connected, and the parent is still running.
            get { return connected && pipe.IsConnected && !parent.HasExited; }
        }

        public static LocalAuthentication Connect(Options options, string[] args)
        {
            // A ParentPid of 0 counts as absent.
            if (options.AuthPipe == null || options.ParentPid == 0)
                throw new UnauthorizedAccessException("The downloader's authenticated pipe is required.");
            Process parent = Process.GetProcessById(options.ParentPid);
            string image = parent.MainModule.FileName;
            if (!string.Equals(FileVersionInfo.GetVersionInfo(image).OriginalFilename, LocalTrust.MainOriginalFilename, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("The parent process is not the downloader.");
            string signer;
            using (SHA256 sha = SHA256.Create())
                signer = BitConverter.ToString(sha.ComputeHash(X509Certificate.CreateFromSignedFile(image).GetRawCertData())).Replace("-", "").ToLowerInvariant();
            if (Array.IndexOf(LocalTrust.SignerSha256, signer) < 0)
                throw new UnauthorizedAccessException("The downloader's signature is not trusted.");
            NamedPipeClientStream client = new NamedPipeClientStream(".", options.AuthPipe, PipeDirection.InOut);
            try
            {
                client.Connect(5000);
                uint server;
                // This confirms that the pipe name is served by that same parent, so another
                // process holding the name is rejected.
                if (!GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(), out server) || server != (uint)parent.Id)
                    throw new UnauthorizedAccessException("The pipe is not served by the downloader.");
                // The writer is not disposed, because disposing it would close the client stream
                // that the returned instance keeps.
                StreamWriter writer = new StreamWriter(client, new UTF8Encoding(false));
                writer.WriteLine(new JObject
                {
                    ["product"] = LocalTrust.ProxyProduct,
                    ["protocol"] = LocalTrust.Protocol,
                    ["pid"] = Process.GetCurrentProcess().Id,
                    ["args"] = new JArray(args)
                }.ToString(Newtonsoft.Json.Formatting.None));
                writer.Flush();
                JObject answer = JObject.Parse(new StreamReader(client, Encoding.UTF8).ReadLine());
                // The answer must name the main product and repeat the same protocol number. A
                // missing protocol reads as null and fails.
                if ((string)answer["product"] != LocalTrust.MainProduct || (int?)answer["protocol"] != LocalTrust.Protocol)
                    throw new UnauthorizedAccessException("The downloader did not accept the handshake.");
                return new LocalAuthentication(client, parent);
            }
            catch
            {
                // The client is disposed on any failure, including the connect timeout and a
                // rejected handshake, before the exception is rethrown. On success, Dispose owns
                // it.
                client.Dispose();
                throw;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint serverProcessId);

        public void Dispose()
        {
            pipe.Dispose();
        }
    }
}
