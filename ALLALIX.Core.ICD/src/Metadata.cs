/*
 * Groups five string properties, all null until set, that StorePayload carries beside its payload
 * data.
 */
namespace ALLALIX.Core.ICD
{
    public class Metadata
    {
        public Metadata() { }

        public string OS { get; set; }
        public string ICDVersion { get; set; }
        public string CCDWSVersion { get; set; }
        public string InternalIP { get; set; }
        public string InstallationID { get; set; }
    }
}
