namespace Dralavan.Proxy
{
    /// <summary>
    /// The current user's WinINET per-connection proxy options, as WinInetProxy reads and writes
    /// them.
    /// </summary>
    internal sealed class ProxySettings
    {
        public int Flags { get; set; }
        public string Server { get; set; }
        public string Bypass { get; set; }
        public string AutoConfigUrl { get; set; }
    }
}
