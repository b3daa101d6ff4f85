using System.IO;
using System.Security.Cryptography.X509Certificates;
using Titanium.Web.Proxy;

namespace Dralavan.Proxy
{
    /// <summary>
    /// The proxy's root certificate: kept with its private key in the state directory, and trusted
    /// only by an explicit cert command.
    /// </summary>
    internal static class Certificates
    {
        /// <summary>
        /// Loads the root from the state directory, or creates it there on first use, so later
        /// commands and runs see the same thumbprint.
        /// </summary>
        public static void Load(ProxyServer server, string stateDirectory)
        {
            Directory.CreateDirectory(stateDirectory);
            server.CertificateManager.RootCertificateName = "LEL-proxy Root CA";
            server.CertificateManager.PfxFilePath = Path.Combine(stateDirectory, "root-certificate.pfx");
            server.CertificateManager.EnsureRootCertificate();
        }

        public static bool IsTrusted(X509Certificate2 certificate)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0;
            }
            finally { store.Close(); }
        }

        /// <summary>
        /// Adds the public certificate, never its private key, to the current user's Root store, or
        /// removes it. Windows asks the user to confirm the change; its prompt has no owner that
        /// X509Store can take, so ownerWindow is not passed on.
        /// </summary>
        public static void SetTrusted(X509Certificate2 certificate, bool trusted, nint ownerWindow)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2 publicCertificate = new X509Certificate2(certificate.Export(X509ContentType.Cert));
                if (trusted) store.Add(publicCertificate);
                else store.Remove(publicCertificate);
            }
            finally { store.Close(); }
        }
    }
}
