/*
 * Keeps a local carrier list file, called NCPL here, in step with a remote service and loads it
 * into the static CarrierList. GetNCPL posts installation details and the current hash. When the
 * reply carries data whose hash differs from JsonHash, or JsonHash is blank, ReplaceNCPL writes
 * the data to the configured file, ReadNCPL reloads it, and JsonHash takes the server's hash.
 * ReadNCPL turns the file's "carriers" array into Carrier and Network objects and recomputes
 * JsonHash. _ncplFilePath, CarrierList, JsonHash and Log are static and shared by every instance,
 * and a constructor must set the path before the file is read or replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using QuariVio.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ZENLELIX.Common;
using Log = ZENLELIX.Common.Log;

namespace ALLALIX.Core.ICD
{
    public class ICDLibrary
    {
        /// <summary>
        /// Scratch list that ReadNCPL fills with one carrier's networks. It is replaced by a fresh
        /// list after each carrier, so each kept Carrier owns the list it was given.
        /// </summary>
        private List<Network> _networkList = new List<Network>();
        /// <summary>
        /// Holds the numeric HTTP status of the last NCPL reply, for example 200 or 403; it stays 0
        /// when no reply with content arrived.
        /// </summary>
        public int NcplReturnCode;
        /// <summary>
        /// Static, so every new ICDLibrary overwrites the path used by all instances and by
        /// CalculatedHash.
        /// </summary>
        private static string _ncplFilePath;
        /// <summary>
        /// Shared carrier list; ReadNCPL clears and refills it only after the whole carriers array
        /// has been walked.
        /// </summary>
        public static List<Carrier> CarrierList = new List<Carrier>();
        /// <summary>
        /// Hex SHA-256 of the current list, sent to the service and compared with its reply.
        /// CalculatedHash and ReplaceNCPL both assign it.
        /// </summary>
        public static string JsonHash { get; set; }
        public string JsonResponse { get; set; }
        public string InstallationId { get; set; }
        /// <summary>
        /// Every logging call in this class and in Agent goes through this field, so it must be set
        /// before any of them run.
        /// </summary>
        public static Log Log;

        /// <summary>
        /// A single shared SHA256 instance used by CalculatedHash.
        /// </summary>
        private static readonly SHA256 Hasher = SHA256.Create();
        public ICDLibrary(string installationId)
        {
            // Any failure reading the setting is swallowed and leaves the path as it was. ReadNCPL
            // and ReplaceNCPL then log and skip their work when the path is blank.
            try
            {
                InstallationId = installationId;
                _ncplFilePath = ICDConfigurationManager.GetValueFromSection("ICD", "NCPLFilePath");
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns true only when the service sent a new list and ReplaceNCPL was called; most
        /// failures are logged and return false. Although declared async, it blocks on .Result and
        /// awaits nothing.
        /// </summary>
        public async Task<bool> GetNCPL(bool forceDownload)
        {

            Boolean criticalError = false;

            var statuscode =  new StatusCodes();

            NcplReturnCode = 0;
            // officeId and vendorSoftwareId are sent as empty strings in the request.
            string niceNetworkInternalIp = "";
            string officeId = "";
            string vendorSoftwareId = "";
            // forceDownload sends "0" in place of the current hash.
            var hash = forceDownload ? "0" : JsonHash;
            // A null or empty internal address is reported as 127.0.0.1.
            var ipAddress = Watcher.InternalIp;
            if (string.IsNullOrEmpty(ipAddress))
            {
                ipAddress = "127.0.0.1";
            }

            var content = new StringContent(JsonConvert.SerializeObject(new JObject
            {
                ["office_id"] = officeId,
                ["vendor_software_id"] = vendorSoftwareId,
                ["operating_system"] = RuntimeInformation.OSDescription,
                ["icd_version"] = Assembly.GetEntryAssembly().GetName().Version.ToString(),
                ["internal_ip_address"] = ipAddress,
                ["installation_id"] = InstallationId,
                ["n-cpl_hash"] = hash
            }), Encoding.UTF8, "application/json");

            var ncplBaseUrl = ICDConfigurationManager.GetValueFromSection("ICD", "NCPLBaseUrl");
            // TrimEnd removes every trailing slash, so a value ending in "//" loses both. A null
            // setting makes EndsWith throw outside the try, which faults the returned task.
            ncplBaseUrl = ncplBaseUrl.EndsWith("/") ? ncplBaseUrl.TrimEnd(new Char[] { '/' }) : ncplBaseUrl;

            using (var client = new HttpClient())
            {
                try
                {
                    Log.LogInformation("Sending request to NCPL service", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());

                    HttpResponseMessage response = null;
                    try
                    {
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.BaseAddress = new Uri(ncplBaseUrl);
                        // A missing or non-numeric ITSTimeout throws here and is caught below. It
                        // is then logged as a connection failure, and no request is sent.
                        client.Timeout = TimeSpan.FromMilliseconds(Double.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "ITSTimeout")));
                        // Posts the content built above, so the service can compare hashes.
                        response = client.PostAsync(ncplBaseUrl, content).Result;
                    }
                    catch (Exception)
                    {
                        Log.LogInformation("Using current NCPL. No connection could be made to the NCPL url specified. ", LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());
                    }

                    // Only a reply with content is examined. A reply without content logs its
                    // status, and no reply at all falls through to the completion log.
                    if (response?.Content != null)
                    {
                        var responseContent = response.Content.ReadAsStringAsync().Result;
                        var statusCode = response.StatusCode;
                        NcplReturnCode = (int)statusCode;
                        if (statusCode == HttpStatusCode.OK)
                        {
                            // Malformed JSON, or a reply without "n-cpl_hash", throws into the
                            // outer catch, which logs only the message and returns false.
                            var j = JObject.Parse(responseContent);
                            var data = j.SelectToken("data");
                            if (data != null)
                            {
                                var jHash = j.SelectToken("n-cpl_hash").Value<string>();
                                Log.LogError("Current NCPL Hash : " + JsonHash, LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());
                                // The local hash is lowercased before a case-sensitive comparison,
                                // so uppercase "AB12…" matches a server "ab12…" but not "AB12…".
                                // With a blank local hash, the new list is always taken.
                                if (!string.IsNullOrWhiteSpace(JsonHash))
                                {
                                    if (JsonHash.ToLower().Equals(jHash))
                                    {
                                        Log.LogInformation("No new NCPL. Received hash from NCPL. " + jHash.ToUpper(), LogEventIDs.MessageSubmitted,
                                            EventTimerCategory.General.ToString());
                                    }
                                    else
                                    {
                                        ReplaceNCPL(statusCode, jHash, data);
                                        forceDownload = true;
                                        criticalError = true;
                                    }
                                }
                                else
                                {
                                    ReplaceNCPL(statusCode, jHash, data);
                                    forceDownload = true;
                                    criticalError = true;
                                }
                            }
                            else
                            {
                                // An OK reply without "data" leaves the current list and hash in
                                // use.
                                var jHash = "No new NCPL Hash";
                                Log.LogInformation("Current NCPL Hash : " + JsonHash, LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());
                                Log.LogInformation("Response from NCPL service : " + jHash.ToUpper() + " Status code - " + statusCode, LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());
                                forceDownload = false;
                            }
                        }
                        else
                        {
                            // Non-OK replies are only logged; CarrierList and JsonHash are
                            // untouched.
                            var jHash = responseContent;
                            if (statusCode == HttpStatusCode.NotFound)
                            {
                                Log.LogError("Response from NCPL service : NOT FOUND (possible invalid URL) Status code - " + statusCode, LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());
                            }
                            else
                            {
                                Log.LogError("Response from NCPL service : Status code - " + statusCode, LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());
                            }
                        }

                        // A 403 sets 3009 on the local StatusCodes object. When SetStatusCode
                        // returns false, a fixed message is logged and the code is set again.
                        if (statusCode == HttpStatusCode.Forbidden)
                        {
                            if (statuscode.SetStatusCode("3009"))
                            {
                                Log.LogError("Response from NCPL service : " + statuscode.Status + " - " + responseContent, LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());
                            }
                            else
                            {
                                Log.LogError("Response from NCPL service : Error code - 3009 - " + responseContent, LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());
                                statuscode.SetStatusCode("3009");
                            }
                        }
                    }
                    else if (response != null) Log.LogError("Response from NCPL service : Error Status code - " + response.StatusCode, LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());

                    Log.LogError("NCPL service request completed", LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());

                }
                catch (Exception e)
                {
                    Log.LogError(e.Message, LogEventIDs.MessageUnknownError, EventTimerCategory.General.ToString());
                }
            }

            return criticalError;
        }

        /// <summary>
        /// Writes the new list, reloads it, then sets JsonHash to the server's hash. This overrides
        /// the hash ReadNCPL computed from the file; a list that was not stored keeps the old hash.
        /// </summary>
        public void ReplaceNCPL(HttpStatusCode statusCode, string content, JToken ncplFormatted)
        {
            // content carries the server's hash rather than the list; the list itself arrives as
            // ncplFormatted.
            Log.LogError("Response from NCPL service : New NCPL Hash : " + content + " Status code - " + statusCode, LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());

            try
            {
                Log.LogError("Replacing existing ncpl formatted json file content. ", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                if (string.IsNullOrWhiteSpace(_ncplFilePath))
                {
                    Log.LogError("NcplFilePath not found in ini and could not be replaced. ", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                }
                else
                {
                    File.WriteAllText(_ncplFilePath, ncplFormatted.ToString());
                    Log.LogError("Ncpl formatted json file content replaced. ", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                    ReadNCPL();
                    // Only a stored list takes the server's hash.
                    JsonHash = content;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e.ToString(), LogEventIDs.MessageUnknownError, ZENLELIX.Common.EventTimerCategory.General.ToString());
            }
        }


        /// <summary>
        /// Reads the file at _ncplFilePath, sets JsonResponse to its raw text and JsonHash to its
        /// hash, then rebuilds CarrierList. A blank path logs and returns. An unreadable or
        /// non-JSON file is logged and leaves CarrierList as it was.
        /// </summary>
        public void ReadNCPL()
        {
            Log.LogInformation("Start ReadNCPL ", LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());
            if (string.IsNullOrWhiteSpace(_ncplFilePath))
            {
                Log.LogError("NcplFilePath not found in ini. Could not read Ncpl.", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                Log.LogError("Ncpl Hash was not calculated.", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                return;
            }

            try
            {
                var tempCarrierList = new List<Carrier>();

                string json;

                using (StreamReader r = new StreamReader(new FileStream(_ncplFilePath, FileMode.Open, FileAccess.Read)))
                {
                    //  read contents in json file and store them in string named json
                    json = r.ReadToEnd();
                    JsonResponse = json;
                }

                var j = JObject.Parse(json);
                // CalculatedHash opens the file again and hashes its compact form, so
                // whitespace-only edits to the file leave the hash unchanged.
                JsonHash = CalculatedHash;

                // A "carriers" value that is not an array makes this cast throw into the outer
                // catch. A missing one gives null, which fails in the loop below and is caught by
                // the next catch, with CarrierList unchanged.
                var carriers = (JArray)j.SelectToken("carriers");

                var binString = "";
                try
                {
                    foreach (JObject items in carriers.Children<JObject>())
                    {
                        try
                        {
                            // Keys are matched case-insensitively and in any order, because the
                            // carrier is built only after all its keys are read; a repeated "bin"
                            // keeps the last value.
                            foreach (var item in items)
                            {
                                if (item.Key.ToLower().Equals("bin"))
                                {
                                    binString = item.Value.ToString();
                                }
                                if (item.Key.ToLower().Equals("network"))
                                {
                                    try
                                    {
                                        // "network" must hold an array. Any other value makes the
                                        // cast throw, which is logged as a missing "network"
                                        // element and adds no networks from that entry.
                                        foreach (var properties in (JArray)item.Value)
                                        {
                                            // Each network starts from the defaults, not from the
                                            // previous network's values.
                                            var networkId = "";
                                            var percentageNumber = 0;
                                            try
                                            {
                                                foreach (var property in properties)
                                                {
                                                    var j1 = (JProperty)property;
                                                    if (j1.Name.ToLower().Equals("network_folder"))
                                                    {
                                                        networkId = j1.Value.ToString();
                                                    }
                                                    else if (j1.Name.ToLower().Equals("load"))
                                                    {
                                                        // "load" must be an object with an integer
                                                        // "percent". If reading fails, the error is logged
                                                        // under the "network_folder" message, and the
                                                        // network is still added with whatever was read so
                                                        // far, such as an empty NetworkId and 0 percent.
                                                        percentageNumber = (int)((JObject)j1.Value)["percent"];
                                                    }
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                Log.LogError("Error reading ncpl file. Possible \"network_folder\" element not found.", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                                            }
                                            var network = new Network()
                                            {
                                                NetworkId = networkId,
                                                Percentage = percentageNumber
                                            };
                                            _networkList.Add(network);

                                        }
                                    }
                                    catch (Exception)
                                    {
                                        Log.LogError("Error reading ncpl file. Possible \"network\" element not found.", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                                    }

                                }
                            }
                        }
                        catch (Exception)
                        {
                            Log.LogError("Error reading ncpl file. Possible \"bin\" element not found.", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                        }
                        // A carrier is kept only when it has both a BIN and at least one network.
                        // Either way BIN and networks are reset for the next carrier.
                        if (!string.IsNullOrWhiteSpace(binString) && _networkList.Count > 0)
                        {
                            var carrier = new Carrier()
                            {
                                CarrierBin = binString,
                                Networks = _networkList,
                            };
                            tempCarrierList.Add(carrier);
                        }
                        binString = "";
                        _networkList = new List<Network>();
                    }

                    // Swapping in the new carriers only after the loop ends keeps a failed parse
                    // from emptying the current list.
                    CarrierList.Clear();
                    CarrierList.AddRange(tempCarrierList);


                }
                catch (Exception)
                {
                    Log.LogError("Error reading ncpl file. Possible \"carriers\" element not found.", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
                }

            }
            catch (Exception)
            {
                Log.LogError("Error reading ncpl file. Possible invalid format.", LogEventIDs.MessageSubmitted, ZENLELIX.Common.EventTimerCategory.General.ToString());
            }

        }

        /// <summary>
        /// Reads the file, reserializes it without whitespace and hashes its UTF-8 bytes with
        /// SHA-256, returning uppercase hex. As a side effect it assigns JsonHash, and if hashing
        /// throws, the previous JsonHash is returned. A blank path or a missing file throws, since
        /// the file read is not guarded.
        /// </summary>
        public static string CalculatedHash
        {
            get
            {
                string json;
                using (StreamReader r = new StreamReader(new FileStream(_ncplFilePath, FileMode.Open, FileAccess.Read)))
                {
                    //  read contents in json file and store them in string named json
                    json = r.ReadToEnd();
                }

                var nCpl = JObject.Parse(json);

                var compact = nCpl.ToString(Newtonsoft.Json.Formatting.None);
                Log.LogInformation("Calculating hash ", LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());

                // Encoding to Base64 and decoding again yields the same bytes, so the hash input
                // is the UTF-8 of the compact text.
                var transformed = Convert.ToBase64String(Encoding.UTF8.GetBytes(compact));
                try
                {
                    byte[] input = Convert.FromBase64String(transformed);

                    JsonHash = ByteArrayToString(Hasher.ComputeHash(input));
                    Log.LogInformation("Hash calculated ", LogEventIDs.MessageSubmitted, EventTimerCategory.General.ToString());
                }
                catch (Exception)
                {
                }

                return JsonHash;
            }
        }

        /// <summary>
        /// Hashes the compact form of the given JSON text as CalculatedHash does, but returns
        /// lowercase hex: byte 0xAB gives "ab" here and "AB" there. Text that is not a JSON object
        /// makes JObject.Parse throw.
        /// </summary>
        public static string GetHash(string stringInJsonFormat)
        {
            var nCpl = JObject.Parse(stringInJsonFormat);
            var compact = nCpl.ToString(Newtonsoft.Json.Formatting.None);
            var sha = SHA256.Create();
            var hashValue = string.Empty;

            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(compact), 0, Encoding.UTF8.GetByteCount(compact));

            foreach (var x in hash)
            {
                hashValue += x.ToString("x2");
            }

            return hashValue;
        }

        /// <summary>
        /// BitConverter gives "AB-0F"; removing the dashes leaves "AB0F".
        /// </summary>
        public static string ByteArrayToString(byte[] arrayContent)
        {
            return BitConverter.ToString(arrayContent).Replace("-", "");
        }

        /// <summary>
        /// On systems other than Windows, backslashes become slashes, so combining "a\b" and "c" on
        /// Linux gives "a/b/c". On Windows, Path.Combine's result is returned unchanged.
        /// </summary>
        public static string GetCombinedPath(string path1, string path2)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(path1, path2).Replace("\\", "/");
            }

            return Path.Combine(path1, path2);
        }
    }
}
