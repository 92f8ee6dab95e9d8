using System;
using System.Security.Cryptography.X509Certificates;

namespace ZENLELIX.Common
{
    public static class CertificateHelper
    {
        // Certificate RDN prefixes

        private const string CN = "CN=";
        private const string E = "E=";
        private const string O = "O=";

        // OID-based OU values
        private const string OU_PARTY_TYPE = "OU=ID TYPE OID - ";
        private const string OU_PARTY_ISSUER = "OU=ID OID - ";
        private const string OU_SITE_ISSUER = "OU=ID SITE OID - ";
        private const string OU_ADDITIONAL_PARTY = "OU=ID INDIVID OID - ";

        /// <summary>
        /// Gets the certificate details.
        /// - For SubjectDN: trim, split by ','/CN=/E=/O=/OU=, ignore unknown tags.
        /// - For PartyIssuer: find last '.' and split into (partyIssuer.)(issuerIdentifier) if we have an issuer identifer.
        ///
        /// Returns CertificateDetail where:
        /// - PartyIssuer holds only the part before the last '.'
        /// - ProviderNumber holds the part after the last '.'
        /// </summary>
        public static CertificateDetail GetCertificateDetails(X509Certificate2 certificate)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            // A null subject becomes empty, so the loop below never runs and every subject field
            // stays null.
            string subjectDN = certificate.Subject ?? string.Empty;

            // Locals to build results
            string name = null;
            string email = null;
            string subjectIssuer = null;
            string partyType = null;
            string partyIssuer = null;
            string siteIssuer = null;
            string additionalPartyId = null;

            // A simple tokenizer that walks the string once, splitting on ',' but
            // ignoring unknown RDNs. Also trims spaces at boundaries.
            int i = 0;
            // Segments split on every ',', so an escaped or quoted comma inside a value cuts that
            // value short.
            while (i < subjectDN.Length)
            {
                // Skip leading spaces and commas
                while (i < subjectDN.Length && (subjectDN[i] == ' ' || subjectDN[i] == ','))
                    i++;

                if (i >= subjectDN.Length)
                    break;

                // Read until next ','
                int start = i;
                int end = subjectDN.IndexOf(',', start);
                if (end < 0)
                    end = subjectDN.Length;

                // Trim potential trailing spaces inside segment
                int segEnd = end;
                while (segEnd > start && subjectDN[segEnd - 1] == ' ')
                    segEnd--;

                var segment = subjectDN.Substring(start, segEnd - start);

                // Try match known tags
                if (name == null && segment.StartsWith(CN, StringComparison.OrdinalIgnoreCase))
                {
                    name = segment.Substring(CN.Length).Trim();
                }
                else if (email == null && segment.StartsWith(E, StringComparison.OrdinalIgnoreCase))
                {
                    email = segment.Substring(E.Length).Trim();
                }
                else if (subjectIssuer == null && segment.StartsWith(O, StringComparison.OrdinalIgnoreCase))
                {
                    subjectIssuer = segment.Substring(O.Length).Trim();
                }
                else if (partyType == null && segment.StartsWith(OU_PARTY_TYPE, StringComparison.OrdinalIgnoreCase))
                {
                    partyType = segment.Substring(OU_PARTY_TYPE.Length).Trim();
                }
                else if (partyIssuer == null && segment.StartsWith(OU_PARTY_ISSUER, StringComparison.OrdinalIgnoreCase))
                {
                    partyIssuer = segment.Substring(OU_PARTY_ISSUER.Length).Trim();
                }
                else if (siteIssuer == null && segment.StartsWith(OU_SITE_ISSUER, StringComparison.OrdinalIgnoreCase))
                {
                    siteIssuer = segment.Substring(OU_SITE_ISSUER.Length).Trim();
                }
                else if (additionalPartyId == null && segment.StartsWith(OU_ADDITIONAL_PARTY, StringComparison.OrdinalIgnoreCase))
                {
                    additionalPartyId = segment.Substring(OU_ADDITIONAL_PARTY.Length).Trim();
                }

                // Move past this comma for next loop
                i = end + 1;
            }

            // Build result object
            var result = new CertificateDetail
            {
                Name = name,
                Email = email,
                Issuer = subjectIssuer,
                PartyType = partyType,
                PartyIssuer = partyIssuer, // still combined here; split below
                SiteIssuer = siteIssuer,
                AdditionalPartyId = additionalPartyId,
                SerialNumber = certificate.SerialNumber,
                Signature = certificate.Thumbprint,
                Expiry = certificate.NotAfter
            };

            // Now split PartyIssuer into (PartyIssuer + ProviderNumber); ProviderNumber may be null if no identifier
            (result.PartyIssuer, result.ProviderNumber) = SplitIssuerNumber(result.PartyIssuer);

            // Split SiteIssuer into (SiteIssuer + OfficeNumber); OfficeNumber may be null if no identifier
            (result.SiteIssuer, result.OfficeNumber) = SplitIssuerNumber(result.SiteIssuer);

            return result;
        }

        /// <summary>
        /// Split "issuer.identifier" on the last '.'
        /// Returns (issuer, identifierOrNull)
        /// </summary>
        private static (string issuer, string identifier) SplitIssuerNumber(string issuerField)
        {
            if (string.IsNullOrWhiteSpace(issuerField))
                return (issuerField, null);

            int lastDot = issuerField.LastIndexOf('.');
            // A leading or trailing dot would give an empty side, so the whole field is kept as
            // issuer with no identifier.
            if (lastDot <= 0 || lastDot == issuerField.Length - 1)
            {
                // No dot, or dot at start/end -> treat as just issuer
                return (issuerField, null);
            }

            string left = issuerField.Substring(0, lastDot).Trim();
            string right = issuerField.Substring(lastDot + 1).Trim();
            return (left, right);
        }
    }
}
