/*
 * Result holder whose defaults give empty sequence numbers and payload, with Status "0", until
 * set.
 */
using System.Security.Cryptography.X509Certificates;

namespace ALLALIX.Core.ICD
{
    public class OutputTransaction
    {
        public string OfficeSequenceNumber { get; set; } = "";
        public string Status { get; set; } = "0";
        public string FileSequenceNumber { get; set; } = "";
        public string Payload { get; set; } = "";
    }
}
