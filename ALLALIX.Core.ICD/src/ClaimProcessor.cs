/*
 * Routes one claim transaction through a fixed sequence. It resolves the destination network,
 * reports the payload and any RLI tokens to the ITS, and checks a restriction list. It then either
 * hands the claim to CCDWS or posts it over SOAP to the network's endpoints. ProcessInput runs
 * these steps in order and returns the first non-null WebStatus, whose string code GetErrorMessage
 * turns into text. A static timer shared by all instances retries queued ITS messages; the first
 * constructor creates it, and Dispose on any instance tears it down.
 */
using ALLALIX.Core.ICD.ITS;

using CDAnetMessage;
using ZENLELIX.Common;
using QuariVio.Common;
using ITRANS.RLIToken;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System;

namespace ALLALIX.Core.ICD
{
    public class ClaimProcessor: IClaimProcessor, IDisposable
    {
        /// <summary>
        /// Static, so each new instance overwrites it for all others; rejections built in
        /// HandleRestrictions use whichever value was set last.
        /// </summary>
        public static string InstallationId;
        public readonly ITSHelper ITSHelper;
        /// <summary>
        /// Read as minutes, because the timer interval is this value times 60,000; the default of
        /// 30 gives 1,800,000 ms.
        /// </summary>
        private static int ITSRetryInterval;
        private static Timer ITSQueueTimer;
        public readonly NCPLReader NCPLReader;
        public readonly ErrorCodeDetailsReader ErrorCodeDetailsReader;
        /// <summary>
        /// Serializes creating and stopping the shared timer, so concurrent constructors or Dispose
        /// calls cannot build two timers.
        /// </summary>
        private static object ITSQueueTimerLock = new object();
        private readonly EbXmlHelper EbXmlHelper;
        private readonly Cache Cache;
        private readonly CCDWSHelper CCDWSHelper;

        public ClaimProcessor(string installationId)
        {
            InstallationId = installationId;
            NCPLReader = new NCPLReader(installationId, true);
            ErrorCodeDetailsReader = new ErrorCodeDetailsReader(true);
            ITSHelper = new ITSHelper(NCPLReader, ErrorCodeDetailsReader);
            Cache = new Cache(ITSHelper);
            // A non-numeric config value makes int.Parse throw, and the constructor fails.
            ITSRetryInterval = int.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "ITSRetryInterval") ?? "30");
            EbXmlHelper = new EbXmlHelper(InstallationId, ITSHelper);
            CCDWSHelper = new CCDWSHelper();
            lock (ITSQueueTimerLock)
            {
                // Only the first instance creates the timer, and the handler attached is that
                // instance's OnTimedEvent, so scheduled retries use its ITSHelper.
                if (ITSQueueTimer == null)
                {
                    ITSQueueTimer = new Timer(ITSRetryInterval * 60 * 1000);
                    ITSQueueTimer.Elapsed += OnTimedEvent;
                    ITSQueueTimer.Start();
                }
            }

