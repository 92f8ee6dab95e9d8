/*
 * Holds error-code details parsed from a local JSON file, together with a SHA-256 hash of that
 * file's compact JSON. GetErrorCodeDetails asks the web service for the current list and hash.
 * When the service's hash differs from JsonHash, or no local hash exists yet,
 * ReplaceErrorCodeDetails writes the new list to the file and reloads it. Every load goes through
 * Parse, which recomputes JsonHash, so the hash always describes the last file read. The
 * constructor either parses the file or tries a download first, and it falls back to a download
 * when parsing throws. ErrorCodeDetail and its nested types give the shape of each JSON entry.
 */
using QuariVio.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace ALLALIX.Core.ICD
{
    /// <summary>
    /// Loads error-code descriptions from the JSON file named in the ini and refreshes it from the
    /// QuariVio web service when the service's hash differs from the hash of the local file.
    /// </summary>
    public class ErrorCodeDetailsReader
    {
        /// <summary>
        /// The raw text from the last Parse call, returned unchanged by GetErrorCodeDetailsContent.
        /// </summary>
        private string ErrorCodeDetailsFileContent;
        private readonly string ErrorCodeDetailsFilePath;
        /// <summary>
        /// Stays null when the constructor can neither parse the file nor install a downloaded
        /// list.
        /// </summary>
        public ErrorCodeDetail[] ErrorCodeDetails;
        /// <summary>
        /// Reset to 0 at the start of each request and set to the HTTP status only when the
        /// response has content, so 0 means no usable response arrived.
        /// </summary>
        public int ErrorCodeDetailsReturnCode;
        /// <summary>
        /// Empty until the first successful hash. While it is empty, any valid download replaces
        /// the file without a comparison.
        /// </summary>
        public string JsonHash = "";
        private static readonly Random Random = new Random();
        private static readonly SHA256 Hasher = SHA256.Create();
        /// <summary>
        /// With forceDownload, the download runs while JsonHash is still empty, so any response
        /// with data and a hash is installed. The local file is parsed only if nothing was
        /// installed. Without forceDownload, only the file is parsed. A parse exception, such as a
        /// missing file or invalid JSON, triggers a forced download instead.
        /// </summary>
        public ErrorCodeDetailsReader(bool forceDownload = false)
        {
            ErrorCodeDetailsFilePath = ICDConfigurationManager.GetValueFromSection("ICD", "ErrorCodeDetailsFilePath");
            try
            {
                if (forceDownload)
                {
                    if (!GetErrorCodeDetails(true))
                    {
                        ErrorCodeDetails = Parse(ErrorCodeDetailsFilePath);
                    }
                }
                else
                {
                    ErrorCodeDetails = Parse(ErrorCodeDetailsFilePath);
                }
                ZENLELIXLoggerManager.Logger.Info("ErrorCodeDetails initialized.");
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred initializing ErrorCodeDetailsReader. Message: {ex.Message}", ex);
                ZENLELIXLoggerManager.Logger.Info("Forcing download new ErrorCodeDetails file now.");
                GetErrorCodeDetails(true);
            }
        }
        public void ReloadErrorCodeDetails()
        {
            ZENLELIXLoggerManager.Logger.Info("Reloading ErrorCodeDetails.");
            ErrorCodeDetails = Parse(ErrorCodeDetailsFilePath);
            ZENLELIXLoggerManager.Logger.Info("ErrorCodeDetails reloaded.");
        }

        /// <summary>
        /// Deserialises before hashing, so JSON that is not an array of details throws before
        /// JsonHash changes. The exception leaves this method.
        /// </summary>
        public ErrorCodeDetail[] Parse(string errorCodeDetailsFilePath)
        {
            using (var file = new StreamReader(errorCodeDetailsFilePath))
            {
                ErrorCodeDetailsFileContent = file.ReadToEnd();
                var error = JsonConvert.DeserializeObject<ErrorCodeDetail[]>(ErrorCodeDetailsFileContent);
                CalculateHash(ErrorCodeDetailsFileContent);
                return error;
            }
        }
        public string GetErrorCodeDetailsContent() { return ErrorCodeDetailsFileContent; }

        /// <summary>
        /// Compacting with Formatting.None means indentation and line breaks do not change the
        /// hash. Encoding to Base64 and decoding back yields the same UTF-8 bytes, so the digest
        /// covers the compact UTF-8 text. JArray.Parse runs outside the try, so a parse failure
        /// still propagates.
        /// </summary>
        private void CalculateHash(string jsonText)
        {
            var unformattedJson = JArray.Parse(jsonText).ToString(Newtonsoft.Json.Formatting.None);
            ZENLELIXLoggerManager.Logger.Info("Calculating ErrorCodeDetails hash.");
            var base64Json = Convert.ToBase64String(Encoding.UTF8.GetBytes(unformattedJson));
            try
            {
                var byteArray = Convert.FromBase64String(base64Json);
                JsonHash = ExtensionMethods.ByteArrayToString(Hasher.ComputeHash(byteArray));
                ZENLELIXLoggerManager.Logger.Info($"ErrorCodeDetails Hash calculated. Current Hash: {JsonHash}");
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred calculating ErrorCodeDetails hash. Current Hash: {JsonHash}. Message: {ex.Message}", ex);
            }
        }

        public bool GetErrorCodeDetails(bool forceDownload)
        {
            bool isNewErrorCodeDetailsReceived = false;
            ErrorCodeDetailsReturnCode = 0;
            string quariVioWSUrl = ICDConfigurationManager.GetValueFromSection("QuariVio", "QuariVioWebServiceUrl");
            quariVioWSUrl = quariVioWSUrl.EndsWith("/") ? quariVioWSUrl.TrimEnd('/') : quariVioWSUrl;
            using (var httpClient = new HttpClient())
            {
                HttpResponseMessage response = null;
                try
                {
                    ZENLELIXLoggerManager.Logger.Info("Sending request to QuariVio Web Service.");
                    try
                    {
                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        httpClient.BaseAddress = new Uri(quariVioWSUrl);
                        // ITSTimeout is read in milliseconds. If it is missing or not numeric,
                        // double.Parse throws, the inner catch logs a warning, and the null
                        // response is reported below.
                        httpClient.Timeout = TimeSpan.FromMilliseconds(double.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "ITSTimeout")));
                        // Blocks on the asynchronous call. A transport failure or a timeout is
                        // caught just below and leaves response null.
                        response = httpClient.GetAsync("/api/GetErrorCodeDetails").Result;
                    }
                    catch (Exception ex)
                    {
                        ZENLELIXLoggerManager.Logger.Warn("Exception occurred when sending a request to QuariVio Web Service. Using Current ErrorCodeDetails. Message: " + ex.Message, ex);
                    }

                    if (response?.Content != null)
                    {
                        var responseMessage = response.Content?.ReadAsStringAsync().Result;
                        var statusCode = response.StatusCode;
                        ErrorCodeDetailsReturnCode = (int)statusCode;
                        if (statusCode == System.Net.HttpStatusCode.OK)
                        {
                            // Expects a JSON object with a "data" token holding the list and an
                            // "errorCodeDetailsHash" string.
                            var responseJson = JObject.Parse(responseMessage);
                            string newErrorCodeDetailsHash;
                            var newErrorCodeDetails = responseJson.SelectToken("data");
                            newErrorCodeDetailsHash = responseJson.SelectToken("errorCodeDetailsHash").Value<string>();
                            ZENLELIXLoggerManager.Logger.Info($"Current ErrorCodeDetails Hash: {JsonHash}");
                            if (newErrorCodeDetails != null && !string.IsNullOrWhiteSpace(newErrorCodeDetailsHash))
                            {
                                if (!string.IsNullOrWhiteSpace(JsonHash))
                                {
                                    // The local uppercase hex is lowercased and compared
                                    // case-sensitively, so the service must send lowercase hex.
                                    // For example, local "AB12…" becomes "ab12…" and matches
                                    // "ab12…", but it does not match "AB12…".
                                    var formattedJsonHash = JsonHash.ToLower();
                                    if (formattedJsonHash.Equals(newErrorCodeDetailsHash))
                                    {
                                        ZENLELIXLoggerManager.Logger.Info($"No new ErrorCodeDetails. Received hash from QuariVio Web Service: {newErrorCodeDetailsHash.ToUpper()}.");
                                    }
                                    else
                                    {
                                        ZENLELIXLoggerManager.Logger.Info($"New ErrorCodeDetails Hash: {newErrorCodeDetailsHash.ToUpper()} Received, Replacing ErrorCodeDetails file now.");
                                        isNewErrorCodeDetailsReceived = ReplaceErrorCodeDetails(newErrorCodeDetails);
                                    }
                                }
                                else
                                {
                                    isNewErrorCodeDetailsReceived = ReplaceErrorCodeDetails(newErrorCodeDetails);
                                }
                            }
                            else
                            {
                                ZENLELIXLoggerManager.Logger.Warn($"HttpStatusCode.OK received from QuariVio Web Service but data element is null. Received Response: {responseMessage}");
                            }
                        }
                        else
                        {
                            ZENLELIXLoggerManager.Logger.Error($"Received: {statusCode} from QuariVio Web Service, possible invalid URL. Response: {responseMessage}");
                        }
                    }
                    else if (response is null)
                    {
                        ZENLELIXLoggerManager.Logger.Error($"Null response received from QuariVio Web Service.");
                    }
                    else
                    {
                        ZENLELIXLoggerManager.Logger.Error($"Received Empty Response content with Status Code: {response.StatusCode} from QuariVio Web Service.");
                    }
                    ZENLELIXLoggerManager.Logger.Info("ErrorCodeDetails request completed");
                }
                catch (Exception ex)
                {
                    ZENLELIXLoggerManager.Logger.Error($"An exception occurred in GetErrorCodeDetails method. Message: {ex.Message}", ex);
                }
                finally
                {
                    // Disposes the response on every path, including failed ones.
                    response?.Dispose();
                }
            }
            return isNewErrorCodeDetailsReceived;
        }

        /// <summary>
        /// Writes the downloaded "data" token as formatted JSON, then re-parses the file, which
        /// also refreshes JsonHash. Failures are logged and not thrown, and return false.
        /// </summary>
        private bool ReplaceErrorCodeDetails(JToken errorCodeDetailsFormatted)
        {
            try
            {
                // A missing path only logs here and then reaches the final return false.
                if (string.IsNullOrWhiteSpace(ErrorCodeDetailsFilePath))
                {
                    ZENLELIXLoggerManager.Logger.Error("ErrorCodeDetailsFilePath not found in ini and could not be replaced.");
                }
                else
                {
                    ZENLELIXLoggerManager.Logger.Info("Replacing existing ErrorCodeDetails formatted json file content.");
                    // Interpolating the JToken calls its ToString, which writes indented JSON.
                    // WriteToFile applies its own retry limit before giving up.
                    if (!FileActions.WriteToFile($"{errorCodeDetailsFormatted}", ErrorCodeDetailsFilePath, Encoding.UTF8))
                    {
                        ZENLELIXLoggerManager.Logger.Error("ErrorCodeDetails formatted json file content could not be replaced.");
                        return false;
                    }
                    ZENLELIXLoggerManager.Logger.Info("ErrorCodeDetails formatted json file content replaced successfully.");
                    ZENLELIXLoggerManager.Logger.Info("Reloading ErrorCodeDetails.");
                    // Reloading reads back from disk, so ErrorCodeDetails reflects exactly what
                    // was written.
                    ReloadErrorCodeDetails();
                    ZENLELIXLoggerManager.Logger.Info("ErrorCodeDetails reloaded successfully.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred replacing ErrorCodeDetails Json file content. Message: {ex.Message}", ex);
            }
            return false;
        }
    }

    /// <summary>
    /// One entry of the error-code JSON array. Code, Message, Description and Resolution bind to
    /// JSON properties of the same names, and Newtonsoft matches those names case-insensitively.
    /// </summary>
    public class ErrorCodeDetail
    {
        /// <summary>
        /// StringEnumConverter reads and writes the enum by its name, taken from the "errorSource"
        /// property.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [JsonProperty(PropertyName = "errorSource")]
        public ErrorSource Source { get; set; }
        public string Code { get; set; }
        public Message Message { get; set; }
        public ECDDescription Description { get; set; }
        public Resolution Resolution { get; set; }
    }
    /// <summary>
    /// Holds the English and French texts from the "en" and "fr" keys. ECDDescription and
    /// Resolution use the same layout.
    /// </summary>
    public class Message
    {
        [JsonProperty(PropertyName = "en")]
        public string MessageEn { get; set; }
        [JsonProperty(PropertyName = "fr")]
        public string MessageFr { get; set; }
    }
    public class ECDDescription
    {
        [JsonProperty(PropertyName = "en")]
        public string DescriptionEn { get; set; }
        [JsonProperty(PropertyName = "fr")]
        public string DescriptionFr { get; set; }
    }
    public class Resolution
    {
        [JsonProperty(PropertyName = "en")]
        public string ResolutionEn { get; set; }
        [JsonProperty(PropertyName = "fr")]
        public string ResolutionFr { get; set; }
    }
}
