/*
 * Delivers a claim payload to the CCDWS service in one of two ways and turns the reply into a
 * WebStatus. SendClaimToCCDWSAPI posts the payload and a destination folder name as JSON over
 * HTTPS. That connection is accepted only for a server certificate carrying a configured name.
 * SendClaimToCCDWSFolder writes the payload as an input file into the network's configured folder.
 * It then blocks on an entry in the static PendingCCDWSOutputs map until CCDWSNetworkWatcher,
 * which watches those folders, hands over the text of the matching output file. Both paths end in
 * ParseCCDWSResponse, which splits the reply on commas, and the helper keeps no instance state of
 * its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using QuariVio.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace ALLALIX.Core.ICD
{
    public class CCDWSHelper
    {
        /// <summary>
        /// Returns a WebStatus in every case rather than throwing: a missing URL, a non-OK reply or
        /// an exception each becomes a status code. Only an OK reply yields the status parsed from
        /// the service. The early paths keep the transaction's OfficeSequenceNumber, while the OK
        /// path takes the sequence number from the reply instead.
        /// </summary>
        public async Task<WebStatus> SendClaimToCCDWSAPI(TransactionDetail transaction)
        {
            var webStatus = new WebStatus()
            {
                SequenceNumber = transaction.OfficeSequenceNumber
            };
            
            try
            {
                string ccdwsApiUrl = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSAPIUrl");
                // Without a URL there is nothing to post to, so the call returns 3011 before any
                // client or body is built.
                if(ccdwsApiUrl.IsNullOrWhiteSpace())
                {
                    ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - CCDWSAPIUrl is not configured under ICD section.");
                    webStatus.StatusCode = "3011";
                    return webStatus;
                }
                    
                // A new client and handler are built and disposed on each call, so each send reads
                // the timeout and certificate settings afresh.
                using (HttpClient httpClient = GetHttpClient())
                {
                    // With default serializer settings the lowercase property names become the
                    // body's field names, e.g. {"input":"...","destination":"NETA"}, where
                    // destination is the last segment of the network's configured folder.
                    var inputData = new InputTransaction()
                                    {
                                        input = transaction.ModifiedPayload,
                                        destination = GetCCDWSDestination(transaction.Network)
                                    };

                    var jsonData = JsonConvert.SerializeObject(inputData);
                    using (var httpContent = new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json"))
                    {
                        ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Sending Payload via CCDWS API, Payload: {inputData.input}, Destination {inputData.destination}");
                        ZENLELIXLoggerManager.Logger.Info($"{transaction.ConversationId} - Sending Payload via CCDWS API, destination {inputData.destination}");
                        using (HttpResponseMessage httpResponse = await httpClient.PostAsync(ccdwsApiUrl, httpContent)
                                                                                    .ConfigureAwait(false))
                        {
                            ZENLELIXLoggerManager.Logger.Info($"{transaction.ConversationId} - Received: {httpResponse.StatusCode}({(int)httpResponse.StatusCode}) from CCDWS API.");
                            var responseContent = await httpResponse.Content?.ReadAsStringAsync();

                            // Only 200 and 403 are told apart; every other status, including other
                            // 2xx codes, maps to 3011.
                            switch(httpResponse.StatusCode)
                            {
                                case HttpStatusCode.OK:
                                    ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Received HttpStatusCode.OK from CCDWS API. Response Content: {responseContent}");
                                    // Replaces webStatus entirely, so SequenceNumber now comes
                                    // from the first field of the reply's output value rather than
                                    // from the transaction.
                                    webStatus = ParseCCDWSResponse(responseContent, true);
                                    break;
                                case HttpStatusCode.Forbidden:
                                    webStatus.StatusCode = "3001";
                                    ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Received HttpStatusCode.Forbidden from CCDWS API. Returning Status Code: {webStatus.StatusCode}. Response Content: {responseContent}");
                                    ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - Received HttpStatusCode.Forbidden from CCDWS API. Returning Status Code: {webStatus.StatusCode}.");
                                    break;
                                default:
                                    webStatus.StatusCode = "3011";
                                    ZENLELIXLoggerManager.Logger.Debug($"{transaction.ConversationId} - Unknown response received from CCDWS API. Received Http Status Code: {httpResponse.StatusCode}, Returning Status Code: {webStatus.StatusCode}. Response Content: {responseContent}");
                                    ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - Unknown response received from CCDWS API. Returning Status Code: {webStatus.StatusCode}.");
                                    break;                                    
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Walks InnerException to the end so the log shows the root cause, such as a
                // socket or TLS error wrapped in an HttpRequestException. A client timeout also
                // arrives here as an exception and ends as 3011.
                var innermostException = e;
                for(; innermostException.InnerException != null; innermostException = innermostException.InnerException) { }
                webStatus.StatusCode = "3011";
                ZENLELIXLoggerManager.Logger.Error($"CCDWS not reachable. Message: {innermostException.Message}", e);
            }

            return webStatus;
        }

        /// <summary>
        /// Returns null in the ClaimFailuresInclude case, where nothing is awaited. Otherwise it
        /// returns the status parsed from the folder reply, 3001 for a folder or write failure, or
        /// 3011 for a timeout.
        /// </summary>
        public WebStatus SendClaimToCCDWSFolder(TransactionDetail transaction)
        {
            WebStatus webStatus = SendToCCDWSNetworkFolder(transaction, out string expectedOutputFilePath);
            if(webStatus != null) // some error occurred trying to write to network folder.
                return webStatus;

            // No wait was registered for this method, so the watcher copies any matching output
            // file into the claims folder instead of handing it back here.
            if(transaction.TransmissionMethod == TransmissionMethod.ClaimFailuresInclude)
                return null;

            using (var outputContentBlockingCollection = PendingCCDWSOutputs[expectedOutputFilePath]) // registered before the file was written.
            {                
                // The wait uses the same CCDWSTimeout setting as the HTTP client, in milliseconds;
                // the fallback 120000 is two minutes.
                int milliseconds = int.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSTimeout") ?? "120000");
                // TryTake blocks this thread until the watcher adds the output text or the time
                // runs out; a single Add from the watcher is enough to release it.
                if(!outputContentBlockingCollection.TryTake(out var webResponse, milliseconds))
                {
                    // The entry is removed on both outcomes, so a late output file for this path
                    // falls through to the claims folder in the watcher rather than into this
                    // collection, which the using block disposes.
                    PendingCCDWSOutputs.TryRemove(expectedOutputFilePath, out _);
                    ZENLELIXLoggerManager.Logger.Error($"{transaction.ConversationId} - CCDWS timed out without a response. Returning Status Code: 3011");
                    return new WebStatus()
                    {
                        SequenceNumber = transaction.OfficeSequenceNumber,
                        StatusCode = "3011"
                    };
                }

                PendingCCDWSOutputs.TryRemove(expectedOutputFilePath, out _);
                // Folder replies are plain text, so no JSON unwrapping is done before the header
                // split.
                return ParseCCDWSResponse(webResponse, false);
            }
        }

        /// <summary>
        /// Shared by every helper and the watcher: the key is the full path of the output file
        /// expected back, and the value is a hand-off the watcher fills. Keys compare ordinally and
        /// case-sensitively, so the path built here must equal the watcher's FileInfo.FullName
        /// exactly. A second registration for the same path replaces the first entry.
        /// </summary>
        public static ConcurrentDictionary<string, BlockingCollection<string>> PendingCCDWSOutputs = new ConcurrentDictionary<string, BlockingCollection<string>>();

        /// <summary>
        /// A non-numeric CCDWSTimeout makes double.Parse throw here, and the caller's catch turns
        /// that into 3011.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            httpClientHandler.ServerCertificateCustomValidationCallback = this.ServerCertificateCustomValidation;
            httpClientHandler.UseProxy = false;

            string timeoutValue = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSTimeout");
            if(string.IsNullOrWhiteSpace(timeoutValue))
            {
                timeoutValue = "120000"; //defaulted to 2 minutes
                ZENLELIXLoggerManager.Logger.Info($"CCDWSTimeout value not configured under ICD section. Using default value: {timeoutValue} milliseconds");
            }

            return new HttpClient(httpClientHandler)
            {
                Timeout = TimeSpan.FromMilliseconds(double.Parse(timeoutValue)),
                DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } }
            };
        }

        /// <summary>
        /// Accepts the server only if the certificate's simple name equals the configured
        /// CCDWSAPICertificate, ignoring case. Example: RemoteCertificateNameMismatch alone masks
        /// to None and is accepted. NameMismatch plus RemoteCertificateChainErrors leaves
        /// ChainErrors, so the chain check below decides.
        /// </summary>
        private bool ServerCertificateCustomValidation(HttpRequestMessage requestMessage, X509Certificate2 certificate,
            X509Chain chain, System.Net.Security.SslPolicyErrors sslErrors)
        {
            var cert = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSAPICertificate");
            if (!String.Equals(cert, certificate.GetNameInfo(X509NameType.SimpleName, false), StringComparison.InvariantCultureIgnoreCase))
                return false;
            // The configured name stands in for the host name; any other policy error needs a chain
            // that ends at the keystore's root, as for the carrier networks.
            if ((sslErrors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) == System.Net.Security.SslPolicyErrors.None)
                return true;
            // Which ClaimSender check runs depends only on the operating system detected at call
            // time.
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ClaimSender.ValidateServerCertOnWindows(certificate, chain) : ClaimSender.ValidateServerCertOnNonWindows(certificate, chain);
        }

        /// <summary>
        /// Writes the payload as an input file in the network folder and reports the output file to
        /// wait for. Returns null on success and a 3001 status on failure. The out path is set to
        /// empty first so it has a value on every return, and it stays empty when the folder is
        /// inaccessible.
        /// </summary>
        private WebStatus SendToCCDWSNetworkFolder(TransactionDetail transaction, out string expectedOutputFilePath)
        {
            expectedOutputFilePath = "";
            var webStatus = new WebStatus()
            {
                SequenceNumber = transaction.OfficeSequenceNumber
            };
            
            string inputFileName = ICDConfigurationManager.GetValueFromSection("ICD", "InputFileName");             
            // The file extension ties input to output. Example: with FileExtension blank and
            // OfficeSequenceNumber 000123, the input is {InputFileName}.000123 and the awaited
            // output is {OutputFileName}.000123 in the same folder.
            string fileExtension = transaction.FileExtension.IsNullOrWhiteSpace() ? transaction.OfficeSequenceNumber : transaction.FileExtension;

            // The Networks section maps the network code to its folder path; the same mapping
            // feeds the watcher and GetCCDWSDestination.
            string networkFolderPath = ICDConfigurationManager.GetValueFromSection("Networks", transaction.Network);
            if(!FileActions.IsAccessAvailable(networkFolderPath))
            {
                ZENLELIXLoggerManager.Logger.Error($"Configured network folder: {networkFolderPath} is not accessible. Returning Status Code: 3001");
                webStatus.StatusCode = "3001"; 
                return webStatus;
            }

            var destinationFilePath = FileActions.GetCombinedPath(networkFolderPath, $"{inputFileName}.{fileExtension}");
            string outputFileName = ICDConfigurationManager.GetValueFromSection("ICD", "OutputFileName"); 
            expectedOutputFilePath = FileActions.GetCombinedPath(networkFolderPath, $"{outputFileName}.{fileExtension}");
            // The wait is registered before the file is written, so an answer that comes at once is not missed.
            if(transaction.TransmissionMethod != TransmissionMethod.ClaimFailuresInclude)
                PendingCCDWSOutputs[expectedOutputFilePath] = new BlockingCollection<string>();
            // The payload is written with Encoding850, the encoding the watcher also uses to read
            // output files.
            var writeSuccessful = FileActions.WriteToFile(transaction.ModifiedPayload, destinationFilePath, FileActions.Encoding850);
            if(writeSuccessful)
                return null;

            // On a failed write the registered wait is taken back out and disposed, so no entry
            // outlives the send that made it.
            if(PendingCCDWSOutputs.TryRemove(expectedOutputFilePath, out var pendingOutput))
                pendingOutput.Dispose();
            ZENLELIXLoggerManager.Logger.Error($"File failed to be written at network folder: {networkFolderPath}. Returning Status Code: 3001");
            webStatus.StatusCode = "3001"; 
            return webStatus;
        }

        /// <summary>
        /// Returns null for blank input. Otherwise the DeserializeObject and ToString round trip
        /// also accepts a body that is a JSON string wrapping an object, whose text is then parsed
        /// as that object.
        /// </summary>
        private JObject DeserializeToJObject(string result)
        {
            if(result.IsNullOrWhiteSpace())
                return null;
                
            return JObject.Parse(JsonConvert.DeserializeObject(result).ToString());
        }

        /// <summary>
        /// Expects at least four comma-separated fields: sequence number, status code, file
        /// extension, then a payload that may itself contain commas. For API replies the text is
        /// first taken from the JSON field output. A blank body or a missing output field throws
        /// inside the try and ends as 3002.
        /// </summary>
        private WebStatus ParseCCDWSResponse(string responseContent, bool webResponse)
        {
            var webStatus = new WebStatus();

            try
            {
                var response = responseContent;
                if(webResponse)
                    response = DeserializeToJObject(responseContent)["output"].ToString();


                // Example: "17,0,A01,X,Y" gives SequenceNumber 17, StatusCode 0, FileExtension A01
                // and PayloadResponse X,Y, since the fourth field onward is rejoined with commas.
                var headers = response.Split(',');

                // Fewer than four fields, such as "17,0,A01", leave SequenceNumber unset and give
                // 3002.
                if(headers.Length < 4)
                {
                    ZENLELIXLoggerManager.Logger.Error($"Received an invalid CCDWS Response. Response: {responseContent}");
                    webStatus.StatusCode = "3002";
                }
                else    
                {
                    webStatus.SequenceNumber = headers[0];
                    webStatus.StatusCode = headers[1];
                    webStatus.FileExtension = headers[2];
                    webStatus.PayloadResponse = string.Join(",", headers.Skip(3));

                    // Status 0 with an empty payload, e.g. "17,0,A01," which splits into four
                    // fields with a blank last one, is changed to 3002.
                    if(webStatus.StatusCode == "0" && webStatus.PayloadResponse.IsNullOrWhiteSpace())
                    {
                        webStatus.StatusCode = "3002";  
                    }
                }                    
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred parsing CCDWS response. Message: {e.Message}. CCDWS Response: {responseContent}", e);
                webStatus.StatusCode = "3002";
            }

            return webStatus;
        }

        /// <summary>
        /// Returns the last segment of the network's configured folder, e.g. /data/ccdws/NETA gives
        /// NETA. If building the DirectoryInfo throws, the network code itself is used as the
        /// destination.
        /// </summary>
        private string GetCCDWSDestination(string networkCode)
        {
            try
            {
                var ccdwsDestination = new DirectoryInfo(ICDConfigurationManager.GetValueFromSection("Networks", networkCode));
                return ccdwsDestination.Name;
            }
            catch(Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred parsing CCDWS destination for network code {networkCode}. Please ensure that {networkCode} is configured in the [Networks] section of the ini file. Message: {e.Message}.", e);
                return networkCode;
            }
        }

        /// <summary>
        /// Request body for the API call; its property names are the field names sent on the wire.
        /// </summary>
        internal class InputTransaction 
        {
            public string input { get; set; }      
            public string destination { get; set; } 
        }   
    }
}
