using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Dralavan.Proxy
{
    /// <summary>
    /// Writes run events to stdout as JSON Lines, one whole flushed line per event, from any
    /// thread.
    /// </summary>
    internal sealed class Events : IDisposable
    {
        private readonly object gate = new object();
        private readonly TextWriter output = Console.Out;
        private readonly ManualResetEvent brokenPipe = new ManualResetEvent(false);

        /// <summary>
        /// Set once a write to stdout fails, so Run stops when its reader is gone.
        /// </summary>
        public WaitHandle BrokenPipe { get { return brokenPipe; } }

        public void Emit(string name, JObject fields)
        {
            JObject line = new JObject { ["event"] = name };
            foreach (JProperty field in fields.Properties()) line[field.Name] = field.Value;
            string text = line.ToString(Newtonsoft.Json.Formatting.None);
            lock (gate)
            {
                try { output.WriteLine(text); output.Flush(); }
                catch (IOException) { brokenPipe.Set(); }
                catch (ObjectDisposedException) { brokenPipe.Set(); }
            }
        }

        public void Dispose()
        {
            brokenPipe.Close();
        }
    }
}
