/*
 * Sends one already-wrapped claim to one network endpoint over mutual TLS and always hands back a
 * WebStatus instead of throwing. SendClaimToNetwork gets a fresh HttpClient from GetHttpClient,
 * which attaches the provider certificate and sets ServerCertificateCustomValidation as the only
 * judge of the server certificate. That callback filters on host errors and issuer, then hands the
 * runtime-built chain to the Windows or non-Windows validator. Both validators look up the
 * self-signed root by thumbprint through CertificateUtils, so the first TLS validation also
 * triggers that class's store setup. HTTP statuses and exceptions are both reduced to the codes
 * that ClaimProcessor.GetErrorMessage can describe.
 */
using ZENLELIX.Common;
using QuariVio.Common;
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Runtime.InteropServices;
using System.Linq;

namespace ALLALIX.Core.ICD
{
    /// <summary>
    /// Posts one SOAP request to one endpoint over mutual TLS and maps the HTTP outcome to the
    /// status codes listed in ClaimProcessor.GetErrorMessage.
    /// </summary>
    public class ClaimSender
    {
        /// <summary>
        /// Exceptions raised inside the try never leave this method; they become codes. The
        /// sequence number is copied before the try so every exit carries it. ClaimProcessor treats
        /// only "0" as success and moves on to the next endpoint for any other code.
        /// </summary>
        public static async Task<WebStatus> SendClaimToNetwork(TransactionDetail transaction, string soapRequest, string networkEndPoint)
        {
            var response = new WebStatus();
            response.SequenceNumber = transaction.OfficeSequenceNumber;
            try
            {
                // A new client and handler are built per call so each request presents the
                // transaction's own provider certificate.
                using (var httpClient = GetHttpClient(transaction.ProviderCertificate))
                {
                    // The body is sent as UTF-8 with the content type given here, while the Accept
                    // header set in GetHttpClient asks for XML.
                    using (var httpContent = new System.Net.Http.StringContent(soapRequest, Encoding.UTF8, "application/json"))
                    {
                        ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Sending Payload to Network. Network Endpoint: {networkEndPoint}{Environment.NewLine}Request Body: {soapRequest}");
                        ZENLELIXLoggerManager.Logger.Info($"{transaction.ConversationId} - Sending Payload to Network. Network Endpoint: {networkEndPoint}");
                        // With the default completion option the whole response body is buffered
                        // before this await returns, so the client Timeout covers the full
                        // exchange; running past it surfaces in the catch below as a
                        // TaskCanceledException.
                        using (var httpResponse = await httpClient.PostAsync(networkEndPoint, httpContent).ConfigureAwait(false))
                        {
                            ZENLELIXLoggerManager.Logger.Info($"{transaction.ConversationId} - Received: {httpResponse.StatusCode}({(int) httpResponse.StatusCode}) from Network.");
                            // Body is read for every status so it can be logged; only a 200 keeps
                            // it as the payload.
                            var responseContent = await httpResponse.Content?.ReadAsStringAsync();
                            // Mapping: 200 gives 0, 503 gives 1026, 400 gives 1034, 404 gives
                            // 1043, 408 and 504 give 1042, and any other status, including other
                            // 2xx such as 201 or 204, gives 1045.
                            switch (httpResponse.StatusCode)
                            {
                                // The raw SOAP envelope is returned as the payload; ClaimProcessor
                                // unwraps it with EbXmlHelper.ParseResponseFromSoap before
                                // reporting it to ITS.
                                case HttpStatusCode.OK:
                                    ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Received HttpStatusCode.OK from the network. Network Endpoint: {networkEndPoint}, Response Content: {responseContent}");
                                    response.StatusCode = "0";
                                    response.PayloadResponse = responseContent;
                                    break;
                                case HttpStatusCode.ServiceUnavailable:
                                    response.StatusCode = "1026";
                                    // Each failure case logs twice: the Debug entry includes the
                                    // response body and the Error entry does not, so bodies appear
                                    // only when Debug logging is enabled.
                                    ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Cound not connect to the network when sending payload to network: {networkEndPoint}. Received Http Status Code: {httpResponse.StatusCode}, Returning Status Code: {response.StatusCode}. Response Content: {responseContent}");
                                    ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - Cound not connect to the network when sending payload to network: {networkEndPoint}. Returning Status Code: {response.StatusCode}.");
                                    break;
                                case HttpStatusCode.BadRequest:
                                    response.StatusCode = "1034";
                                    ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Received HttpStatusCode.BadRequest(400) when sending payload to network: {networkEndPoint}, Returning Status Code: {response.StatusCode}. Response Content: {responseContent}");
                                    ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - Received HttpStatusCode.BadRequest(400) when sending payload to network: {networkEndPoint}. Returning Status Code: {response.StatusCode}.");
                                    break;
                                case HttpStatusCode.NotFound:
                                    response.StatusCode = "1043";
                                    ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Received HttpStatusCode.NotFound(404) when sending payload to network: {networkEndPoint}, Returning Status Code: {response.StatusCode}. Response Content: {responseContent}");
                                    ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - Received HttpStatusCode.NotFound(404) when sending payload to network: {networkEndPoint}. Returning Status Code: {response.StatusCode}.");
                                    break;
                                case HttpStatusCode.RequestTimeout:
                                case HttpStatusCode.GatewayTimeout:
                                    response.StatusCode = "1042";
                                    ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Request timed out when sending payload to network: {networkEndPoint}. Received Http Status Code: {httpResponse.StatusCode}, Returning Status Code: {response.StatusCode}. Response Content: {responseContent}");
                                    ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - Request timed out when sending payload to network: {networkEndPoint}. Returning Status Code: {response.StatusCode}.");
                                    break;
                                default:
                                    response.StatusCode = "1045";
                                    ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Unknown response received when sending payload to network: {networkEndPoint}. Received Http Status Code: {httpResponse.StatusCode}, Returning Status Code: {response.StatusCode}. Response Content: {responseContent}");
                                    ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - Unknown response received when sending payload to network: {networkEndPoint}. Returning Status Code: {response.StatusCode}.");
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // ex starts at the outer exception and ends either on the TaskCanceledException
                // found or on the innermost exception, so the generic branch logs the deepest
                // cause's message while still passing the outer exception for its stack.
                Exception ex = e;
                TaskCanceledException taskCancelledException = null;
                // Walks the inner exceptions because HttpClient may wrap the cancellation that
                // signals its timeout.
                while (ex != null)
                {
                    if (ex is TaskCanceledException canceledException)
                    {
                        taskCancelledException = canceledException;
                        break;
                    }
                    if (ex.InnerException == null)
                        break;
                    ex = ex.InnerException;
                }

                if (taskCancelledException != null)
                {
                    // No caller token is passed to PostAsync, so a TimeoutException inside or an
                    // uncancelled token means HttpClient's own Timeout expired, mapped to 1042 like
                    // an HTTP timeout.
                    if (taskCancelledException.InnerException is TimeoutException || !taskCancelledException.CancellationToken.IsCancellationRequested)
                    {
                        ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - Request timed out when sending payload to network: {networkEndPoint}. Message: {taskCancelledException.Message}", e);
                        response.StatusCode = "1042";
                    }
                    else
                    {
                        // Reached when the exception's token reports cancellation and no
                        // TimeoutException is nested inside; it is mapped to 1045, the same code
                        // used for a disconnect.
                        ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - Task was cancelled without using the CancellationToken when sending payload to network: {networkEndPoint}. Message: {taskCancelledException.Message}", e);
                        response.StatusCode = "1045";
                    }
                }
                else
                {
                    // This branch also catches a handshake rejected by
                    // ServerCertificateCustomValidation and any exception from building the
                    // client, so all of these come back as 1045.
                    ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - Exception occurred when sending payload to network: {networkEndPoint}. Message: {ex.Message}", e);
                    response.StatusCode = "1045";
                }
            }
            // Every path above sets StatusCode, so callers never receive a null code;
            // PayloadResponse is filled only for a 200.
            return response;
        }
        /// <summary>
        /// Builds a client that presents only the given certificate, skips any proxy and uses
        /// NetworkEndpointTimeout seconds, default 60.
        /// </summary>
        private static HttpClient GetHttpClient(X509Certificate2 providerCertificate)
        {
            // Manual mode means only certificates added to ClientCertificates are offered; the
            // handler does not pick one from the OS store. ClaimProcessor reaches this only after
            // ValidateProviderCertificate confirmed a certificate with a private key.
            var handler = new HttpClientHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual
            };
            handler.ClientCertificates.Add(providerCertificate);
            // Assigning a callback replaces the default acceptance rule, so its return value alone
            // decides trust even when sslErrors reports chain errors.
            handler.ServerCertificateCustomValidationCallback = ServerCertificateCustomValidation;
            // Connections go directly to the endpoint even when a system proxy is configured.
            handler.UseProxy = false;

            var timeoutText = ICDConfigurationManager.GetValueFromSection("ICD", "NetworkEndpointTimeout");
            int configuredTimeout;
            // A missing or non-numeric timeout falls back to 60; zero or a negative value is
            // passed through to HttpClient.Timeout.
            if (timeoutText.IsNullOrWhiteSpace() || !int.TryParse(timeoutText, out configuredTimeout))
            {
                // Example: a blank value or "abc" gives 60 seconds and "30" gives 30. Zero or a
                // negative number gives a TimeSpan that the HttpClient Timeout setter rejects;
                // that exception is raised inside SendClaimToNetwork's try and the claim returns
                // 1045.
                configuredTimeout = 60;
                ZENLELIXLoggerManager.Logger.Debug($"NetworkEndpointTimeout value not set. Using {configuredTimeout} seconds as default value.");
            }

            // The client owns the handler it is given, so the using block in SendClaimToNetwork
            // disposes both together.
            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(configuredTimeout),
                DefaultRequestHeaders = { Accept = { new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml") } }
            };
        }

        /// <summary>
        /// Replaces the default server check: host mismatch or no certificate rejects, the issuer
        /// must be on the configured list, then the chain is checked per platform.
        /// </summary>
        private static bool ServerCertificateCustomValidation(HttpRequestMessage requestMessage, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslErrors)
        {
            // Runs during the TLS handshake; because each call builds a new client, every endpoint
            // attempt gets a new handshake and passes through this check.
            ZENLELIXLoggerManager.Logger.Debug("Received server certificate. Serial Number: " + certificate.SerialNumber + ", Issuer: " + certificate.Issuer + ", Thumbprint: " + certificate.Thumbprint);
            // Only the name-mismatch and not-available flags are fatal here;
            // RemoteCertificateChainErrors is ignored at this step because the platform validators
            // rebuild the chain themselves, so a server whose root is known only to the configured
            // store can still pass.
            if ((sslErrors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch | System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
            {
                ZENLELIXLoggerManager.Logger.Error($"Received server certificate does not match the requested host. SSL Policy Errors: {sslErrors}, Issuer: {certificate.Issuer}, Serial Number: {certificate.SerialNumber}, Thumbprint: {certificate.Thumbprint}. Rejecting connection.");
                // Returning false aborts the handshake; PostAsync then throws, and with no
                // cancellation in the exception chain SendClaimToNetwork returns 1045.
                return false;
            }
            // Exact, case-sensitive match after removing "CN=", and entries are not trimmed, so
            // "A, B" will not match issuer "B".
            if (!(ICDConfigurationManager.GetValueFromSection("Authentication", "ProviderCertIssuedBy") ?? "CanDentAssocCA").Split(',').ToList().Contains(certificate.Issuer.Replace("CN=", "")))
            {
                // For example, issuer "CN=X, O=Y" becomes "X, O=Y" once every "CN=" is removed,
                // which matches only a list entry written exactly that way.
                ZENLELIXLoggerManager.Logger.Error($"Issuer of received server certificate is not allowed. Issuer: {certificate.Issuer}, Serial Number: {certificate.SerialNumber}, Thumbprint: {certificate.Thumbprint}. Rejecting connection.");
                return false;
            }
            // Both validators receive the chain the runtime built for this handshake and may
            // change its policy before rebuilding it.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return ValidateServerCertOnNonWindows(certificate, chain);
            return ValidateServerCertOnWindows(certificate, chain);
        }

        internal static bool ValidateServerCertOnWindows(X509Certificate2 certificate, X509Chain chain)
        {
            // Verify passes only when the OS already trusts the chain; the fallback below accepts
            // a root known only to the configured store.
            var valid = certificate.Verify();
            if (!valid)
            {
                try
                {
                    // A root is found by comparing issuer and subject names as strings; its
                    // signature is not checked at this step.
                    X509Certificate2 rootCert = null;
                    foreach (X509ChainElement cert in chain.ChainElements)
                    {
                        // The last self-signed element wins if several appear.
                        if (cert.Certificate.Issuer == cert.Certificate.Subject)
                        {
                            rootCert = cert.Certificate;
                        }
                    }
                    if (rootCert == null)//Not able to find rootcert
                    {
                        ZENLELIXLoggerManager.Logger.Error("No Root cert found in the received X509Chain");
                        ZENLELIXLoggerManager.Logger.Error($"Received server certificate is not valid. Issuer: {certificate.Issuer}, Serial Number: {certificate.SerialNumber}, Thumbprint: {certificate.Thumbprint}. Rejecting connection.");
                        return false;
                    }
                    else if (CertificateUtils.GetServerCertificateByThumbprint(rootCert.Thumbprint) == null)//Not able to find rootcert with thumprint in certificate store
                    {
                        // CertificateUtils returns null both for an unknown thumbprint and for a
                        // store that was never created, so either case rejects the connection.
                        ZENLELIXLoggerManager.Logger.Error($"No Root cert found in Current User's Root Certificates with Thumbprint: {rootCert.Thumbprint}");
                        ZENLELIXLoggerManager.Logger.Error($"Received server certificate is not valid. Issuer: {certificate.Issuer}, Serial Number: {certificate.SerialNumber}, Thumbprint: {certificate.Thumbprint}. Rejecting connection.");
                        return false;
                    }
                    // Unknown CA is allowed because the root was already matched by thumbprint
                    // against the configured store.
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    // Build rebuilds the passed-in chain under the relaxed policy, so the
                    // ChainElements read below reflect this rebuild, and each element's status
                    // explains a failure.
                    valid = chain.Build(certificate);
                    if (!valid)
                    {
                        foreach (X509ChainElement cert in chain.ChainElements)
                        {
                            foreach (var chainStatus in cert.ChainElementStatus)
                                ZENLELIXLoggerManager.Logger.Error($"Chain error: Status: {chainStatus.Status}, Status Information: {chainStatus.StatusInformation}, Thumbprint: {cert.Certificate.Thumbprint}, Serial Number: {cert.Certificate.SerialNumber}");
                        }
                        ZENLELIXLoggerManager.Logger.Error($"Received server certificate is not valid. Issuer: {certificate.Issuer}, Serial Number: {certificate.SerialNumber}, Thumbprint: {certificate.Thumbprint}. Rejecting connection.");
                    }
                    return valid;
                }
                catch (Exception e)
                {
                    ZENLELIXLoggerManager.Logger.Error($"Exception occurred validating certificate against Chain. Message: {e.Message}", e);
                    // Any exception while inspecting or rebuilding the chain rejects the
                    // connection rather than escaping the handshake callback.
                    return false;
                }
            }
            else
            {
                ZENLELIXLoggerManager.Logger.Debug($"Received server certificate passed the validation. Issuer: {certificate.Issuer}, Serial Number: {certificate.SerialNumber}, Thumbprint: {certificate.Thumbprint}.");
            }
            // Reached directly only after Verify succeeded, so valid is true here.
            return valid;
        }

        /// <summary>
        /// Trusts a chain only when its self-signed root is in the keystore and the rebuilt chain
        /// ends at that same root.
        /// </summary>
        internal static bool ValidateServerCertOnNonWindows(X509Certificate2 certificate, X509Chain chain)
        {
            // Same root search as the Windows path: the last element whose issuer equals its
            // subject is kept.
            X509Certificate2 rootCert = null;
            foreach (X509ChainElement cert in chain.ChainElements)
            {
                if (cert.Certificate.Issuer == cert.Certificate.Subject)
                {
                    rootCert = cert.Certificate;
                }
            }
            if (rootCert == null)//Not able to find rootcert
            {
                ZENLELIXLoggerManager.Logger.Error("No Root cert found in the received X509Chain");
                return false;
            }
            else if (CertificateUtils.GetServerCertificateByThumbprint(rootCert.Thumbprint) == null)//Not able to find rootcert with thumprint in certificate store
            {
                ZENLELIXLoggerManager.Logger.Error($"No Root cert found in the KeyStore with Thumbprint: {rootCert.Thumbprint}");
                return false;
            }

            // Revocation checking is turned off on Linux only; other non-Windows platforms keep
            // the default mode.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            // Build reconstructs the chain from the server certificate under the policy set above;
            // when it fails, ChainStatus lists every problem found and each one is logged.
            var valid = chain.Build(certificate);
            if (!valid)
                foreach (var chainStatus in chain.ChainStatus)
                    ZENLELIXLoggerManager.Logger.Error($"Root cert Error: Status: {chainStatus.Status}, Status Information: {chainStatus.StatusInformation}");

            if (valid)
            {
                // AllowUnknownCertificateAuthority would accept any root, so the built root must
                // equal the keystore-matched root by thumbprint.
                var builtRoot = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                // Thumbprints are hexadecimal text, so case is ignored. If Build ends at a
                // different self-signed certificate than the one matched in the keystore, valid
                // becomes false.
                if (!string.Equals(builtRoot.Thumbprint, rootCert.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    ZENLELIXLoggerManager.Logger.Error($"Root of the built chain does not match the KeyStore root. Thumbprint: {builtRoot.Thumbprint}");
                    valid = false;
                }
            }

            // True only when the root was found in the keystore, Build succeeded and the built
            // root matches that keystore root.
            return valid;
        }
    }
}
