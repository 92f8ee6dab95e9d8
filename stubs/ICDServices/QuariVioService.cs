// Stand-in for the QuariVio web service: registration and renewal of provider certificates from a
// CSR, check-in, the ICD and CCDWS server certificates, error code details, restriction lists,
// blacklisted providers and ITS mappings (the last four from its data files).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ICDServices
{
    public static class QuariVioService
    {
        public const string Server = "QuariVio";
        private static readonly object Sync = new object();

        /// <summary>
        /// A provider and office registered for an installation, with the expiry of the last
        /// certificate issued for it.
        /// </summary>
        public class Registration
        {
            public Guid InstallationId { get; set; }
            public string Provider { get; set; }
            public string Office { get; set; }
            public DateTime NotAfter { get; set; }
        }

        public static void Register(ServicesHost host)
        {
            host.Map(Server, "/ca/root.cer", (context, body) => Certificate(context, host.Authority.Root));
            host.Map(Server, "/ca/ca.cer", (context, body) => Certificate(context, host.Authority.Issuer));
            host.Map(Server, "/api/GetNewQuariVio", (context, body) => GetNewQuariVio(host, JObject.Parse(body)));
            host.Map(Server, "/api/CheckIn", (context, body) =>
            {
                host.Keep("checkins.log", body);
                return new { Received = true };
            });
            host.Map(Server, "/api/GetErrorCodeDetails", (context, body) =>
                new { data = JToken.Parse(File.ReadAllText(host.DataFile("errorcodedetails.json"))), errorCodeDetailsHash = host.Hash("errorcodedetails.json") });
            host.Map(Server, "/api/GetRestrictedList", (context, body) => JToken.Parse(File.ReadAllText(host.DataFile("restrictions.json"))));
            host.Map(Server, "/api/GetBlacklistedProviders", (context, body) => JToken.Parse(File.ReadAllText(host.DataFile("blacklistedproviders.json"))));
            host.Map(Server, "/api/GetITSMappings", (context, body) => JToken.Parse(File.ReadAllText(host.DataFile("itsmappings.json"))));
            host.Map(Server, "/api/GetCertificate", (context, body) =>
            {
                var request = JObject.Parse(body);
                var issuedTo = (string)request["IssuedTo"];
                var issuedBy = (string)request["IssuedBy"];
                if (string.IsNullOrWhiteSpace(issuedTo))
                    throw new ServiceException(400, "IssuedTo is required.");
                if (!string.IsNullOrWhiteSpace(issuedBy) && issuedBy != host.Authority.Issuer.GetNameInfo(X509NameType.SimpleName, false))
                    throw new ServiceException(404, "No certificate authority named " + issuedBy);
                var password = Guid.NewGuid().ToString("N");
                var certificate = host.Authority.IssueServerCertificate(issuedTo, host.Settings.CertificateValidityDays);
                return new { CertificateResponse = Convert.ToBase64String(certificate.Export(X509ContentType.Pfx, password)), Password = password };
            });
        }

        private static object Certificate(Microsoft.AspNetCore.Http.HttpContext context, X509Certificate2 certificate)
        {
            context.Response.ContentType = "application/pkix-cert";
            context.Response.Body.Write(certificate.RawData, 0, certificate.RawData.Length);
            return null;
        }

        private static object GetNewQuariVio(ServicesHost host, JObject request)
        {
            var installationId = (Guid)request["InstallationId"];
            var accessCode = (string)request["AccessCode"];
            var csr = Convert.FromBase64String((string)request["CertificateRequest"]);
            Registration registration;
            lock (Sync)
            {
                var path = host.DataFile("registrations.json");
                var registrations = File.Exists(path) ? JsonConvert.DeserializeObject<List<Registration>>(File.ReadAllText(path)) : new List<Registration>();
                if (!string.IsNullOrWhiteSpace(accessCode))
                {
                    // An access code names the provider and office: "<provider>-<office>".
                    var parts = accessCode.Split('-');
                    if (parts.Length != 2 || parts.Any(string.IsNullOrWhiteSpace))
                        throw new ServiceException(400, "Invalid access code.");
                    registration = registrations.FirstOrDefault(r => r.InstallationId == installationId && r.Provider == parts[0] && r.Office == parts[1]);
                    if (registration == null)
                        registrations.Add(registration = new Registration { InstallationId = installationId, Provider = parts[0], Office = parts[1] });
                }
                else
                {
                    // A renewal: the pair of this installation whose certificate expires first.
                    registration = registrations.Where(r => r.InstallationId == installationId).OrderBy(r => r.NotAfter).FirstOrDefault()
                        ?? throw new ServiceException(403, "The installation has no registered provider.");
                }

                X509Certificate2 certificate;
                try
                {
                    certificate = host.Authority.IssueProviderCertificate(csr, registration.Provider, registration.Office, host.Settings.CertificateValidityDays);
                }
                catch (CryptographicException e)
                {
                    throw new ServiceException(400, "Invalid certificate request: " + e.Message);
                }
                registration.NotAfter = certificate.NotAfter;
                File.WriteAllText(path, JsonConvert.SerializeObject(registrations, Formatting.Indented));

                // The chain comes first, so that keytool finds it before the signed reply.
                var collection = new X509Certificate2Collection { new X509Certificate2(host.Authority.Issuer.RawData), new X509Certificate2(host.Authority.Root.RawData), certificate };
                return new { CertificateResponse = Convert.ToBase64String(collection.Export(X509ContentType.Pfx)) };
            }
        }
    }
}