            // Runs one queue pass right away on the thread pool instead of waiting a full
            // interval; it is not awaited, so the constructor can return before it finishes.
            Task.Run(() =>
            {
                OnTimedEvent(null, null);
            });
        }

        /// <summary>
        /// Catches everything, so a failed pass is only logged and the next tick tries the queue
        /// again.
        /// </summary>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                ITSHelper.ProcessQueuedMessages();
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error("Exception occurred when processing queued ITS files. Message: " + ex.Message, ex);
            }
        }

        public void Dispose()
        {
            Cache.DisposeRestrictionList();
            // Stops the shared static timer, so disposing any one instance halts queued retries
            // for all instances; the next instance built creates it again.
            lock (ITSQueueTimerLock)
            {
                ITSQueueTimer?.Stop();
                ITSQueueTimer?.Dispose();
                ITSQueueTimer = null;
            }
        }

        public async Task<WebStatus> ProcessInput(TransactionDetail transaction)
        {
            // The network lookup runs first for every transaction, CCDWS ones included; a 3003
            // here returns before anything reaches the ITS.
            WebStatus status = SetNetwork(transaction);
            if (status != null)
                return status;
            if (!transaction.CCDWSDestinatedTransaction)
            {
                try
                {
                    var cdaMessage = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(transaction.OriginalPayload);
                    // Only transaction code "01" gets RLI tokens. Any failure while building them
                    // is logged at debug level and does not stop the claim.
                    if (cdaMessage.TransactionCode == "01")
                    {
                        var primaryToken = TokenGenerator.GetPrimaryToken(cdaMessage);
                        var subscriberIdToken = TokenGenerator.GetSubscriberIdToken(cdaMessage);
                        var subscriberAddressToken = TokenGenerator.GetSubscriberAddressToken(cdaMessage);
                        var submitTokenRequest = new SubmitTokenRequest()
                        {
                            PrimaryToken = primaryToken,
                            SubscriberIdToken = subscriberIdToken,
                            SubscriberAddressToken = subscriberAddressToken,
                            TransactionId = transaction.TransactionId
                        };
                        // Fire and forget
                        ITSHelper.SubmitTokens(submitTokenRequest, transaction.ProviderCertificate);
                    }
                }
                catch (Exception)
                {
                    ZENLELIXLoggerManager.Logger.Debug(transaction.ConversationId + " - Unable to generate RLI Token");
                }
            }

            // The original payload goes to the ITS before the restriction check, so a claim
            // rejected next has already been reported alongside its rejection.
            if (!transaction.CCDWSDestinatedTransaction)
                ITSHelper.SendPayload(transaction);
            
            var restrictionStatus = HandleRestrictions(transaction);
            if (restrictionStatus != null)
                return restrictionStatus;
            if (transaction.CCDWSDestinatedTransaction)
            {
                // UseCCDWSAPI defaults to false, so without that setting CCDWS claims are written
                // to the folder instead of posted to the API.
                if (ICDConfigurationManager.GetValueOrDefault("ICD", "UseCCDWSAPI", false))
                    return await CCDWSHelper.SendClaimToCCDWSAPI(transaction).ConfigureAwait(false);
                return CCDWSHelper.SendClaimToCCDWSFolder(transaction);
            }
            ZENLELIXLoggerManager.Logger.Debug(transaction.ConversationId + " - Processing Transaction, Carrier: " + transaction.Carrier);
            // The provider certificate is checked only on the network path; CCDWS claims have
            // already returned above.
            var certificateStatus = ValidateProviderCertificate(transaction);
            if (certificateStatus != null)
                return certificateStatus;
            return await SendClaimToNetwork(transaction).ConfigureAwait(false);
        }

        private WebStatus HandleRestrictions(TransactionDetail transaction)
        {
            ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Checking Restriction List for Transaction, Carrier: {transaction.Carrier}");
            // A non-null cached response means the claim is restricted, and that response is
            // returned in place of a network reply.
            var cachedResponse = transaction.CCDWSDestinatedTransaction ? Cache.HandleRestrictedListResultForCCDWS(transaction.ModifiedPayload) : Cache.HandleRestrictedListResult(transaction.ModifiedPayload);
            if (cachedResponse != null)
            {
                ZENLELIXLoggerManager.Logger.Info($"{transaction.ConversationId} - Claim was rejected due to Restriction List.");
                if (!transaction.CCDWSDestinatedTransaction)
                {
                    // The rejection is reported to the ITS as its own transaction, carrying the
                    // original transaction id, network and transmission method; CCDWS claims skip
                    // this.
                    var rejectTransaction = new TransactionDetail(cachedResponse, InstallationId, ITSHelper) { TransmissionMethod = transaction.TransmissionMethod, Network = transaction.Network };
                    rejectTransaction.SetTransactionId(transaction.TransactionId);
                    ITSHelper.SendPayload(rejectTransaction);
                }
                // Status "0" with RestrictionFailed set means the caller sees success while the
                // rejection travels in PayloadResponse.
                return new WebStatus
                {
                    StatusCode = "0",
                    SequenceNumber = transaction.OfficeSequenceNumber,
                    PayloadResponse = cachedResponse,
                    RestrictionFailed = true
                };
            }
            return null;
        }

        private WebStatus ValidateProviderCertificate(TransactionDetail transaction)
        {
            // A certificate without an accessible private key is treated the same as no
            // certificate and yields status 3006.
            if (transaction.ProviderCertificate == null || !transaction.ProviderCertificate.HasPrivateKey)
            {
                ZENLELIXLoggerManager.Logger.Warn($"{transaction.ConversationId} - No valid provider certificate was found.");
                return new WebStatus
                {
                    StatusCode = "3006",
                    SequenceNumber = transaction.OfficeSequenceNumber
                };
            }
            ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Found provider certificate with serial number: {transaction.ProviderCertificate.SerialNumber}");

            return null;
        }

        private WebStatus SetNetwork(TransactionDetail transaction)
        {
            WebStatus status = null;
            // Version 2 outstanding-transaction requests skip the NCPL carrier lookup and get the
            // fixed network V2ROT. SetNetworkEndpoints then reads endpoints from a config section
            // of that name.
            if (transaction.CdaMsg is CDAnetMessage.Version2.RequestForOutstandingTransactions)
                transaction.Network = "V2ROT";
            else
                status = SetNetworkViaNCPL(transaction);
            return status;
        }
        private WebStatus SetNetworkViaNCPL(TransactionDetail transaction)
        {
            // One 3003 status is built up front and returned for each of the three failures below;
            // success returns null.
            var status = new WebStatus { StatusCode = "3003", SequenceNumber = transaction.OfficeSequenceNumber };
            var carriers = NCPLReader.NCPLFileDetail.carriers;
            if (carriers == null || carriers.Count() == 0)
            {
                ZENLELIXLoggerManager.Logger.Error("No carrier list available. Possible NCPLRead error, Returning a response with Code 3003");
                return status;
            }

            // Matches the bin to transaction.Carrier by exact string equality; if bins repeat, the
            // first match wins.
            var carrier = carriers.FirstOrDefault(c => c.bin == transaction.Carrier);
            if (carrier == null)
            {
                ZENLELIXLoggerManager.Logger.Error("No matching carrier found: " + transaction.Carrier + " from the NCPL file.");
                return status;
            }
            transaction.Network = NCPLReader.GetNetwork(carrier.network);
            if (string.IsNullOrWhiteSpace(transaction.Network))
            {
                ZENLELIXLoggerManager.Logger.Error("Network is empty for Carrier: " + transaction.Carrier + " from the NCPL file, Returning a response with Code 3003");
                return status;
            }

            return null;
        }
        private WebStatus SetNetworkEndpoints(TransactionDetail transaction)
        {
            var status = new WebStatus { StatusCode = "3001", SequenceNumber = transaction.OfficeSequenceNumber };
            // The network name doubles as the config section name, so each network needs its own
            // Endpoints entry.
            var networkEndpoints = ICDConfigurationManager.GetValueFromSection(transaction.Network, "Endpoints");
            if (networkEndpoints.IsNullOrWhiteSpace())
            {
                ZENLELIXLoggerManager.Logger.Error("No network endpoints found for Network: " + transaction.Network + " in ICD.ini file, Returning a response with Code 3001");
                return status;
            }
            ZENLELIXLoggerManager.Logger.Debug("Network endpoints found in ICD.ini file for Network: " + transaction.Network + ", NetworkEndPoints: " + networkEndpoints);
            // Empty entries are dropped, so "a,,b" gives two endpoints. A value of "," passes the
            // blank check above but yields none, so 3001 is returned below.
            transaction.NetworkEndPoints = networkEndpoints.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!transaction.NetworkEndPoints.Any())
            {
                ZENLELIXLoggerManager.Logger.Warn("No network endpoints can be determined for carrier: " + transaction.Carrier + ", returning 3001 status code.");
                return status;
            }
            return null;
        }
        private async Task<WebStatus> SendClaimToNetwork(TransactionDetail transaction)
        {
            try
            {
                var networkEndpointStatus = SetNetworkEndpoints(transaction);
                if (networkEndpointStatus != null)
                    return networkEndpointStatus;
                var networkResponses = new List<WebStatus>();
                // Endpoints are tried one at a time in config order, and the first to return "0"
                // ends the loop.
                foreach (var networkEndPoint in transaction.NetworkEndPoints)
                {
                    var soapRequest = EbXmlHelper.WrapRequestInSoap(transaction, networkEndPoint);

                    WebStatus networkResponse = await ClaimSender.SendClaimToNetwork(transaction, soapRequest, networkEndPoint).ConfigureAwait(false);

                    // On success the SOAP reply is unwrapped, the caller gets the inner payload,
                    // and the response is reported to the ITS under the request's transaction id.
                    if (networkResponse.StatusCode == "0")
                    {
                        var responseDetails = EbXmlHelper.ParseResponseFromSoap(networkResponse.PayloadResponse);
                        networkResponse.PayloadResponse = responseDetails.ModifiedPayload;
                        responseDetails.Network = transaction.Network;
                        responseDetails.TransmissionMethod = transaction.TransmissionMethod;
                        responseDetails.SetTransactionId(transaction.TransactionId);
                        ITSHelper.SendPayload(responseDetails);
                        return networkResponse;
                    }
                    networkResponses.Add(networkResponse);
                }

                // If endpoints A and B fail with 1042 and then 1026, the caller gets B's 1026. The
                // empty case returns 1045, but SetNetworkEndpoints already returns 3001 when no
                // endpoints exist.
                return !networkResponses.Any()
                       ? new WebStatus() { StatusCode = "1045", SequenceNumber = transaction.OfficeSequenceNumber }
                       : networkResponses.Last();
            }
            catch (Exception e)
            {
                // Any exception, even one after a successful send, is logged with the conversation
                // id and becomes 1045.
                ZENLELIXLoggerManager.Logger.Error(transaction.ConversationId + " - An exception occurred in SendClaimToNetwork method. Message: " + e.Message + ", returning 1045 status code.", e);
                return new WebStatus() { StatusCode = "1045", SequenceNumber = transaction.OfficeSequenceNumber };
            }
        }

        public static string GetErrorMessage(string statusCode)
        {
            // Covers every code this class returns (0, 1045, 3001, 3003, 3006); 3004 and 3005
            // share one text.
            switch (statusCode)
            {
                case "3000":
                    return "Cannot access ICD CDAnet payload folder";

                case "3001":
                    return "Network endpoints can not be determined";

                case "3002":
                    return "Invalid transaction type";

                case "3003":
                    return "Unknown carrier ID";

                case "3004":
                case "3005":
                    return "Not used";

                case "3006":
                    return "The ICD was unable to find a valid client certificate when sending to the ITS.";

                case "3007":
                    return "Error occurred during de-identification.";

                case "3008":
                    return "Unable to connect to ITS.";

                case "3009":
                    return "ITS rejected client certificate.";

                case "3010":
                    return "No CDA Digital IDs found.";

                case "3011":
                    return "CCDWS not reachable (returned HTTP 503).";

                case "0":
                    return "Success";

                case "1001":
                    return "General error";

                case "1026":
                    return "No answer";

                case "1033":
                    return "Error reading input";

                case "1034":
                    return "Request invalid";

                case "1042":
                    return "Server timeout";

                case "1043":
                    return "Invalid characters";

                case "1045":
                    return "Server disconnect";

                // An unlisted code throws instead of getting a default message, so each new status
                // code needs a case here.
                default: throw new NotImplementedException("No message defined for status code: " + statusCode);
            }
        }
    }
}
