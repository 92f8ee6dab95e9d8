/*
 * Builds throwaway certificates and scratch resources for tests: a self-signed CA, leaf
 * certificates it signs, a free loopback port and a fresh temp folder. CreateProvider puts the two
 * OIDs, suffixed with provider and office, into the subject and hands it to Create, whose issuer
 * must hold a private key, as CreateCa's result does. Parallel test runs are disabled for the
 * assembly.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ICD.Tests
{
    /// <summary>
    /// Certificates made for a test: never committed.
    /// </summary>
    public static class TestCertificates
    {
        public const string ProviderOid = "2.16.840.1.113883.3.40.1.1";
        public const string OfficeOid = "2.16.840.1.113883.3.40.1.2";

        public static X509Certificate2 CreateCa(string commonName)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks it as a CA with no path-length limit, and the extension is critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            // Leaf validity passed to Create must lie within this window, from 60 days ago to two
            // years ahead, or signing throws.
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-60), DateTimeOffset.UtcNow.AddYears(2));
        }

        public static X509Certificate2 CreateProvider(X509Certificate2 issuer, string provider, string office, DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            var subject = $"CN=Dr {provider}, OU=ID OID - {ProviderOid}.{provider}, OU=ID SITE OID - {OfficeOid}.{office}";
            // This OID is the client-authentication extended key usage.
            return Create(issuer, subject, "1.3.6.1.5.5.7.3.2", notBefore, notAfter);
        }

        public static X509Certificate2 Create(X509Certificate2 issuer, string subject, string usageOid, DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usageOid) }, false));
            // A random 8-byte serial keeps certificates from one issuer distinct.
            var serial = new byte[8];
            RandomNumberGenerator.Fill(serial);
            // The signed result has no private key, so it is attached, then round-tripped through
            // PFX to get an exportable certificate.
            using (var signed = request.Create(issuer, notBefore, notAfter, serial))
                return new X509Certificate2(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx, "changeit"), "changeit", X509KeyStorageFlags.Exportable);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose, and the port is released again before returning.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "icdtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
