/*
 * Sends transaction payloads and exception reports to the ITS service, and token submissions to
 * RLI through RLITokenHelper, using client-certificate HTTPS. Failed items are written to a local
 * queue for a later retry. Live sends go through the public methods, which on failure hand the
 * serialized JSON to ITSFileManager tagged with a QueuedFileType. ProcessQueuedMessages later
 * reads those files and replays them through private overloads that look up a certificate
 * themselves. It deletes each file once it is sent, or once its retention window has passed. Every
 * ITS POST goes through SendToITS, which on a 200 response compares the returned hashes with
 * NCPLReader and ErrorCodeDetailsReader and refreshes them when they differ; a static semaphore
 * and per-instance timestamp and result throttle the NCPL refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ZENLELIX.Common;
using QuariVio.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALLALIX.Core.ICD.ITS
{
    public class ITSHelper
    {
        private readonly NCPLReader NCPLReader;
        private readonly ErrorCodeDetailsReader ErrorCodeDetailsReader;
        private readonly ITSFileManager ITSFileManager;
        private readonly RLITokenHelper RLITokenHelper;
        /// <summary>
        /// Static, so one permit is shared by every ITSHelper in the process; SendToITS only tries
        /// it with a zero wait and skips the NCPL download rather than blocking when another send
        /// holds it.
        /// </summary>
        private readonly static SemaphoreSlim Sync = new SemaphoreSlim(1,1);

        /// <summary>
        /// Time of the last NCPL download attempt, starting at today's midnight; together with
        /// LastGetNCPLResult it suppresses repeat downloads for NCPLDownloadRetryInterval minutes
        /// after a download that returned false.
        /// </summary>
        private DateTime LastGetNCPLCalledTimestamp = DateTime.Today;
        /// <summary>
        /// Result of the last NCPLReader.GetNCPL call; it starts false, and only a false value
        /// turns on the retry backoff.
        /// </summary>
        private bool LastGetNCPLResult;

        /// <summary>
        /// The two readers come from the caller and their JsonHash values are compared with every
        /// successful ITS response; the file manager and token helper are created per instance.
        /// </summary>
        public ITSHelper(NCPLReader ncplReader, ErrorCodeDetailsReader errorCodeDetailsReader)
        {
            NCPLReader = ncplReader;
            ErrorCodeDetailsReader = errorCodeDetailsReader;
            ITSFileManager = new ITSFileManager();
            RLITokenHelper = new RLITokenHelper();
        }

        /// <summary>
        /// Re-read from configuration on every access; entries are split on commas and not trimmed.
        /// </summary>
        private List<string> CertIssuerList => ICDConfigurationManager.GetValueFromSection("Authentication", "ProviderCertIssuedBy").Split(',').ToList();

        /// <summary>
        /// Callers cannot await this method; a payload that cannot be sent now ends up in the local
        /// queue and is retried later by ProcessQueuedMessages.
        /// </summary>
        public async void SendPayload(TransactionDetail transaction)
        {
            StoreException exception;
            string requestJson = transaction.GetStorePayload(out exception);
            // Only an empty payload together with a reported exception diverts to the exception
            // path; an empty payload with no exception still goes on to be queued or sent.
            if (String.IsNullOrWhiteSpace(requestJson) && exception != null)
            {
                SendException(exception);
                return;
            }

            // Without a certificate nothing is sent now; the payload is queued with its content
            // type, and on replay the certificate is looked up from the payload's provider and
            // office IDs.
            if (transaction.ProviderCertificate == null)
            {
                ZENLELIXLoggerManager.Logger.Error($"No certificate was found for Provider: {transaction.ProviderNumber}, Office: {transaction.OfficeNumber}. Unable to send payload to ITS.");
                ITSFileManager.WriteToQueue(requestJson, transaction.ITSContentType);

                return;
            }

            // A false SentToIts covers every failure inside SendToITS, including exceptions it
            // caught, so the payload is queued for replay.
            var sentToITSResult = await SendToITS(requestJson, transaction.ProviderCertificate, transaction.ITSContentType).ConfigureAwait(false);
            if (!sentToITSResult.SentToIts)
            {
                ITSFileManager.WriteToQueue(requestJson, transaction.ITSContentType);
            }
        }

#pragma warning disable 1573
        /// <summary>
        /// Builds a StoreException from the message, error code and optional exception, then
        /// follows the same send-or-queue path as the overload below.
        /// </summary>
        public void SendException(string exceptionMessage,
                                    string errorCode,
                                    Exception exception = null)
        {
            var storeException = StoreException.GenerateStoreException(exceptionMessage, errorCode, exception);
            SendException(storeException);
        }
#pragma warning restore 1573

        /// <summary>
        /// Serializes the report once and uses the same JSON text for both the send and the queued
        /// file, so a replay posts exactly what was first attempted.
        /// </summary>
        public async void SendException(StoreException storeException)
        {
            var requestJson = JsonConvert.SerializeObject(storeException, Formatting.Indented);

            SentToITSResult sentToITSResult = await SendException(requestJson).ConfigureAwait(false);
            // Failures are queued as QueuedFileType.Exception, which ProcessQueuedMessages replays
            // through SendException(string).
            if (sentToITSResult == null || !sentToITSResult.SentToIts) {
                ITSFileManager.WriteToQueue(requestJson, QueuedFileType.Exception);
            }
        }

        /// <summary>
        /// Replay path for queued claims and responses: the certificate is found by issuer list
        /// plus the payload's provider and office IDs, and the StorePayload is serialized again
        /// rather than posting the stored text.
        /// </summary>
        private async Task<SentToITSResult> SendPayload(StorePayload transaction, QueuedFileType itsContentType)
        {
            var certificate = CertificateUtils.GetCertificate(CertIssuerList, transaction.Payload.ProviderID, transaction.Payload.OfficeID);
            if (certificate == null)
            {
                ZENLELIXLoggerManager.Logger.Error($"No certificate was found for Provider: {transaction.Payload.ProviderID}, Office: {transaction.Payload.OfficeID}. Unable to send payload to ITS.");
                return new SentToITSResult { SentToIts = false };
            }

            string requestString = JsonConvert.SerializeObject(transaction, Formatting.Indented);
            return await SendToITS(requestString, certificate, itsContentType).ConfigureAwait(false);
        }

        /// <summary>
        /// Used for both live and queued exception reports; the certificate is chosen by issuer
        /// list alone, with no provider or office filter.
        /// </summary>
        private async Task<SentToITSResult> SendException(string requestJson)
        {

            var certificate = CertificateUtils.GetCertificate(CertIssuerList);
            if (certificate == null)
            {
                ZENLELIXLoggerManager.Logger.Error("No client certificate was found. Unable to send exception to ITS.");
                return new SentToITSResult { SentToIts = false };
            }

            return await SendToITS(requestJson, certificate, QueuedFileType.Exception).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the caller's provider certificate; on failure the request is queued as RLIDetail
        /// and the failed result is still returned, so the caller sees the outcome.
        /// </summary>
        public async Task<SentToRLIResult> SubmitTokens(SubmitTokenRequest submitTokenRequest, X509Certificate2 providerCertificate)
        {
            var sentToRLIResult = await RLITokenHelper.SubmitTokens(submitTokenRequest, providerCertificate).ConfigureAwait(false);
            if (!sentToRLIResult.SentToRli)
            {
                string requestJson = JsonConvert.SerializeObject(submitTokenRequest, Formatting.Indented);
                ITSFileManager.WriteToQueue(requestJson, QueuedFileType.RLIDetail);
            }
            return sentToRLIResult;
        }

        /// <summary>
        /// Replay path for queued RLIDetail files: passes the stored JSON text straight to
        /// RLITokenHelper with a certificate picked by issuer list alone.
        /// </summary>
        private async Task<SentToRLIResult> SubmitTokens(string requestJson)
        {
            var certificate = CertificateUtils.GetCertificate(CertIssuerList);
            if (certificate == null)
            {
                ZENLELIXLoggerManager.Logger.Error("No client certificate was found. Unable to submit tokens to RLI.");
                return new SentToRLIResult { SentToRli = false };
            }

            return await RLITokenHelper.SubmitTokens(requestJson, certificate).ConfigureAwait(false);
        }

        /// <summary>
        /// Retries every queued file once per call, in the order GetQueuedFiles returns them,
        /// awaiting each send before starting the next.
        /// </summary>
        public async void ProcessQueuedMessages()
        {
            // A missing or non-numeric setting falls back to the default; the values are applied
            // as minutes below.
            if (!Int32.TryParse(ICDConfigurationManager.GetValueFromSection("ICD", "ExceptionQueueExpiry"), out int exceptionQueueDays))
            {
                exceptionQueueDays = 1440; //set a default value
            }

            // Default 20160 minutes, which is 14 days, for claims and responses.
            if (!Int32.TryParse(ICDConfigurationManager.GetValueFromSection("ICD", "ClaimQueueExpiry"), out int claimQueueDays))
            {
                claimQueueDays = 20160; //set a default value
            }

            // RLI files default to the same 14-day window.
            if (!Int32.TryParse(ICDConfigurationManager.GetValueFromSection("ICD", "RLIQueueExpiry"), out int rliQueueDays))
            {
                rliQueueDays = 20160; //set a default value
            }

            // Cutoff is now minus the window; with the default 1440 a report stamped more than 24
            // hours ago has passed its window. Reports and payloads are stamped in UTC.
            DateTime exceptionQueueExpiry = DateTime.UtcNow.AddMinutes(-exceptionQueueDays);
            DateTime claimQueueExpiry = DateTime.UtcNow.AddMinutes(-claimQueueDays);
            // The RLI cutoff is compared with the queued file's Created value rather than with a
            // timestamp inside the content.
            DateTime rliQueueExpiry = DateTime.Now.AddMinutes(-rliQueueDays);

            bool fileSent = false;
            var queueFiles = ITSFileManager.GetQueuedFiles();
            foreach (var queuedFile in queueFiles)
            {
                bool retentionWindowPassed = false;
                // Reset for each file so that a success on one file never causes the next one to
                // be deleted.
                fileSent = false;
                ZENLELIXLoggerManager.Logger.Info($"Queued file: {queuedFile.FilePath} is being sent to ITS.");
                // The full stored content is logged at debug level.
                ZENLELIXLoggerManager.Logger.Debug($"Queued file: {queuedFile.FilePath}, FileContent: {queuedFile.FileContent}");
                SentToITSResult sentToITSResult;
                // Claims and responses share one stored format; the content type is passed on only
                // so that SendToITS posts them to api/StorePayload.
                if (queuedFile.ITSContentType == QueuedFileType.Claim || queuedFile.ITSContentType == QueuedFileType.Response)
                {
                    try
                    {
                        var storePayload = JsonConvert.DeserializeObject<StorePayload>(queuedFile.FileContent);
                        // A timestamp in any other format throws here, before the send, so the
                        // file is neither sent nor marked expired and stays queued.
                        retentionWindowPassed = (DateTime.ParseExact(storePayload.Payload.Timestamp, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) < claimQueueExpiry);
                        sentToITSResult = await SendPayload(storePayload, queuedFile.ITSContentType).ConfigureAwait(false);
                        fileSent = sentToITSResult.SentToIts;
                    }
                    catch (Exception e)
                    {
                        ZENLELIXLoggerManager.Logger.Error($"Exception occurred when sending queued file: {queuedFile} to ITS. Message: {e.Message}", e);
                    }
                }
                else if (queuedFile.ITSContentType == QueuedFileType.Exception)
                {
                    try
                    {
                        var storeException = JsonConvert.DeserializeObject<StoreException>(queuedFile.FileContent);
                        // The same exact-format rule applies to exception reports, compared
                        // against the exception window.
                        retentionWindowPassed = (DateTime.ParseExact(storeException.Exception.Timestamp, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) < exceptionQueueExpiry);
                        // The stored text is resent unchanged; the deserialized object is used
                        // only for its timestamp.
                        sentToITSResult = await SendException(queuedFile.FileContent).ConfigureAwait(false);
                        fileSent = sentToITSResult.SentToIts;
                    }
                    catch (Exception e)
                    {
                        ZENLELIXLoggerManager.Logger.Error($"Exception occurred when sending queued file: {queuedFile} to ITS. Message: {e.Message}", e);
                    }
                }
                else if (queuedFile.ITSContentType == QueuedFileType.RLIDetail)
                {
                    try
                    {
                        // Age for RLI files comes from the file's Created value, so unlike the
                        // other types no content parsing can fail before the send.
                        retentionWindowPassed = (queuedFile.Created < (rliQueueExpiry));
                        var sentToRLIResult = await SubmitTokens(queuedFile.FileContent).ConfigureAwait(false);
                        fileSent = sentToRLIResult.SentToRli;
                    }
                    catch (Exception e)
                    {
                        ZENLELIXLoggerManager.Logger.Error($"Exception occurred when sending queued file: {queuedFile} to RLI. Message: {e.Message}", e);
                    }
                }
                else
                {
                    // An unknown type is logged and the loop moves on to the next file without
                    // sending.
                    ZENLELIXLoggerManager.Logger.Error($"Invalid ITSContentType: {queuedFile.ITSContentType} received");
                    if (retentionWindowPassed)
                    {
                        ZENLELIXLoggerManager.Logger.Info($"Queued file: {queuedFile.FilePath} has passed the retention window. Deleting the file now.");
                        FileActions.DeleteFile(queuedFile.FilePath);
                    }
                    continue;
                }

                // A successful send deletes the file; a failed delete is only logged and leaves
                // the file in place.
                if (fileSent)
                {
                    var deletionResult = FileActions.DeleteFile(queuedFile.FilePath);
                    if (deletionResult)
                    {
                        ZENLELIXLoggerManager.Logger.Info($"Queued file: {queuedFile.FilePath} was sent successfully. File deleted.");
                    }
                    else
                    {
                        ZENLELIXLoggerManager.Logger.Info($"Queued file: {queuedFile.FilePath} was sent successfully. File failed to be deleted.");
                    }
                }
                else
                {
                    ZENLELIXLoggerManager.Logger.Info($"Queued file: {queuedFile.FilePath} failed to be sent.");
                    // Failed files stay queued until their window has passed and are then deleted
                    // unsent; for example, a claim stamped 15 days ago that fails again under the
                    // 14-day default is removed.
                    if (retentionWindowPassed)
                    {
                        ZENLELIXLoggerManager.Logger.Info($"Queued file: {queuedFile.FilePath} has passed the retention window. Deleting the file now.");
                        FileActions.DeleteFile(queuedFile.FilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Single POST routine behind every ITS send: builds a one-off HttpClient with the client
        /// certificate and turns every outcome, including caught exceptions, into a
        /// SentToITSResult.
        /// </summary>
        private async Task<SentToITSResult> SendToITS(string jsonRequest, X509Certificate2 certificate, QueuedFileType itsContentType)
        {
            // The defaults describe failure; only a 200 response that gets through the hash checks
            // sets SentToIts, and any earlier return keeps InternalServerError unless a status was
            // already received.
            var result = new SentToITSResult
            {
                HttpStatusCode = HttpStatusCode.InternalServerError,
                ResponseFromIts = String.Empty,
                SentToIts = false
            };

            try
            {
                string baseUrl = ICDConfigurationManager.GetValueFromSection("ICD", "ITSBaseUrl");
                if (String.IsNullOrWhiteSpace(baseUrl))
                {
                    ZENLELIXLoggerManager.Logger.Error($"ITS URL not found in ini. Cannot send {itsContentType} to ITS. ");
                    return result;
                }

                using (var handler = new HttpClientHandler())
                {
                    handler.ClientCertificates.Add(certificate);
                    // Connects directly, bypassing any system proxy.
                    handler.UseProxy = false;
                    using (var httpClient = new HttpClient(handler))
                    {
                        // The value is in milliseconds, default 60000; a non-numeric value makes
                        // double.Parse throw, and the outer catch turns that into a failed send.
                        string clientTimeout = ICDConfigurationManager.GetValueFromSection("ICD", "ITSTimeout");
                        if (String.IsNullOrWhiteSpace(clientTimeout))
                        {
                            clientTimeout = "60000"; // a Client timeout value of 1min is defined as the default
                            ZENLELIXLoggerManager.Logger.Info("Client timeout value not set. Using default value: " + clientTimeout);
                        }

                        CertificateDetail details = CertificateHelper.GetCertificateDetails(certificate);
                        // Certificate details are appended only to the logged text; the body
                        // posted below is jsonRequest alone.
                        string sentJson = String.Format("{0}{1}{2}", jsonRequest, Environment.NewLine, details);
                        ZENLELIXLoggerManager.Logger.Debug($"Sending {itsContentType} to ITS.{Environment.NewLine}Request: {sentJson}");

                        httpClient.DefaultRequestHeaders.Accept.Add(
                            new MediaTypeWithQualityHeaderValue("application/json"));
                        httpClient.BaseAddress = new Uri(baseUrl);
                        httpClient.Timeout = TimeSpan.FromMilliseconds(double.Parse(clientTimeout));

                        // Only Claim and Response go to api/StorePayload; every other type goes to
                        // api/StoreException.
                        string requestUri = ((itsContentType == QueuedFileType.Claim) || (itsContentType == QueuedFileType.Response)) ? "api/StorePayload" : "api/StoreException";
                        using (var httpContent = new StringContent(jsonRequest, System.Text.Encoding.UTF8, "application/json"))
                        {
                            using (var httpResponse = await httpClient.PostAsync($"{requestUri}", httpContent).ConfigureAwait(false))
                            {
                                var statusCode = httpResponse.StatusCode;
                                result.HttpStatusCode = statusCode;
                                if (httpResponse.Content != null)
                                {
                                    var content = await httpResponse.Content?.ReadAsStringAsync();
                                    result.ResponseFromIts = content;
                                    // Stays 0 when the response has no n-cpl_backup_id field.
                                    int ncplBackupId = 0;
                                    if (statusCode == HttpStatusCode.OK)
                                    {
                                        ZENLELIXLoggerManager.Logger.Debug($"{itsContentType} sent to ITS successfully.{Environment.NewLine}Response: {content}");
                                        ZENLELIXLoggerManager.Logger.Info($"The {itsContentType} was sent to the ITS successfully.");
                                        // If this parsing or the hash lookups throw, the outer
                                        // catch leaves SentToIts false even though ITS answered
                                        // 200, so callers queue the item.
                                        JObject json = JObject.Parse(content);
                                        var ncplHash = json.SelectToken("n-cpl_hash").Value<string>();
                                        var errorCodeDetailsHash = json.SelectToken("errorCodeDetails_hash").Value<string>();
                                        if (json.SelectToken("n-cpl_backup_id") != null)
                                        {
                                            ncplBackupId = json.SelectToken("n-cpl_backup_id").Value<int>();
                                        }

                                        // Hashes are compared trimmed and case-insensitively, so
                                        // "AB12 " matches "ab12", and two nulls also count as
                                        // equal.
                                        if (!String.Equals(ncplHash?.Trim(), NCPLReader.JsonHash?.Trim(), StringComparison.OrdinalIgnoreCase))
                                        {
                                            // A zero timeout tries the shared lock and returns at
                                            // once, so a send never waits behind a download
                                            // another send has started.
                                            bool lockAcquired = await Sync.WaitAsync(0).ConfigureAwait(false);
                                            if (!lockAcquired)
                                            {
                                                ZENLELIXLoggerManager.Logger.Debug("A GetNCPL is in progress by another thread, therefore not calling GetNCPL.");
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    int ncplRetryInterval = ICDConfigurationManager.GetValueOrDefault("ICD", "NCPLDownloadRetryInterval", 5);
                                                    // Backoff applies only after a download returned
                                                    // false: with the default 5, a failure at 10:00
                                                    // suppresses further attempts until 10:05, while
                                                    // after a success the next mismatch downloads at
                                                    // once.
                                                    if (DateTime.Now < LastGetNCPLCalledTimestamp.AddMinutes(ncplRetryInterval) && LastGetNCPLResult == false)
                                                    {
                                                        ZENLELIXLoggerManager.Logger.Debug($"Last GetNCPL was called at: {LastGetNCPLCalledTimestamp} and there was no new NCPLHash received, therefore not calling GetNCPL.");
                                                    }
                                                    else
                                                    {
                                                        ZENLELIXLoggerManager.Logger.Info($"NCPL hash value is different. ITS NCPL Hash: {ncplHash?.ToLower().Trim()} Current NCPL Hash: {NCPLReader.JsonHash?.ToLower().Trim()} Getting new NCPL file, NCPLBackupId: {ncplBackupId}.");
                                                        // The download is awaited while the lock is held, so
                                                        // this send's result is not returned until it
                                                        // finishes.
                                                        var ncplReadResult = await NCPLReader.GetNCPL(ncplBackupId).ConfigureAwait(false);
                                                        LastGetNCPLResult = ncplReadResult;
                                                        // Recorded only when GetNCPL returns; if it throws,
                                                        // the timestamp and result keep their previous
                                                        // values.
                                                        LastGetNCPLCalledTimestamp = DateTime.Now;
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    ZENLELIXLoggerManager.Logger.Error($"Exception occurred getting new NCPL. Message: {e.Message}", e);
                                                }
                                                finally
                                                {
                                                    // Released only in the branch that acquired the
                                                    // lock, so the permit count stays at one.
                                                    Sync.Release();
                                                }
                                            }

                                        }

                                        // Unlike the list hash above, this has no lock or backoff;
                                        // every mismatch forces another download.
                                        if (!String.Equals(errorCodeDetailsHash?.Trim(), ErrorCodeDetailsReader.JsonHash?.Trim(), StringComparison.OrdinalIgnoreCase))
                                        {
                                            ZENLELIXLoggerManager.Logger.Info($"ErrorCodeDetails hash value is different. ITS ErrorCodeDetails Hash: {errorCodeDetailsHash?.ToLower().Trim()} Current ErrorCodeDetails Hash: {ErrorCodeDetailsReader.JsonHash?.ToLower().Trim()} Getting new ErrorCodeDetails file.");
                                            ErrorCodeDetailsReader.GetErrorCodeDetails(forceDownload: true);
                                        }

                                        // Only a 200 response with a readable body that passed
                                        // both hash checks reaches this point.
                                        result.SentToIts = true;
                                        return result;
                                    }
                                    ZENLELIXLoggerManager.Logger.Debug($"Received {statusCode} when sending {itsContentType} to ITS{Environment.NewLine}Response: {content}");
                                    // A 403 is logged as a certificate rejection but returns the
                                    // same failed result as any other status, so callers queue it
                                    // the same way.
                                    if (statusCode == HttpStatusCode.Forbidden)
                                    {
                                        ZENLELIXLoggerManager.Logger.Error($"Failed sending {itsContentType} to the ITS. ITS rejected client certificate(returned HTTP 403)");
                                        return result;
                                    }

                                    ZENLELIXLoggerManager.Logger.Error($"Failed sending {itsContentType} to the ITS. Received: {statusCode}");
                                    return result;
                                }
                                // Reached when the response has no content object; the received
                                // status is kept in the result.
                                ZENLELIXLoggerManager.Logger.Error($"Failed sending {itsContentType} to the ITS. Response Status Code: {statusCode}");
                                return result;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred when sending {itsContentType} to the ITS. Message: {e.Message}", e);
            }

            return result;
        }

        /// <summary>
        /// Static, needs no client certificate or instance state; returns 0 when the URL is unset,
        /// the call throws, the status is not 200, or the body lacks n-cpl_backup_id.
        /// </summary>
        public static async Task<int> GetNCPLBackupId()
        {
            int ncplBackupId = 0;
            try
            {
                string baseUrl = ICDConfigurationManager.GetValueFromSection("ICD", "ITSBaseUrl");
                if (String.IsNullOrWhiteSpace(baseUrl))
                {
                    ZENLELIXLoggerManager.Logger.Error("ITS URL not found in ini. Cannot get NCPL BackupId frpm ITS. ");
                    return ncplBackupId;
                }

                using (var httpClient = new HttpClient())
                {
                    string clientTimeout = ICDConfigurationManager.GetValueFromSection("ICD", "ITSTimeout");
                    if (String.IsNullOrWhiteSpace(clientTimeout))
                    {
                        clientTimeout = "60000"; // a Client timeout value of 1min is defined as the default
                        ZENLELIXLoggerManager.Logger.Info("Client timeout value not set. Using default value: " + clientTimeout);
                    }

                    ZENLELIXLoggerManager.Logger.Debug($"Sending GetNCPLBackupId request to ITS.");
                    httpClient.DefaultRequestHeaders.Accept.Add(
                        new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.BaseAddress = new Uri(baseUrl);
                    // Same millisecond timeout rule as SendToITS; a non-numeric value throws, and
                    // the catch below makes the method return 0.
                    httpClient.Timeout = TimeSpan.FromMilliseconds(double.Parse(clientTimeout));

                    string requestUri = "api/GetNCPLBackupId";
                    using (var httpResponse = await httpClient.GetAsync($"{requestUri}").ConfigureAwait(false))
                    {
                        var statusCode = httpResponse.StatusCode;

                        if (httpResponse.Content != null)
                        {
                            var content = await httpResponse.Content?.ReadAsStringAsync();
                            if (statusCode == HttpStatusCode.OK)
                            {
                                ZENLELIXLoggerManager.Logger.Debug($"GetNCPLBackupId response received from ITS successfully.{Environment.NewLine}Response: {content}");
                                JObject json = JObject.Parse(content);
                                if (json.SelectToken("n-cpl_backup_id") != null)
                                {
                                    ncplBackupId = json.SelectToken("n-cpl_backup_id").Value<int>();
                                }
                            }
                            else
                            {
                                ZENLELIXLoggerManager.Logger.Debug($"Received {statusCode} when calling GetNCPLBackupId in ITS.{Environment.NewLine}Response: {content}");
                                ZENLELIXLoggerManager.Logger.Error($"Failed getting NCPL BackupId from the ITS. Received: {statusCode}");
                            }
                            return ncplBackupId;
                        }
                        ZENLELIXLoggerManager.Logger.Error($"Failed getting NCPL BackupId from the ITS. Response Status Code: {statusCode}");
                    }
                }
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred getting NCPL BackupId from the ITS. Message: {e.Message}", e);
            }

            return ncplBackupId;
        }
    }
}
