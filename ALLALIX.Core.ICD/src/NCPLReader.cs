/*
 * Keeps a local copy of the carrier list in step with the NCPL service, and picks a carrier
 * network by a weighted random draw. JsonHash is the shared state: ReadNCPL sets it from the file
 * on disk, and GetNCPL sends it so the service can tell whether the local copy is current. After a
 * replacement ReadNCPL runs again, so the next request carries the new hash. The constructor
 * either reads the file or forces one download; its exceptions are logged, leaving an empty
 * NCPLFileDetail and JsonHash "".
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuariVio.Common;

namespace ALLALIX.Core.ICD
{
    /// <summary>
    /// The carrier list (NCPL): read from NCPLFilePath and refreshed from the NCPL service when its
    /// hash differs from the local one.
    /// </summary>
    public class NCPLReader
    {
        private readonly string InstallationId;
        private readonly string NCPLFilePath;
        public NCPLFileDetail NCPLFileDetail = new NCPLFileDetail();
        /// <summary>
        /// The HTTP status of the last GetNCPL call, or 0 when no response came back.
        /// </summary>
        public int NcplReturnCode;
        public string JsonHash = "";
        /// <summary>
        /// One generator is shared by all instances; Random is not thread-safe, so GetNetwork locks
        /// on it.
        /// </summary>
        private static readonly Random Random = new Random();

        public NCPLReader(string installationId, bool forceDownload = false)
        {
            InstallationId = installationId;
            NCPLFilePath = ICDConfigurationManager.GetValueFromSection("ICD", "NCPLFilePath");
            try
            {
                // A download reads the new file itself; without one the file on disk is read.
                if (!forceDownload || !GetNCPL(0).Result)
                {
                    ReadNCPL();
                }
                ZENLELIXLoggerManager.Logger.Info("NCPL initialized.");
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred initializing NCPLReader. Message: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Asks the NCPL service for the carrier list, naming the backup list ITS asked for, and
        /// replaces the file when the service's hash differs from the local one. True when the list
        /// was replaced.
        /// </summary>
        public async Task<bool> GetNCPL(int backupNcplId)
        {
            // Reset first, so an exception before any response leaves 0 rather than the previous
            // call's code.
            NcplReturnCode = 0;
            try
            {
                var ncplBaseUrl = ICDConfigurationManager.GetValueFromSection("ICD", "NCPLBaseUrl");
                var request = JsonConvert.SerializeObject(new JObject
                {
                    ["installation_id"] = InstallationId,
                    ["n-cpl_hash"] = JsonHash,
                    ["n-cpl_backup_id"] = backupNcplId
                });
                using (var httpClient = new HttpClient())
                using (var content = new StringContent(request, Encoding.UTF8, "application/json"))
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.Timeout = TimeSpan.FromMilliseconds(ICDConfigurationManager.GetValueOrDefault("ICD", "ITSTimeout", 60000));
                    ZENLELIXLoggerManager.Logger.Info($"Sending request to NCPL service. Current NCPL Hash: {JsonHash}, NCPLBackupId: {backupNcplId}");
                    using (var response = await httpClient.PostAsync(ncplBaseUrl, content).ConfigureAwait(false))
                    {
                        NcplReturnCode = (int)response.StatusCode;
                        var responseMessage = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Any status other than 200, including other 2xx codes, is treated as
                        // failure and keeps the current file.
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            ZENLELIXLoggerManager.Logger.Error($"Received: {response.StatusCode} from NCPL service. Response: {responseMessage}");
                            return false;
                        }

                        var responseJson = JObject.Parse(responseMessage);
                        var data = responseJson.SelectToken("data");
                        var newHash = responseJson.SelectToken("n-cpl_hash")?.Value<string>();
                        if (data == null || string.IsNullOrWhiteSpace(newHash))
                        {
                            ZENLELIXLoggerManager.Logger.Info("No new NCPL received from NCPL service.");
                            return false;
                        }
                        // Both hashes are trimmed and compared without case, so the same hex
                        // digest in upper or lower case counts as no change.
                        if (string.Equals(newHash.Trim(), JsonHash?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            ZENLELIXLoggerManager.Logger.Info($"No new NCPL. Received hash from NCPL service: {newHash.ToUpper()}.");
                            return false;
                        }

                        ZENLELIXLoggerManager.Logger.Info($"New NCPL Hash: {newHash.ToUpper()} received, replacing NCPL file now.");
                        // ReadNCPL then reloads NCPLFileDetail and recomputes JsonHash from the
                        // written text, so JsonHash becomes the local hash of that text rather
                        // than the service's string.
                        FileActions.WriteToFile(data.ToString(), NCPLFilePath, Encoding.UTF8);
                        ReadNCPL();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"An exception occurred in GetNCPL method. Using current NCPL. Message: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the carrier list and its hash: SHA-256 of the compact JSON, so whitespace does not
        /// change it.
        /// </summary>
        public void ReadNCPL()
        {
            // JObject.Parse below needs the file's top level to be a JSON object; a missing or
            // malformed file throws to the caller.
            var content = File.ReadAllText(NCPLFilePath);
            NCPLFileDetail = JsonConvert.DeserializeObject<NCPLFileDetail>(content) ?? new NCPLFileDetail();
            // Key order still counts: the compact form keeps the file's property order, so
            // reordered keys give a different hash.
            JsonHash = JObject.Parse(content).ToString(Formatting.None).CalculateSHA256Hash();
            ZENLELIXLoggerManager.Logger.Info($"NCPL read. Carriers: {NCPLFileDetail.carriers?.Length ?? 0}, Current Hash: {JsonHash}");
        }

        public string GetNCPLContent()
        {
            // Each call reads the raw text from disk again; the parsed NCPLFileDetail is not used.
            return File.ReadAllText(NCPLFilePath);
        }

        /// <summary>
        /// One of the carrier's network folders, chosen at random weighted by its load percent;
        /// empty when none has a load.
        /// </summary>
        public string GetNetwork(NCPLNetwork[] networks)
        {
            // Networks with no load, a percent of zero or less, or a blank folder are left out, so
            // they are never chosen.
            var weighted = (networks ?? new NCPLNetwork[0]).Where(n => n?.load != null && n.load.percent > 0 && !string.IsNullOrWhiteSpace(n.network_folder)).ToList();
            var total = weighted.Sum(n => n.load.percent);
            if (total == 0)
            {
                ZENLELIXLoggerManager.Logger.Info("NCPL required parameter \"load\" is missing from the network definition");
                return "";
            }

            // Worked example: two networks with percents 30 and 70 give a total of 100 and a draw
            // from 1 to 100. A draw of 25 becomes 25 - 30 = -5 and picks the first network. A draw
            // of 31 leaves 1 after the first and -69 after the second, so it picks the second.
            int draw;
            lock (Random)
                draw = Random.Next(1, total + 1);
            foreach (var network in weighted)
            {
                draw -= network.load.percent;
                if (draw <= 0)
                    return network.network_folder;
            }
            // This is not reached while every percent is a positive integer, since the draw never
            // exceeds their total.
            return "";
        }
    }
}
