// Stand-in for Titanium.Web.Proxy's models (Titanium.Web.Proxy 3.2.3 is served by no registry
// here): only the members that the program calls.
using System.Net;
using System.Threading.Tasks;
using Titanium.Web.Proxy.EventArguments;

namespace Titanium.Web.Proxy.Models
{
    public abstract class ProxyEndPoint
    {
        protected ProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl)
        {
            IpAddress = ipAddress;
            Port = port;
            DecryptSsl = decryptSsl;
        }

        public IPAddress IpAddress { get; }
        /// <summary>After Start, the port actually bound.</summary>
        public int Port { get; internal set; }
        public bool DecryptSsl { get; }
    }

    public class ExplicitProxyEndPoint : ProxyEndPoint
    {
        public ExplicitProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl = true) : base(ipAddress, port, decryptSsl)
        {
        }

        public event AsyncEventHandler<TunnelConnectSessionEventArgs> BeforeTunnelConnectRequest;

        internal Task OnBeforeTunnelConnectRequest(TunnelConnectSessionEventArgs session)
        {
            return ProxyServer.Raise(BeforeTunnelConnectRequest, this, session);
        }
    }

    public interface IExternalProxy
    {
        string HostName { get; set; }
        int Port { get; set; }
    }

    public class ExternalProxy : IExternalProxy
    {
        public ExternalProxy(string hostName, int port)
        {
            HostName = hostName;
            Port = port;
        }

        public string HostName { get; set; }
        public int Port { get; set; }
    }

    public class HttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }
}
