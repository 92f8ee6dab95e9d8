/*
 * Turns a token request, given either as JSON or as an object, into one HTTPS POST to the token
 * service with a client certificate, and reports the outcome in a SentToRLIResult. The string
 * overload only parses and delegates to the typed overload. The typed overload reads the base URL
 * and timeout from the ICD configuration section on each call and builds its own handler and
 * client, both disposed when the call ends. SentToRli becomes true only on a 200 response that has
 * content; the status and body are kept whenever a response arrived.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ZENLELIX.Common;
using QuariVio.Common;
using Newtonsoft.Json;

namespace ALLALIX.Core.ICD.ITS
{
    /// <summary>
    /// Posts identity tokens to the token service; failures come back as results rather than
    /// exceptions.
    /// </summary>
    public class RLITokenHelper
    {
        /// <summary>
        /// Queue retry entry point: invalid JSON is logged and returns a failed result instead of
        /// throwing.
        /// </summary>
        public async Task<SentToRLIResult> SubmitTokens(string requestJson, X509Certificate2 clientCertificate)
        {
            // Kept as the return value if deserialization throws, so a malformed queued file reads
            // as a 500 failure with an empty response.
            var result = new SentToRLIResult
            {
                HttpStatusCode = HttpStatusCode.InternalServerError,
                ResponseFromRli = String.Empty,
                SentToRli = false
            };

            try
            {
                // Fields absent from the JSON are left null, and the request is still sent with
                // them.
                var submitTokenRequest = JsonConvert.DeserializeObject<SubmitTokenRequest>(requestJson);
                // The typed overload's result replaces the default entirely, so its status code
                // and response text reach the caller unchanged.
                result = await SubmitTokens(submitTokenRequest, clientCertificate).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error("Invalid Json Request received for SubmitTokens. Message: " + ex.Message, ex);
            }

            return result;
        }

        public async Task<SentToRLIResult> SubmitTokens(SubmitTokenRequest submitTokenRequest, X509Certificate2 clientCertificate)
        {
            // The result returned here leaves HttpStatusCode at its default rather than 500,
            // unlike the other failure paths.
            if (clientCertificate == null)
            {
                return new SentToRLIResult { SentToRli = false };
            }

            var result = new SentToRLIResult
            {
                HttpStatusCode = HttpStatusCode.InternalServerError,
                ResponseFromRli = String.Empty,
                SentToRli = false
            };

            try
            {
                // Compact JSON here, while queued copies are written indented; both parse back to
                // the same request.
                string requestJson = JsonConvert.SerializeObject(submitTokenRequest);
                // Read here on each call rather than stored on the instance, like the timeout
                // below.
                string baseUrl = ICDConfigurationManager.GetValueFromSection("ICD", "RLIBaseUrl");
                if (String.IsNullOrWhiteSpace(baseUrl))
                {
                    ZENLELIXLoggerManager.Logger.Error("RLIBaseUrl not found in ini. Cannot send SubmitTokens request to RLI.");
                    // Returned before any request is made, with status 500 and SentToRli false, so
                    // a caller treats it the same way as a network failure.
                    return result;
                }

                using (var handler = new HttpClientHandler())
                {
                    // The certificate is added before the client is built, since the handler
                    // cannot be changed once it has been used.
                    handler.ClientCertificates.Add(clientCertificate);
                    handler.UseProxy = false;
                    using (var httpClient = new HttpClient(handler))
                    {
                        ZENLELIXLoggerManager.Logger.Debug($"Sending tokens for Transaction Id: {submitTokenRequest.TransactionId} to RLI Generator Web API at {baseUrl}");

                        string clientTimeout = ICDConfigurationManager.GetValueFromSection("ICD", "RLITimeout");
                        if (String.IsNullOrWhiteSpace(clientTimeout))
                        {
                            clientTimeout = "60000"; // a Client timeout value of 1min is defined as the default
                            ZENLELIXLoggerManager.Logger.Info("RLI Client timeout value not set. Using default value: " + clientTimeout);
                        }

                        // Only the transaction id and certificate details are logged here, not the
                        // token values.
                        CertificateDetail details = CertificateHelper.GetCertificateDetails(clientCertificate);
                        string requestDetails = String.Format("Transaction Id: {0}{1}{2}", submitTokenRequest.TransactionId, Environment.NewLine, details);
                        ZENLELIXLoggerManager.Logger.Debug($"Sending SubmitTokens request to RLI.{Environment.NewLine}Request: {requestDetails}");

                        httpClient.DefaultRequestHeaders.Accept.Add(
                            new MediaTypeWithQualityHeaderValue("application/json"));
                        httpClient.BaseAddress = new Uri(baseUrl);
                        // A timeout setting that does not parse as a number throws and is caught
                        // as a warning with a failed result.
                        httpClient.Timeout = TimeSpan.FromMilliseconds(double.Parse(clientTimeout));

                        using (var httpContent = new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json"))
                        {
                            // The leading slash makes this path resolve from the host root,
                            // dropping any path segment in RLIBaseUrl.
                            using (var httpResponse = await httpClient.PostAsync("/api/SubmitTokens", httpContent).ConfigureAwait(false))
                            {
                                var statusCode = httpResponse.StatusCode;
                                // Recorded before the body is read, so if reading the body throws,
                                // the caught failure still carries the real status.
                                result.HttpStatusCode = statusCode;
                                // When the response has no content, the branch below returns
                                // SentToRli false whatever the status, even 200.
                                if (httpResponse.Content != null)
                                {
                                    var content = await httpResponse.Content?.ReadAsStringAsync();
                                    result.ResponseFromRli = content;
                                    // Only 200 counts as success; a 201, 202 or 204 falls through
                                    // to the failure warning below.
                                    if (statusCode == HttpStatusCode.OK)
                                    {
                                        ZENLELIXLoggerManager.Logger.Debug($"RLI Tokens submitted successfully for Transaction Id: {submitTokenRequest.TransactionId}.{Environment.NewLine}Response: {content}");
                                        ZENLELIXLoggerManager.Logger.Info($"RLI Tokens submitted successfully for Transaction Id: {submitTokenRequest.TransactionId}");
                                        result.SentToRli = true;
                                        return result;
                                    }
                                    ZENLELIXLoggerManager.Logger.Debug($"Received {statusCode} when sending SubmitTokens request to RLI{Environment.NewLine}Response: {content}");
                                    // A 403 is logged separately as a certificate rejection but
                                    // returns the same failed result as any other status.
                                    if (statusCode == HttpStatusCode.Forbidden)
                                    {
                                        ZENLELIXLoggerManager.Logger.Warn($"RLI Tokens failed to be submitted for Transaction Id: {submitTokenRequest.TransactionId}. RLI rejected client certificate(returned HTTP 403)");
                                        return result;
                                    }
                                    ZENLELIXLoggerManager.Logger.Warn($"RLI Tokens failed to be submitted for Transaction Id: {submitTokenRequest.TransactionId}. Response - Status Code: {httpResponse.StatusCode}");
                                    return result;
                                }
                                ZENLELIXLoggerManager.Logger.Warn($"Failed sending SubmitTokens request to the RLI. Response Status Code: {statusCode}");
                                return result;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A request that exceeds the timeout surfaces here as an exception and is logged
                // as a warning; result then holds 500 unless a response status had already been
                // recorded.
                ZENLELIXLoggerManager.Logger.Warn("Exception occurred in SubmitTokens method. Message: " + ex.Message, ex);
            }

            // Reached only through the catch, since every path inside the try returns on its own.
            return result;
        }
    }
}
