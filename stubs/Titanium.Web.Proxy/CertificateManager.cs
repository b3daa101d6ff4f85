// Stand-in for Titanium.Web.Proxy's CertificateManager (Titanium.Web.Proxy 3.2.3 is served by no
// registry here): the root certificate in a PKCS#12 file and certificates for hosts signed by it,
// made with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Titanium.Web.Proxy.Network
{
    public sealed class CertificateManager
    {
        private readonly SecureRandom random = new SecureRandom();
        private readonly Dictionary<string, X509Certificate2> serverCertificates = new Dictionary<string, X509Certificate2>();
        private AsymmetricCipherKeyPair serverKey;

        public X509Certificate2 RootCertificate { get; set; }
        public string PfxFilePath { get; set; } = "rootCert.pfx";
        public string PfxPassword { get; set; } = string.Empty;
        public string RootCertificateName { get; set; } = "Proxy Root Certificate Authority";

        /// <summary>Loads the root from PfxFilePath, else creates one and saves it there.</summary>
        public void EnsureRootCertificate()
        {
            if (RootCertificate == null) RootCertificate = LoadRootCertificate();
            if (RootCertificate == null) CreateRootCertificate(true);
        }

        /// <summary>
        /// In this stub, this always makes a new root, replaces RootCertificate, overwrites
        /// PfxFilePath when persisting, and returns true. Titanium's version first keeps an
        /// existing root or loads one from the file.
        /// </summary>
        public bool CreateRootCertificate(bool persistToFile = true)
        {
            AsymmetricCipherKeyPair key = NewKey();
            X509Name name = new X509Name("CN=" + RootCertificateName);
            X509V3CertificateGenerator generator = NewGenerator(name, name, key.Public, DateTime.UtcNow.AddYears(10));
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            byte[] pfx = ToPkcs12(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private, random)), key.Private, PfxPassword);
            if (persistToFile) File.WriteAllBytes(PfxFilePath, pfx);
            RootCertificate = new X509Certificate2(pfx, PfxPassword, X509KeyStorageFlags.Exportable);
            return true;
        }

        public X509Certificate2 LoadRootCertificate()
        {
            if (!File.Exists(PfxFilePath)) return null;
            return new X509Certificate2(File.ReadAllBytes(PfxFilePath), PfxPassword, X509KeyStorageFlags.Exportable);
        }

        /// <summary>A certificate for one host name or address, signed by the root.</summary>
        public Task<X509Certificate2> CreateServerCertificate(string certificateName)
        {
            lock (serverCertificates)
            {
                X509Certificate2 certificate;
                if (serverCertificates.TryGetValue(certificateName, out certificate)) return Task.FromResult(certificate);
                if (serverKey == null) serverKey = NewKey();
                Org.BouncyCastle.X509.X509Certificate root = DotNetUtilities.FromX509Certificate(RootCertificate);
                X509V3CertificateGenerator generator = NewGenerator(root.SubjectDN, new X509Name("CN=" + certificateName), serverKey.Public, DateTime.UtcNow.AddYears(1));
                IPAddress address;
                GeneralName subjectName = IPAddress.TryParse(certificateName, out address)
                    ? new GeneralName(GeneralName.IPAddress, certificateName) : new GeneralName(GeneralName.DnsName, certificateName);
                generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(subjectName));
                AsymmetricKeyParameter rootKey = DotNetUtilities.GetRsaKeyPair((RSA)RootCertificate.PrivateKey).Private;
                byte[] pfx = ToPkcs12(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", rootKey, random)), serverKey.Private, "server");
                certificate = new X509Certificate2(pfx, "server", X509KeyStorageFlags.Exportable);
                serverCertificates[certificateName] = certificate;
                return Task.FromResult(certificate);
            }
        }

        private AsymmetricCipherKeyPair NewKey()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            return generator.GenerateKeyPair();
        }

        private X509V3CertificateGenerator NewGenerator(X509Name issuer, X509Name subject, AsymmetricKeyParameter publicKey, DateTime notAfter)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(publicKey);
            return generator;
        }

        private byte[] ToPkcs12(Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricKeyParameter key, string password)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(key), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream stream = new MemoryStream())
            {
                store.Save(stream, (password ?? "").ToCharArray(), random);
                return stream.ToArray();
            }
        }
    }
}
