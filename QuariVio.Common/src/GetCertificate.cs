/*
 * Checks the server certificates in the local store, and replaces one from the QuariVio web
 * service when it is missing or close to expiry. CheckForRenewal finds the current certificate
 * through GetLatestCertificateFromStore and decides from its NotAfter. If needed, it calls
 * DownloadCertificate and adds the result to the store. The type string, "ICD" or "CCDWS", chooses
 * both how the store is searched and which names go into the request. Failures are logged inside
 * CheckForRenewal, and the store stays as it was.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using ALLALIX.Core.Certificate;
using ZENLELIX.Common.Logging;

namespace QuariVio.Common
{
    /// <summary>
    /// Keeps the server certificates current: "ICD", the web API's, and "CCDWS", the CCDWS API's.
    /// </summary>
    public class GetCertificate
    {
        private readonly string _quariVioWebServiceUrl;
        private readonly Logger _logger;
        private readonly BaseCertificateStore _certificateStore;
        private readonly string _certificateIssuedTo;
        private readonly string _certificateIssuedBy;
        private readonly string _ccdwsApiCertificate;
        /// <summary>
        /// The number of days before NotAfter at which renewal starts.
        /// </summary>
        private readonly int _certificatePreRenewalDays;

        public GetCertificate(string quariVioWebServiceUrl, Logger logger, BaseCertificateStore certificateStore, string certificateIssuedTo, string certificateIssuedBy, string ccdwsApiCertificate, int certificatePreRenewalDays)
        {
            _quariVioWebServiceUrl = quariVioWebServiceUrl;
            _logger = logger;
            _certificateStore = certificateStore;
            _certificateIssuedTo = certificateIssuedTo;
            _certificateIssuedBy = certificateIssuedBy;
            _ccdwsApiCertificate = ccdwsApiCertificate;
            _certificatePreRenewalDays = certificatePreRenewalDays;
        }

        /// <summary>
        /// Downloads the certificate when it is missing and installIfDoesNotExist is set, or when it
        /// expires within the pre-renewal days.
        /// </summary>
        public void CheckForRenewal(string type, bool installIfDoesNotExist)
        {
            try
            {
                var certificate = GetLatestCertificateFromStore(type);
                if (certificate == null && !installIfDoesNotExist)
                {
                    _logger.Info(string.Format("{0} Server Certificate not found in the Certificate Store and will not be installed.", type));
                    return;
                }
                // With 30 pre-renewal days, a certificate that expires in 40 days is kept, while
                // one that expires in 20 days fails this test and is replaced. With 0 days,
                // renewal happens only once NotAfter is no later than now.
                if (certificate != null && certificate.NotAfter > DateTime.Now.AddDays(_certificatePreRenewalDays))
                {
                    _logger.Info(string.Format("{0} Server Certificate does not need to be renewed at the moment. Expiry: {1}", type, certificate.NotAfter));
                    return;
                }

                _logger.Info(string.Format("{0} Server Certificate will be requested from QuariVio web service.", type));
                // Exceptions from the download or from the Base64 and PKCS#12 decoding reach the
                // catch below before AddCertificate runs, so a failed request leaves the store
                // unchanged.
                var newCertificate = DownloadCertificate(type);
                _certificateStore.AddCertificate(newCertificate, true);
                _logger.Info(string.Format("{0} Server Certificate installed in certificate store successfully. Expiry: {1}", type, newCertificate.NotAfter));
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("An Exception occured in CheckForRenewal method for {0} Server Certificate. Message: {1}", type, ex.Message), ex);
            }
        }

        /// <summary>
        /// The certificate of that type, with its private key, or null.
        /// </summary>
        public X509Certificate2 GetLatestCertificateFromStore(string type)
        {
            // A switch on a string matches case-sensitively; any other string logs an error and
            // returns null.
            switch (type)
            {
                case "ICD":
                    // The ICD certificate is found by both its subject and its issuer, the CCDWS
                    // one by common name only.
                    return _certificateStore.GetServerCertsByIssuedToIssuedBy(_certificateIssuedTo, _certificateIssuedBy);
                case "CCDWS":
                    return _certificateStore.GetServerCertificateByCommonName(_ccdwsApiCertificate);
                default:
                    _logger.Error("Unknown Server Certificate type: " + type);
                    return null;
            }
        }

        /// <summary>
        /// Posts a GetCertificateRequest to /api/GetCertificate and builds the certificate from the
        /// Base64 PKCS#12 in the reply. It catches nothing, so every failure goes to
        /// CheckForRenewal.
        /// </summary>
        private X509Certificate2 DownloadCertificate(string type)
        {
            var webrequest = (HttpWebRequest)WebRequest.Create(_quariVioWebServiceUrl + "/api/GetCertificate");
            webrequest.ContentType = "text/json";
            webrequest.Method = "POST";

            // For "ICD" the request names the configured subject and issuer; for any other type it
            // sends the CCDWS common name and no issuer.
            var certificateRequest = new GetCertificateRequest
            {
                CertificateType = type,
                IssuedTo = type == "ICD" ? _certificateIssuedTo : _ccdwsApiCertificate,
                IssuedBy = type == "ICD" ? _certificateIssuedBy : null
            };

            //write data to web service in JSON format
            using (var streamWriter = new StreamWriter(webrequest.GetRequestStream()))
            {
                streamWriter.Write(JsonConvert.SerializeObject(certificateRequest));
                streamWriter.Flush();
            }
            //read data from web service
            using (var response = (HttpWebResponse)webrequest.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // A reply without CertificateResponse makes FromBase64String throw, which ends the
                // renewal.
                var webResponse = JsonConvert.DeserializeObject<GetCertificateResponse>(reader.ReadToEnd());
                // A PKCS#12 with the certificate and its private key, protected by the password sent
                // with it; Exportable lets the store write it again.
                return new X509Certificate2(Convert.FromBase64String(webResponse.CertificateResponse), webResponse.Password, X509KeyStorageFlags.Exportable);
            }
        }
    }

    /// <summary>
    /// The body of the GetCertificate POST, serialized with JsonConvert.
    /// </summary>
    public class GetCertificateRequest
    {
        public string CertificateType { get; set; }
        public string IssuedTo { get; set; }
        public string IssuedBy { get; set; }
    }

    /// <summary>
    /// The reply body: the Base64 PKCS#12 and the password that opens it.
    /// </summary>
    public class GetCertificateResponse
    {
        public string CertificateResponse { get; set; }
        public string Password { get; set; }
    }
}
