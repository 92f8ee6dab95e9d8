/*
 * Fetches restriction lists, blacklisted providers and ITS mappings from the QuariVio web service
 * through one generic GET helper. Each public method returns the deserialized body or null. It
 * reports why through a fresh LastWebAPICallError: the status and body for a non-200 reply, or the
 * exception when the call itself failed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using ALLALIX.Core.ICD.Diagnostic;
using Newtonsoft.Json;
using QuariVio.Common;

namespace ALLALIX.Core.ICD.Restrictions
{
    /// <summary>
    /// Restriction lists, blacklisted providers and ITS mappings from the QuariVio web service.
    /// </summary>
    public class RestrictionsDataService : IRestrictionsDetailsDataService
    {
        public GetRestrictedListResponse GetRestrictionsDetails(out LastWebAPICallError lastError)
        {
            return Get<GetRestrictedListResponse>("/api/GetRestrictedList", out lastError);
        }

        public List<string> GetBlacklistedProviders(out LastWebAPICallError lastError)
        {
            return Get<List<string>>("/api/GetBlacklistedProviders", out lastError);
        }

        public GetITSMappingsResponse GetITSMappings(out LastWebAPICallError lastError)
        {
            return Get<GetITSMappingsResponse>("/api/GetITSMappings", out lastError);
        }

        /// <summary>
        /// Null with lastError filled in on any failure.
        /// </summary>
        private T Get<T>(string path, out LastWebAPICallError lastError) where T : class
        {
            // A new error object is made on every call, so a caller never sees a previous call's
            // status.
            lastError = new LastWebAPICallError();
            try
            {
                // Trimming '/' from the base keeps a configured trailing slash from giving a
                // double slash before the "/api/..." paths.
                string quariVioWSUrl = ICDConfigurationManager.GetValueFromSection("QuariVio", "QuariVioWebServiceUrl").TrimEnd('/');
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // ITSTimeout is in milliseconds, with 60000 passed as the default.
                    httpClient.Timeout = TimeSpan.FromMilliseconds(ICDConfigurationManager.GetValueOrDefault("ICD", "ITSTimeout", 60000));
                    ZENLELIXLoggerManager.Logger.Debug($"Sending {path} request to QuariVio Web Service.");
                    // .Result blocks the caller. A failure inside the task arrives wrapped in an
                    // AggregateException, and that wrapper is what lands in FrameworkException.
                    using (var response = httpClient.GetAsync(quariVioWSUrl + path).Result)
                    {
                        var content = response.Content.ReadAsStringAsync().Result;
                        lastError.StatusCode = (int)response.StatusCode;
                        if (response.StatusCode == HttpStatusCode.OK)
                            return JsonConvert.DeserializeObject<T>(content);
                        lastError.ErrorText = content;
                    }
                }
            }
            catch (Exception e)
            {
                lastError.FrameworkException = e;
            }
            return null;
        }
    }
}
