/*
 * Classifies a certificate for TLS by reading its enhanced key usage extension for the standard
 * server-authentication and client-authentication OIDs. GetTlsCertificateType combines the two
 * checks into one of four values, returning Unknown when neither purpose is listed.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ALLALIX.Core.Certificate
{
    public static class CertificateUsage
    {
        private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";
        private const string ClientAuthOid = "1.3.6.1.5.5.7.3.2";
        public enum TlsCertType
        {
            Server,
            Client,
            ClientAndServer,
            Unknown
        }
        
        public static TlsCertType GetTlsCertificateType(X509Certificate2 cert)
        {
            bool isServer = IsServerCertificate(cert);
            bool isClient = IsClientCertificate(cert);

            // Both purposes are tested first, otherwise a dual-use certificate would be reported
            // as Server only.
            if (isServer && isClient)
                return TlsCertType.ClientAndServer;

            if (isServer)
                return TlsCertType.Server;

            if (isClient)
                return TlsCertType.Client;

            return TlsCertType.Unknown;
        }

        public static bool IsServerCertificate(X509Certificate2 cert) =>
            HasEku(cert, ServerAuthOid);

        public static bool IsClientCertificate(X509Certificate2 cert) =>
            HasEku(cert, ClientAuthOid);

        public static bool IsClientAndServer(X509Certificate2 cert) =>
            HasEku(cert, ServerAuthOid) && HasEku(cert, ClientAuthOid);

        /// <summary>
        /// Only the first enhanced key usage extension found is inspected. A certificate without
        /// one yields false for both purposes and is therefore classified as Unknown.
        /// </summary>
        private static bool HasEku(X509Certificate2 cert, string oid)
        {
            foreach (var ext in cert.Extensions)
            {
                if (ext is X509EnhancedKeyUsageExtension eku)
                {
                    return eku.EnhancedKeyUsages
                              .Cast<Oid>()
                              .Any(o => o.Value == oid);
                }
            }
            return false;
        }
    }
}
