/*
 * Requests new client certificates from a remote web service and installs what comes back in a
 * Windows or Java certificate store. There are two entry points: one registers with an access
 * code, and the other scans the store for valid provider certificates nearing expiry and renews
 * each one. Both end in RenewCertificate. That method builds a certificate signing request in the
 * way the store type needs and posts it as JSON, authenticated either by the access code or by the
 * old certificate sent as a TLS client certificate. It then imports the returned CA and client
 * certificates into the same store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using ZENLELIX.Common;
using ALLALIX.Core.Certificate;
using QuariVio.CSRGenerator;
using ZENLELIX.Common.Logging;

namespace QuariVio.Common
{
    public class GetNewQuariVio
    {
        private readonly Guid _installationId;
        private readonly string _quariVioWebServiceUrl;
        private readonly string _providerCertIssuedBy;
        /// <summary>
        /// Renewal window in days. A provider and office pair is renewed once none of its
        /// certificates expires more than this many days from now.
        /// </summary>
        private readonly int _certificatePreRenewalDays;
        private readonly Logger _logger;
        /// <summary>
        /// Shared by every step. Its runtime type (Windows or Java) decides how the request is
        /// generated, how returned certificates are stored and which store is scanned. Any other
        /// type makes RenewCertificate return false.
        /// </summary>
        private readonly BaseCertificateStore _certificateStore;

        public GetNewQuariVio(Guid installationId, string quariVioWebServiceUrl, string providerCertIssuedBy, Logger logger, BaseCertificateStore certificateStore, int certificatePreRenewalDays = 30)
        {
            _installationId = installationId;
            _quariVioWebServiceUrl = quariVioWebServiceUrl;
            _providerCertIssuedBy = providerCertIssuedBy;
            _certificatePreRenewalDays = certificatePreRenewalDays;
            _logger = logger;
            _certificateStore = certificateStore;
        }

        /// <summary>
        /// Initial registration path. A blank or whitespace access code returns false without any
        /// network call. Every exception is logged and turned into false, so callers only ever see
        /// a boolean.
        /// </summary>
        public bool HandleGetNewQuariVio(string accessCode, ICertificateRequestGenerator certificateRequestGenerator, string sourceApplication)
        {
            try
            {
                _logger.Info("GetNewQuariVio Call received with Access Code.");
                if (string.IsNullOrWhiteSpace(accessCode))
                {
                    _logger.Info("Access Code can not be null or empty. No new quariVio will be requested.");
                    return false;
                }
                return RenewCertificate(certificateRequestGenerator, sourceApplication, accessCode);
            }
            catch (Exception ex)
            {
                _logger.Error("An Exception occured in HandleGetNewQuariVio method with Access Code. Message: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Renewal path with no access code: load eligible certificates, keep one per provider and
        /// office pair that is due, then renew each one. It returns true only if every renewal
        /// succeeded, so an empty list also yields true.
        /// </summary>
        public bool HandleGetNewQuariVio(ICertificateRequestGenerator certificateRequestGenerator, string sourceApplication)
        {
            try
            {
                _logger.Info("GetNewQuariVio Call received without Access Code.");
                var certificates = GetUserCertificatesFromCertificateStore();
                _logger.Info(string.Format("Fetched a total of {0} client certificates from the User Certificate Store.", certificates.Count));

                var certificatesNeedingRenewal = FilterCertificatesNeedingRenewal(certificates);
                _logger.Info(string.Format("Only a total of {0} client certificates needs to be renewed at the moment.", certificatesNeedingRenewal.Count));

                var allCertificatesRenewed = true;
                foreach (var certificate in certificatesNeedingRenewal)
                {
                    // The renewal call runs before the flag is combined, so every due certificate
                    // is still attempted after an earlier failure. The flag only records that at
                    // least one renewal failed.
                    var certificateRenewResult = RenewProviderCertificate(certificateRequestGenerator, certificate, sourceApplication);
                    allCertificatesRenewed = allCertificatesRenewed && certificateRenewResult;
                }
                return allCertificatesRenewed;
            }
            catch (Exception ex)
            {
                _logger.Error("An Exception occured in HandleGetNewQuariVio method without Access Code. Message: " + ex.Message, ex);
                return false;
            }
        }

        public bool RenewProviderCertificate(ICertificateRequestGenerator certificateRequestGenerator, X509Certificate2 certificate, string sourceApplication)
        {
            // A null access code makes RenewCertificate attach this certificate as the TLS client
            // certificate that authenticates the request.
            var isCertificateRenewed = RenewCertificate(certificateRequestGenerator, sourceApplication, null, certificate);
            // Details are read from the old certificate, so the log names the pair that was
            // renewed even when the renewal failed.
            var certificateDetails = CertificateHelper.GetCertificateDetails(certificate);
            if (isCertificateRenewed)
                _logger.Info("Client certificate: Provider Id " + certificateDetails.ProviderNumber + ", Office Id: " + certificateDetails.OfficeNumber +" renewed successfully.");
            else
                _logger.Info("Client certificate: Provider Id " + certificateDetails.ProviderNumber + ", Office Id: " + certificateDetails.OfficeNumber + " failed to be renewed.");
            return isCertificateRenewed;
        }

        /// <summary>
        /// Makes call to QuariVio web service to get new quariVio 
        /// </summary>
        /// <param name="accessCode">Access Code for registering with QuariVio web service</param>
        private bool RenewCertificate(ICertificateRequestGenerator certificateRequestGenerator, string sourceApplication, string accessCode = null, X509Certificate2 certificate = null)
        {
            try
            {
                RSACryptoServiceProvider privateKey = null;

                string csrBase64Encoded;
                // Temporary key-pair alias, used only by the Java store. Once the signed
                // certificate arrives it is renamed to the provider and office alias.
                var keypairAlias = Guid.NewGuid().ToString();
                switch (_certificateStore)
                {
                    case WindowsCertificateStore _:
                        // The Windows path gets the request and its private key in one call. That
                        // key is kept in privateKey and attached to the signed certificate when it
                        // is imported further down.
                        csrBase64Encoded = certificateRequestGenerator.GenerateCertificateRequest(out privateKey);
                        if(string.IsNullOrWhiteSpace(csrBase64Encoded))
                        {
                            _logger.Info("WindowsCertificateStore: A Certificate Signing Request could not be generated. CSR: " + csrBase64Encoded);
                            return false;
                        }
                        break;
                    case JavaCertificateStore javaKeyStore:
                        // The Java store creates the key pair under the temporary alias and builds
                        // the signing request from that same alias. The two calls must run in this
                        // order.
                        javaKeyStore.GenerateKeyPair(keypairAlias);
                        csrBase64Encoded = javaKeyStore.GenerateKeySigningRequest(keypairAlias);
                        if (string.IsNullOrWhiteSpace(csrBase64Encoded))
                        {
                            _logger.Info("JavaCertificateStore: A Certificate Signing Request could not be generated. CSR: " + csrBase64Encoded);
                            return false;
                        }
                        break;
                    default:
                        // Thrown inside the try block, so the outer catch logs it and returns
                        // false.
                        throw new NotImplementedException(string.Format("No implementation found for Certificate Store Type: {0} to generate a Certificate Request", _certificateStore.GetType()));
                }

                var webrequest = (HttpWebRequest)WebRequest.Create(_quariVioWebServiceUrl + "/api/GetNewQuariVio");
                webrequest.ContentType = "text/json";
                webrequest.Method = "POST";
                if (!string.IsNullOrWhiteSpace(sourceApplication))
                    webrequest.Headers.Add("SourceApplication", sourceApplication);
                GetNewQuariVioRequest newQuariVioRequest;
                //Some times access code is provided for initial registration. otherwise it can be empty and the certificate will be used to validate the client
                if (string.IsNullOrWhiteSpace(accessCode))
                {
                    _logger.Info("Access Code was not provided therefore a Client Certificate will be sent to validate the request when calling QuariVio Web service.");
                    newQuariVioRequest = new GetNewQuariVioRequest()
                    {
                        InstallationId = _installationId,
                        CertificateRequest = csrBase64Encoded
                    };
                    // This path relies on the certificate argument. The public entry that omits
                    // the access code always passes the store certificate being renewed.
                    webrequest.ClientCertificates.Add(certificate);
                }
                else
                {
                    _logger.Info("An Access Code was provided and will be sent to validate the request when calling QuariVio Web service.");
                    newQuariVioRequest = new GetNewQuariVioRequest()
                    {
                        InstallationId = _installationId,
                        AccessCode = accessCode,
                        CertificateRequest = csrBase64Encoded
                    };
                }

                //write data to web service in JSON format
                using (var streamWriter = new StreamWriter(webrequest.GetRequestStream()))
                {
                    // The request is written in full before GetResponse is called. HttpWebRequest
                    // sends the body through the request stream, and disposing the writer closes
                    // that stream.
                    streamWriter.Write(JsonConvert.SerializeObject(newQuariVioRequest));
                    streamWriter.Flush();
                }
                //read data from web service
                using (var response = (HttpWebResponse)webrequest.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        _logger.Info("Received an HttpStatusCode.OK response from QuariVio web service.");
                        string webresponsestr;
                        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            webresponsestr = reader.ReadToEnd();
                        }

                        var webResponse = JsonConvert.DeserializeObject<GetNewQuariVioResponse>(webresponsestr);
                        // The service returns a base64 blob holding several certificates. Import
                        // loads all of them into the collection at once, so the loop below can
                        // sort them by subject and issuer.
                        var certificateBytes = Convert.FromBase64String(webResponse.CertificateResponse);
                        var certCollection = new X509Certificate2Collection();
                        certCollection.Import(certificateBytes);
                        bool isCertificatesImported = false;

                        //add only required certificates into certificate store  (client cert only when renewal token is provided or signed certificate when CSR is provided)
                        foreach (var cert in certCollection)
                        {
                            // Issuing CA certificates go to the intermediate authority store on
                            // Windows. The Java store has no separate store for them.
                            if (cert.Subject == "CN=CanDentAssocTestCA" || cert.Subject == "CN=CanDentAssocCA") //Issuing CA
                            {
                                switch (_certificateStore)
                                {
                                    case WindowsCertificateStore _:
                                        _certificateStore.AddCertificate(cert, StoreName.CertificateAuthority, StoreLocation.CurrentUser, false);
                                        isCertificatesImported = true;
                                        break;
                                    case JavaCertificateStore _:
                                        _certificateStore.AddCertificate(cert, false);
                                        isCertificatesImported = true;
                                        break;
                                    default:
                                        throw new Exception(string.Format("An unknown certificate store: {0}", _certificateStore.GetType()));
                                }
                            }
                            // The root certificate goes to the Windows trusted root store for the
                            // current user.
                            if (cert.Subject == "CN=CanDentAssocROOTCA") //RootCA
                            {
                                switch (_certificateStore)
                                {
                                    case WindowsCertificateStore _:
                                        _certificateStore.AddCertificate(cert, StoreName.Root, StoreLocation.CurrentUser, false);
                                        isCertificatesImported = true;
                                        break;
                                    case JavaCertificateStore _:
                                        _certificateStore.AddCertificate(cert, false);
                                        isCertificatesImported = true;
                                        break;
                                    default:
                                        throw new Exception(string.Format("An unknown certificate store: {0}", _certificateStore.GetType()));
                                }
                            }
                            // A certificate whose issuer is not the root name is treated as the
                            // newly signed client certificate. The root is self-issued and the
                            // issuing CAs are issued by the root, so both are left out here.
                            if (cert.Issuer != "CN=CanDentAssocROOTCA")
                            {
                                if (_certificateStore is WindowsCertificateStore)
                                {
                                    // Attaches the key generated with the request, so the stored
                                    // client certificate has a private key. The renewal scan only
                                    // picks up certificates that have one.
                                    cert.PrivateKey = privateKey;
                                    _certificateStore.AddCertificate(cert, false);
                                    isCertificatesImported = true;
                                }

                                if (_certificateStore is JavaCertificateStore javaCertificateStore)
                                {
                                    // Joins the signed certificate to the key pair that was
                                    // generated under the temporary alias.
                                    javaCertificateStore.ImportSignedKey(keypairAlias, cert);
                                    var certDetail = CertificateHelper.GetCertificateDetails(cert);
                                    
                                    // Builds the permanent alias as provider number, a dash, then
                                    // office number; for example 123 and 45 give "123-45". If
                                    // either number is blank it falls back to the certificate
                                    // name.
                                    var alias = !string.IsNullOrWhiteSpace(certDetail.ProviderNumber) && !string.IsNullOrWhiteSpace(certDetail.OfficeNumber) ? certDetail.ProviderNumber + "-" + certDetail.OfficeNumber: certDetail.Name;
                                    // Deleting the permanent alias before the rename makes the new
                                    // key and certificate replace the earlier entry for the same
                                    // pair.
                                    javaCertificateStore.DeleteAlias(alias);
                                    javaCertificateStore.UpdateKeyAlias(keypairAlias, alias);
                                }
                            }
                        }

                        if (isCertificatesImported)
                            _logger.Info("Received certificates are installed in certificate store successfully.");
                        else _logger.Info($"No new certificates are installed in certificate store. Received {certCollection.Count} certificates in total");
                        // Returns true after any successfully parsed OK response, even when no
                        // certificate matched the rules above. The log line is the only sign that
                        // nothing was installed.
                        return true;
                    }
                    else
                    {
                        // Only a status other than OK reaches this branch. Failures that throw,
                        // such as deserialization or import errors, land in the catch below.
                        _logger.Info(string.Format("Received Http Status Code: {0}: {1} response from QuariVio web service therefore No new client certificates are added to the Certificate store", response.StatusCode, response.StatusCode.ToString()));
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An Exception occured in HandleWebServiceCall method therefore No new client certificates are added to the Certificate store. Message: " + ex.Message, ex);
                return false;
            }
        }

        //<summary>
        //Method to fetch all certificates from user certificate store.
        //From the certificate store search for the CHSNP certificates based on the following criteria:
        //Send all provider certificates which are:
        //1) still valid
        //2) containing the configured issued by authorities
        //3) certificate should have the 'ProviderNumber' and 'OfficeNumber' set
        //4) should have an private key.
        //</summary>
        //<returns>Provider Id based client certificates </returns>
        private List<X509Certificate2> GetUserCertificatesFromCertificateStore()
        {
            // Comma-separated list of allowed issuer names. Empty entries are dropped, so an empty
            // setting leaves no issuers and no certificate passes the filter.
            var providerIssuedBy = _providerCertIssuedBy.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            var filteredCertificates = new List<X509Certificate2>();
            
            // Reloads the store first so the scan sees certificates added since the last load,
            // including ones installed by earlier renewals.
            _certificateStore.ReloadAllCertificates();

            foreach (var cert in _certificateStore.Certificates)
            {
                var certDetails = CertificateHelper.GetCertificateDetails(cert);

                if (cert.HasPrivateKey && //certificate should have private key
                    providerIssuedBy.Any(issuer => cert.Issuer.Substring(3).ToLower().Equals(issuer.Trim().ToLower())) && //certificate is from one of the configured CA
                    cert.NotAfter > DateTime.Now && //not expired
                    !string.IsNullOrWhiteSpace(certDetails.ProviderNumber) && //certificate has Provider Id set
                    !string.IsNullOrWhiteSpace(certDetails.OfficeNumber) //certificate has Office Id set
                )
                {
                    filteredCertificates.Add(cert);
                }
            }

            return filteredCertificates;
        }

        private List<X509Certificate2> FilterCertificatesNeedingRenewal(List<X509Certificate2> certificates)
        {
            var certificatesForRenewal = new List<X509Certificate2>();

            // Groups certificates by provider number followed by office number, so repeated
            // renewals for the same pair are weighed together.
            var certificatesGroup = certificates.GroupBy(c => CertificateHelper.GetCertificateDetails(c).ProviderNumber + CertificateHelper.GetCertificateDetails(c).OfficeNumber);
            foreach (var certGroup in certificatesGroup)
            {
                if (string.IsNullOrWhiteSpace(certGroup.Key))
                    continue;

                var certificateExpiryCutOffDate = new DateTime(2024, 10, 10);
                // A group is skipped when any of its certificates expires after both the fixed
                // cut-off date and the end of the pre-renewal window. For example, with 30 days, a
                // pair whose newest certificate expires in 90 days is left alone.
                if (certGroup.Any(pc => pc.NotAfter > certificateExpiryCutOffDate && pc.NotAfter > DateTime.UtcNow.AddDays(_certificatePreRenewalDays)))
                    continue;

                // Renews only the latest-expiring certificate in the group. For example, with
                // certificates expiring in 10 and 20 days and a 30-day window, the 20-day one is
                // sent.
                var certificateToBeRenewed = certGroup.OrderByDescending(c => c.NotAfter).FirstOrDefault();
                // A certificate that expires before the fixed cut-off date is renewed even if it
                // is still outside the pre-renewal window.
                if (certificateToBeRenewed.NotAfter < certificateExpiryCutOffDate || certificateToBeRenewed.NotAfter < DateTime.UtcNow.AddDays(_certificatePreRenewalDays))
                {
                    certificatesForRenewal.Add(certificateToBeRenewed);
                }
            }
            return certificatesForRenewal;
        }
    }

    /// <summary>
    /// Serialized to JSON with these property names as the request body. AccessCode stays null when
    /// a client certificate authenticates the call.
    /// </summary>
    public class GetNewQuariVioRequest
    {
        public Guid InstallationId { get; set; }
        public string AccessCode { get; set; }
        public string CertificateRequest { get; set; }
    }

    public class GetNewQuariVioResponse
    {
        /// <summary>
        /// Base64 encoding of the certificate collection that is imported after a successful call.
        /// </summary>
        public string CertificateResponse { get; set; }
    }
}
