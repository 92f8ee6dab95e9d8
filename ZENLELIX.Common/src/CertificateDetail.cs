/*
 * Holds the subject fields, serial number, thumbprint and expiry of an X509 certificate, which
 * CertificateHelper.GetCertificateDetails fills in, and formats them as a creation statement or a
 * one-line summary.
 */
using System;

namespace ZENLELIX.Common
{
    public class CertificateDetail
    {
        public string Name { get; set; }

        public string Email { get; set; }

        public string Issuer { get; set; }

        /// <summary>
        /// Text after the last '.' of the party issuer OU, or null when that value has no such dot.
        /// </summary>
        public string ProviderNumber { get; set; }

        public string OfficeNumber { get; set; }

        public string SerialNumber { get; set; }

        public string PartyType { get; set; }

        public string PartyIssuer { get; set; }

        public string SiteIssuer { get; set; }

        public string AdditionalPartyId { get; set; }

        /// <summary>
        /// GetCertificateDetails sets this to the certificate thumbprint.
        /// </summary>
        public string Signature { get; set; }

        public DateTime Expiry { get; set; }

        public string GetCertificateCreatedStatement(string accessCode)
        {
            // Null parts concatenate as empty text, so this does not throw on missing fields.
            return "Certificate created using " + accessCode + " for " + ProviderNumber + "-" + OfficeNumber + " with " + Signature;
        }

        public override string ToString()
        {
            return $"Name: {Name}, Serial Number: {SerialNumber}, Provier Number: {ProviderNumber}, Office Number: {OfficeNumber}, Issuer: {Issuer}, Signature: {Signature}, Expiry: {Expiry}";
        }
    }
}
