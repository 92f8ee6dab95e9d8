/*
 * Flat record of a time stamp, network, vendor code, version, type, provider, office and carrier
 * fields, the claim text and two hash strings; its strings start null.
 */
using System;

namespace ALLALIX.Core.ICD
{
    public class PayloadQueueFormat
    {
        public DateTime TimeStamp { get; set; }
        public string Network { get; set; }
        public string VendorCode { get; set; }
        public string Version { get; set; }
        public string Type { get; set; }
        public string ProviderID { get; set; }
        public string OfficeID { get; set; }
        public string Carrier { get; set; }
        public string Claim { get; set; }
        public string SequenceNumberHash { get; set; }
        public string TransactionReferenceHash { get; set; }
    }
}
