/*
 * Reports the installation's provider certificates to the QuariVio web service, and removes
 * expired ones from the local certificate store. Both public methods start from the same filtered
 * list. The store is reloaded, then a certificate is kept only when its issuer is one of the
 * configured names and it carries both a provider and an office number. Each method logs and
 * swallows its own exceptions, so a failed check-in or removal shows only in the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using ZENLELIX.Common;
using ALLALIX.Core.Certificate;
using ZENLELIX.Common.Logging;

namespace QuariVio.Common
{
    public class CheckIn
    {
        private readonly Guid _installationId;
        private readonly string _quariVioWebServiceUrl;
        private readonly string _providerCertIssuedBy;
        private readonly Logger _logger;
        /// <summary>
        /// Shared by both operations; GetProviderCertificatesFromCertificateStore reloads it on
        /// each call before reading Certificates.
        /// </summary>
        private readonly BaseCertificateStore _certificateStore;

        public CheckIn(Guid installationId, string quariVioWebServiceUrl, string providerCertIssuedBy, Logger logger, BaseCertificateStore certificateStore)
        {
            _installationId = installationId;
            _quariVioWebServiceUrl = quariVioWebServiceUrl;
            _providerCertIssuedBy = providerCertIssuedBy;
            _logger = logger;
            _certificateStore = certificateStore;
        }

        /// <summary>
        /// Deletes from the store the provider certificates whose NotAfter has passed.
        /// </summary>
        public void HandleExpiredCertificatesRemoval()
        {
            try
            {
                // NotAfter is in local time, so it is compared with DateTime.Now rather than
                // UtcNow.
                var expiredCertificates = GetProviderCertificatesFromCertificateStore().Where(c => c.NotAfter < DateTime.Now).ToList();
                _logger.Info(string.Format("Found a total of {0} expired client certificates in the Certificate Store.", expiredCertificates.Count));
                foreach (var certificate in expiredCertificates)
                {
                    // The details are read before the delete, so the log line can still name the
                    // provider and office.
                    var certificateDetails = CertificateHelper.GetCertificateDetails(certificate);
                    // An exception on one delete ends the loop; certificates later in the list
                    // stay until the next run.
                    _certificateStore.DeleteCertificate(certificate);
                    _logger.Info("Expired client certificate: Provider Id " + certificateDetails.ProviderNumber + ", Office Id: " + certificateDetails.OfficeNumber + " removed from the Certificate Store.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An Exception occured in HandleExpiredCertificatesRemoval method. Message: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Tells the QuariVio web service which provider certificates this installation holds.
        /// </summary>
        public void HandleCheckIn()
        {
            try
            {
                // The request is sent even when no certificate matches, with an empty Certificates
                // list.
                var checkInRequest = new CheckInRequest
                {
                    InstallationId = _installationId,
                    Certificates = GetProviderCertificatesFromCertificateStore().Select(c =>
                    {
                        var certificateDetails = CertificateHelper.GetCertificateDetails(c);
                        return new CheckInCertificate
                        {
                            ProviderNumber = certificateDetails.ProviderNumber,
                            OfficeNumber = certificateDetails.OfficeNumber,
                            SerialNumber = certificateDetails.SerialNumber,
                            Expiry = certificateDetails.Expiry
                        };
                    }).ToList()
                };
                _logger.Info(string.Format("Checking in with QuariVio web service with a total of {0} client certificates.", checkInRequest.Certificates.Count));

                var webrequest = (HttpWebRequest)WebRequest.Create(_quariVioWebServiceUrl + "/api/CheckIn");
                // The body is JSON from JsonConvert, with CheckInRequest's property names as keys.
                webrequest.ContentType = "text/json";
                webrequest.Method = "POST";

                //write data to web service in JSON format
                using (var streamWriter = new StreamWriter(webrequest.GetRequestStream()))
                {
                    streamWriter.Write(JsonConvert.SerializeObject(checkInRequest));
                    streamWriter.Flush();
                }
                //read data from web service
                using (var response = (HttpWebResponse)webrequest.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    _logger.Info(string.Format("Received Http Status Code: {0} from QuariVio web service for CheckIn. Response: {1}", response.StatusCode, reader.ReadToEnd()));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An Exception occured in HandleCheckIn method. Message: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Provider certificates: from one of the configured issuers, with Provider and Office
        /// numbers set.
        /// </summary>
        private List<X509Certificate2> GetProviderCertificatesFromCertificateStore()
        {
            // RemoveEmptyEntries drops blank entries, so "A,,B" yields two issuers; each is
            // trimmed when compared below.
            var providerIssuedBy = _providerCertIssuedBy.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            _certificateStore.ReloadAllCertificates();

            return _certificateStore.Certificates.Where(cert =>
            {
                var certDetails = CertificateHelper.GetCertificateDetails(cert);
                // Substring(3) drops the first three characters of the issuer. An Issuer of
                // "CN=CanDentAssocCA" is therefore compared as "candentassocca" against each
                // configured name in lower case.
                return providerIssuedBy.Any(issuer => cert.Issuer.Substring(3).ToLower().Equals(issuer.Trim().ToLower())) &&
                       !string.IsNullOrWhiteSpace(certDetails.ProviderNumber) &&
                       !string.IsNullOrWhiteSpace(certDetails.OfficeNumber);
            }).ToList();
        }
    }

    /// <summary>
    /// The body of the CheckIn POST.
    /// </summary>
    public class CheckInRequest
    {
        public Guid InstallationId { get; set; }
        public List<CheckInCertificate> Certificates { get; set; }
    }

    /// <summary>
    /// One entry per provider certificate, with its values copied from
    /// CertificateHelper.GetCertificateDetails.
    /// </summary>
    public class CheckInCertificate
    {
        public string ProviderNumber { get; set; }
        public string OfficeNumber { get; set; }
        public string SerialNumber { get; set; }
        public DateTime Expiry { get; set; }
    }
}
