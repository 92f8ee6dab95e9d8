/*
 * Sends a claim to a CCDWS service over HTTPS and reports the outcome three ways: through a
 * caller-supplied StatusCodes object, an out response string, and a Boolean that is true on a
 * critical error. SendViaCCDWSJsonFormat wraps the claim and destination in an InputTransaction,
 * posts it as JSON and returns the reply's "output" property. SendViaCCDWSSoapFormat parses the
 * claim with CDAnetMessage and picks a client certificate for its provider pair. It then posts a
 * SOAP body, reshapes the reply through ClaimDetail and checks that the reply names the same
 * provider pair. Both methods share ServerCertificateCustomValidation, which reads the static
 * CCDWSAPICertificate setting.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using CDAnetMessage;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using QuariVio.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Net.Sockets;


namespace ALLALIX.Core.ICD
{
    public class Agent
    {
        /// <summary>
        /// Both settings are read once, when the type is first used, so later configuration changes
        /// are not seen through these fields.
        /// </summary>
        public static String CCDWSAPICertificate = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSAPICertificate");
        public static string CCDWSAPIUrl = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSAPIUrl");
        /// <summary>
        /// Accepts a certificate with no TLS errors. It rejects any error set other than a lone
        /// name mismatch. For a name mismatch it accepts only when the configured
        /// CCDWSAPICertificate text occurs in the certificate subject; for example, a subject
        /// "CN=alpha, O=beta" passes with a setting of "alpha". An empty setting rejects every
        /// mismatch.
        /// </summary>
        static Boolean ServerCertificateCustomValidation(HttpRequestMessage requestMessage, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslErrors)
        {
            if (sslErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            if (sslErrors != System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                return false;
            }
            return certificate != null && !String.IsNullOrEmpty(CCDWSAPICertificate) && certificate.Subject.Contains(CCDWSAPICertificate);
        }

        /// <summary>
        /// Round-trips the text through JsonConvert before JObject.Parse. Null input returns null,
        /// and text whose top level is not a JSON object makes JObject.Parse throw.
        /// </summary>
        public static JObject DeserializeToJObject(string result)
        {
            if (result != null)
            {
                var response = JObject.Parse(JsonConvert.DeserializeObject(result).ToString());
                return response;
            }

            return null;
        }

        /// <summary>
        /// Returns true when the failure is critical. It returns false on success, and also when
        /// the CCDWSAPIUrl setting is blank, in which case statuscode is left unchanged.
        /// responsePayload stays empty unless the reply succeeded.
        /// </summary>
        public static Boolean SendViaCCDWSJsonFormat(string aClaim, string toDestination, out string responsePayload, StatusCodes statuscode)
        {
            InputTransaction ClaimInput = new InputTransaction()
            {
                input = aClaim,
                destination = toDestination,
            };

            responsePayload = string.Empty;
            Boolean criticalError = false;
            var content = new StringContent(JsonConvert.SerializeObject(ClaimInput), Encoding.UTF8, "application/json");
            var handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback =
           (requestMessage, certificate, chain, sslErrors) =>
           {
               return ServerCertificateCustomValidation(requestMessage, certificate, chain, sslErrors);
           };
            handler.UseProxy = false;

            // Reads the setting afresh; a blank value logs and returns false before any request is
            // sent.
            if (String.IsNullOrWhiteSpace(ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSAPIUrl")))
            {
                ICDLibrary.Log.LogError("CCDWSAPIUrl must be configured. ", ZENLELIX.Common.LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                return criticalError;
            }
            using (HttpClient httpClient = new HttpClient(handler))
            {
                var timeout = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSTimeout");
                if (String.IsNullOrWhiteSpace(timeout))
                {
                    // The default timeout is 120000 milliseconds, that is two minutes.
                    timeout = "120000";
                    ICDLibrary.Log.LogInformation("Client timeout value not set. Using default value " + timeout, ZENLELIX.Common.LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                }

                ICDLibrary.Log.LogInformation("Sending Payload via CCDWS Agent, destination " + ClaimInput.destination, ZENLELIX.Common.LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // BaseAddress and the post target both use the static CCDWSAPIUrl field.
                httpClient.BaseAddress = new Uri(CCDWSAPIUrl);
                // This line is outside the try, so a non-numeric CCDWSTimeout makes Double.Parse
                // throw out of the method.
                httpClient.Timeout = TimeSpan.FromMilliseconds(Double.Parse(timeout));
                HttpResponseMessage response = null;
                try
                {
                    // Blocking on .Result wraps failures in AggregateException, which is why the
                    // catch walks InnerException down to the root cause.
                    response = httpClient.PostAsync(CCDWSAPIUrl, content).Result;
                }
                catch (Exception ex)
                {
                    if (response == null)
                    {
                        // response is still null whenever this catch runs, so any failed post
                        // counts as critical.
                        criticalError = true;
                    }
                    var ex1 = ex;
                    while (ex1.InnerException != null)
                    {
                        ex1 = ex1.InnerException;
                    }
                    // Only a socket refusal whose message has exactly this text sets 3011. Other
                    // socket errors leave statuscode unchanged, and non-socket causes such as a
                    // timeout set the text form of HttpStatusCode.Ambiguous (value 300).
                    if (ex1 is SocketException)
                    {
                        if (ex1.Message.Contains("No connection could be made because the target machine actively refused it"))
                        {
                            statuscode.SetStatusCode("3011");
                            ICDLibrary.Log.LogError(string.Format("CCDWS is not reachable. {0}", ex), ZENLELIX.Common.LogEventIDs.MessageUnknownError, ZENLELIX.Common.EventTimerCategory.Urgent.ToString());
                            criticalError = true;
                        }
                    }
                    else
                    {
                        statuscode.SetStatusCode(HttpStatusCode.Ambiguous.ToString());
                        ICDLibrary.Log.LogInformation(ex1.ToString(), ZENLELIX.Common.LogEventIDs.MessageUnknownError, ZENLELIX.Common.EventTimerCategory.General.ToString());

                    }
                }

                // A null response is possible only after the catch has run, so this returns true.
                if (response is null) return criticalError;
                if (response.Content != null)
                {
                    // A 2xx reply sets 0000 and takes the "output" property as the payload. A
                    // reply without that property makes the indexer return null and ToString
                    // throw.
                    if (response.IsSuccessStatusCode)
                    {
                        var outputTransaction = new OutputTransaction();
                        statuscode.SetStatusCode("0000");
                        var responseContent = DeserializeToJObject(response.Content.ReadAsStringAsync().Result);
                        responsePayload = responseContent["output"].ToString();
                    }
                    else if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        // A Forbidden reply maps to 3001 and is critical.
                        statuscode.SetStatusCode("3001");
                        criticalError = true;
                    }
                    else
                    {
                        // Any other status is critical, and its enum name becomes the status code;
                        // for example, 500 gives "InternalServerError".
                        var respStatus = response.StatusCode;
                        statuscode.SetStatusCode(respStatus.ToString());
                        ICDLibrary.Log.LogInformation(string.Format("Unexpected response: {0}, {1}", response.StatusCode, response.Content), ZENLELIX.Common.LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                        criticalError = true;
                    }
                }
                else
                {
                    // A reply without content still records its status name and counts as
                    // critical.
                    statuscode.SetStatusCode(response.StatusCode.ToString());
                    criticalError = true;
                    ICDLibrary.Log.LogInformation(string.Format("Unexpected response: {0}, {1}", response.StatusCode, response.Content), ZENLELIX.Common.LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());

                }
            }

            return criticalError;

        }

        /// <summary>
        /// Returns true on a critical error. A missing client certificate sets 3006 and returns
        /// false. No response at all returns true and leaves statuscode untouched.
        /// </summary>
        public static Boolean SendViaCCDWSSoapFormat(string aClaim, string destination, out string responsePayload, StatusCodes statuscode)
        {
            // counter never changes; it only prefixes the unexpected-response log lines.
            int counter = 1;
            Boolean criticalError = false;

            responsePayload = string.Empty;

            var cdanetMessage = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(aClaim);

            var providerOffice = cdanetMessage.B02;
            var providerBin = cdanetMessage.B01;

            // The setting is split on commas without trimming, so "A, B" yields "A" and " B"; a
            // null setting makes Split throw.
            var certificates = ICDConfigurationManager.GetValueFromSection("Authentication", "ProviderCertIssuedBy").Split(',').ToList();
            // The certificate is chosen from the issuer list using providerBin and providerOffice,
            // and it becomes the TLS client certificate of the handler below.
            var claimCertificate = CertificateUtils.GetCertificate(certificates, providerBin, providerOffice);
            if (claimCertificate == null)
            {
                // SetStatusCode returns a Boolean. On true, the code and its status text are
                // logged; otherwise a fixed 3006 message is logged and the code is set again.
                // Either way the method returns false.
                if (statuscode.SetStatusCode("3006"))
                {
                    ICDLibrary.Log.LogInformation(statuscode.Code + " Provider pair (" + providerBin + " - " + providerOffice + ") Status Code - " + statuscode.Status, ZENLELIX.Common.LogEventIDs.MessageUnknownError, ZENLELIX.Common.EventTimerCategory.General.ToString());
                }
                else
                {
                    ICDLibrary.Log.LogInformation("Error code - 3006", ZENLELIX.Common.LogEventIDs.MessageUnknownError, ZENLELIX.Common.EventTimerCategory.General.ToString());
                    statuscode.SetStatusCode("3006");
                }
                return criticalError;
            }

            // The SOAP body is built from the raw claim and the message's A03 value, and it is
            // sent as application/xml.
            var content = new StringContent(SOAPFormat.BuildPayload(aClaim, cdanetMessage.A03).OuterXml, Encoding.UTF8, "application/xml");

            var handler = new HttpClientHandler()
            {
                ClientCertificates = { claimCertificate },
            };
            handler.ServerCertificateCustomValidationCallback = (requestMessage, certificate, chain, sslErrors) =>
            {
                return sslErrors == System.Net.Security.SslPolicyErrors.None || ServerCertificateCustomValidation(requestMessage, certificate, chain, sslErrors);
            };
            handler.UseProxy = false;

            ICDLibrary.Log.LogInformation("Sending Payload via CCDWS Agent, destination " + destination, ZENLELIX.Common.LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
            using (HttpClient httpClient = new HttpClient(handler))
            {
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
                // Unlike the JSON path, the base address, the "api/SubmitTransaction" route and
                // the two-minute timeout are fixed here rather than read from configuration.
                httpClient.BaseAddress = new Uri("https://ccdws-host.example:3443/");
                httpClient.Timeout = new TimeSpan(0, 2, 0);
                HttpResponseMessage response = null;

                try
                {
                    response = httpClient.PostAsync("api/SubmitTransaction", content).Result;
                }
                catch (System.Exception ex)
                {
                    // Only the inner exception, or the exception itself, is logged. No status code
                    // is set, and the null response leads to the return of true below.
                    ICDLibrary.Log.LogInformation((ex.InnerException ?? ex).ToString(), ZENLELIX.Common.LogEventIDs.MessageUnknownError, ZENLELIX.Common.EventTimerCategory.General.ToString());
                }

                if (response is null) return true;
                if (response.Content != null)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        statuscode.SetStatusCode("0000");
                        // Reply parsing is not guarded, so malformed XML or a missing element
                        // throws out of the method after 0000 has been set.
                        ClaimDetail claimDetail = ClaimDetail.GetClaimDetail(response.Content.ReadAsStringAsync().Result);
                        // The payload takes the shape "seq,0,seq,text": with OfficeSequenceNumber
                        // "000123" and text T it is "000123,0,000123,T". For a "NO MORE ITEMS"
                        // reply ClaimDetail leaves the sequence null, giving ",0,,T".
                        responsePayload = claimDetail.OfficeSequenceNumber + ",0," + claimDetail.OfficeSequenceNumber + "," + claimDetail.Payload;
                        // "NO MORE ITEMS" replies carry no provider pair, so the check is skipped
                        // for them.
                        if (!claimDetail.Payload.Contains("NO MORE ITEMS"))
                        {
                            // A reply for another provider pair is critical, even though 0000 is
                            // set and responsePayload is filled. A reply version other than 02 or
                            // 04 leaves ProviderId null, which differs from any non-null
                            // providerBin.
                            if (claimDetail.ProviderId != providerBin || claimDetail.OfficeId != providerOffice)
                            {
                                criticalError = true;
                            }
                        }
                    }
                    else if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        statuscode.SetStatusCode("3001");
                        criticalError = true;
                    }
                    else
                    {
                        var respStatus = response.StatusCode;
                        statuscode.SetStatusCode(respStatus.ToString());
                        ICDLibrary.Log.LogInformation(string.Format("{0}::unexpected response: {1}, {2}", counter, response.StatusCode, response.Content), ZENLELIX.Common.LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                        criticalError = true;
                    }
                }
                else
                {
                    statuscode.SetStatusCode(response.StatusCode.ToString());
                    criticalError = true;
                    ICDLibrary.Log.LogInformation(string.Format("{0}::unexpected response: {1}, {2}", counter, response.StatusCode, response.Content), ZENLELIX.Common.LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());

                }
            }

            return criticalError;

        }

    }
}
