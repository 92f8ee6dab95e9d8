namespace ALLALIX.Core.ICD.Restrictions
{
    /// <summary>
    /// implement this interface in case you need static restrictions data service
    /// </summary>
    public interface IRestrictionsDetailsDataService
    {
        /// <summary>
        /// get restricted list [block list and white list of Init code set in ModelController
        /// and main INI file
        /// </summary>
        /// <returns></returns>
        GetRestrictedListResponse GetRestrictionsDetails(out Diagnostic.LastWebAPICallError lastError);

        /// <summary>
        /// get black listed provider ids
        /// </summary>
        /// <returns></returns>
        System.Collections.Generic.List<string> GetBlacklistedProviders(out Diagnostic.LastWebAPICallError lastError);

        /// <summary>
        /// get ITS mappings based on role ids
        /// </summary>
        /// <returns></returns>
        GetITSMappingsResponse GetITSMappings(out Diagnostic.LastWebAPICallError lastError);
    }
}
