// Stand-in for the QuariVio web service's certificate authority: a root "CN=CanDentAssocROOTCA"
// and an issuing CA "CN=CanDentAssocCA", made on first start and kept in the data folder.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ICDServices
{
    public class CertificateAuthority
    {
        public const string ProviderOid = "2.16.840.1.113883.3.40.1.1";
        public const string OfficeOid = "2.16.840.1.113883.3.40.1.2";
        private const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";
        private const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";

        /// <summary>
        /// baseUrl is where the stand-in serves the CA certificates (/ca/root.cer, /ca/ca.cer): every
        /// certificate names its issuer's there (Authority Information Access), so that a TLS peer
        /// completes the chain.
        /// </summary>
        public CertificateAuthority(string dataFolder, string baseUrl)
        {
            Directory.CreateDirectory(dataFolder);
            IssuerUrl = baseUrl + "/ca/ca.cer";
            Root = LoadOrCreate(Path.Combine(dataFolder, "root.pfx"), "CN=CanDentAssocROOTCA", null, null);
            Issuer = LoadOrCreate(Path.Combine(dataFolder, "ca.pfx"), "CN=CanDentAssocCA", Root, baseUrl + "/ca/root.cer");
        }

        private string IssuerUrl { get; }

        public X509Certificate2 Root { get; }

        public X509Certificate2 Issuer { get; }

        /// <summary>
        /// Signs a PKCS#10 request into a client certificate whose subject carries the provider and
        /// office numbers.
        /// </summary>
        public X509Certificate2 IssueProviderCertificate(byte[] signingRequest, string provider, string office, int validityDays)
        {
            var csr = CertificateRequest.LoadSigningRequest(signingRequest, HashAlgorithmName.SHA256);
            var subject = $"CN={provider}-{office}, OU=ID OID - {ProviderOid}.{provider}, OU=ID SITE OID - {OfficeOid}.{office}";
            var request = new CertificateRequest(new X500DistinguishedName(subject), csr.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(ClientAuthentication) }, false));
            request.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension(null, new[] { IssuerUrl }));
            return request.Create(Issuer, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(validityDays), NewSerial());
        }

        /// <summary>
        /// A server certificate with its private key, for 127.0.0.1 and localhost.
        /// </summary>
        public X509Certificate2 IssueServerCertificate(string commonName, int validityDays)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(ServerAuthentication) }, false));
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(System.Net.IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension(null, new[] { IssuerUrl }));
            using (var certificate = request.Create(Issuer, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(validityDays), NewSerial()))
                return new X509Certificate2(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Whether the certificate chains to this authority's root.
        /// </summary>
        public bool IsIssued(X509Certificate2 certificate)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.ExtraStore.Add(Issuer);
                chain.ChainPolicy.ExtraStore.Add(Root);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                return chain.Build(certificate) && chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint == Root.Thumbprint;
            }
        }

        private static X509Certificate2 LoadOrCreate(string path, string subject, X509Certificate2 signer, string signerUrl)
        {
            if (File.Exists(path))
                return new X509Certificate2(File.ReadAllBytes(path), (string)null, X509KeyStorageFlags.Exportable);

            var key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, signer != null, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            if (signerUrl != null)
                request.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension(null, new[] { signerUrl }));
            var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
            var certificate = signer == null
                ? request.CreateSelfSigned(notBefore, notBefore.AddYears(20))
                : request.Create(signer, notBefore, notBefore.AddYears(10), NewSerial()).CopyWithPrivateKey(key);
            File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx));
            return new X509Certificate2(File.ReadAllBytes(path), (string)null, X509KeyStorageFlags.Exportable);
        }

        private static byte[] NewSerial()
        {
            var serial = new byte[12];
            RandomNumberGenerator.Fill(serial);
            serial[0] &= 0x7F;
            return serial;
        }
    }
}
