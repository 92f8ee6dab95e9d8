/*
 * Pairs a Metadata block with a PayloadData block of thirteen string fields; both references start
 * null, so a StorePayload must have both set before their members are read.
 */
namespace ALLALIX.Core.ICD
{
    public class PayloadData
    {
        public PayloadData() { }
        public string Timestamp { get; set; }
        public string Network { get; set; }
        public string Carrier { get; set; }
        public string VendorCode { get; set; }
        public string Version { get; set; }
        public string Type { get; set; }
        public string ProviderID { get; set; }
        public string OfficeID { get; set; }
        /// <summary>
        /// Both hash fields hold text as given; nothing here computes or checks a hash.
        /// </summary>
        public string SequenceNumberHash { get; set; }
        public string TransactionReferenceHash { get; set; }
        public string Claim { get; set; }
        public string AnalyticsID { get; set; }
        public string TransactionId { get; set; }
    }

    public class StorePayload
    {
        public StorePayload() { }
        public Metadata Metadata { get; set; }
        public PayloadData Payload { get; set; }
    }
}
