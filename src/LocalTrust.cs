/*
 * Holds constant identity values: three product identifiers, one executable file name, a protocol
 * number and a one-entry list holding a lowercase hex SHA-256 signer fingerprint.
 */
using System.Security.Cryptography;

namespace Dralavan.Proxy
{
    internal static class LocalTrust
    {
        internal const string MainProduct = "Dralavan.Downloader.LocalProxyHost.v1";
        internal const string MainOriginalFilename = "DALVOVIK-downloader.exe";
        internal const string ProxyProduct = "Dralavan.Proxy.LocalAuth.v1";
        internal const string DevelopmentProduct = "Dralavan.Proxy.Development.v1";
        internal const int Protocol = 1;
        internal static readonly string[] SignerSha256 = { "0e44770396bdb66c8adffbfaf209f4b7b17caeb29c66aa6bdf3d8387e3915c94" };
    }
}
