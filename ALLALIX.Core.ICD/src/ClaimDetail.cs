/*
 * Parses a SOAP reply into a ClaimDetail. It reads MessageID from the WS-Addressing namespace, and
 * Format and Value from the urn:hiec:v1 namespace. Unless Value contains "NO MORE ITEMS", it then
 * slices fixed-width fields out of the Value text by position. Where the provider and office
 * fields sit depends on the two-character version and type code read first.
 */
using System;
using System.Linq;
using System.Xml.XPath;
using System.Xml.Linq;

namespace ALLALIX.Core.ICD
{
    public class ClaimDetail
    {
        public string SoapContent { get; set; }
        public string MessageId { get; set; }
        public string CdanetFormat { get; set; }
        public string Payload { get; set; }
        public string Version { get; set; }
        public string TypeCode { get; set; }
        public string CarrierBin { get; set; }
        public string ProviderId { get; set; }
        public string OfficeId { get; set; }
        public string OfficeSequenceNumber { get; set; }

        public static ClaimDetail GetClaimDetail(string claim)
        {
            var claimDetail = new ClaimDetail()
            {
                SoapContent = claim,
            };

            XDocument doc = XDocument.Parse(claimDetail.SoapContent);

            XNamespace addressingNs = "http://www.w3.org/2005/08/addressing";
            // FirstOrDefault returns null for a missing element, so .Value then throws
            // NullReferenceException; the same holds for Format and Value.
            claimDetail.MessageId = doc.Descendants(addressingNs + "MessageID").FirstOrDefault().Value;

            XNamespace ns = "urn:hiec:v1";
            claimDetail.CdanetFormat = doc.Descendants(ns + "Format").FirstOrDefault().Value;
            claimDetail.Payload = doc.Descendants(ns + "Value").FirstOrDefault().Value;

            // A "NO MORE ITEMS" reply returns with Version, TypeCode, CarrierBin,
            // OfficeSequenceNumber, ProviderId and OfficeId all null.
            if (claimDetail.Payload.Contains("NO MORE ITEMS"))
            {
                return claimDetail;
            }

            // The common positions are OfficeSequenceNumber at characters 12–17, Version at 18–19,
            // TypeCode at 20–21 and CarrierBin at 22–27. A Value shorter than 28 characters
            // therefore makes Substring throw ArgumentOutOfRangeException.
            claimDetail.Version = claimDetail.Payload.Substring(18, 2);
            claimDetail.TypeCode = claimDetail.Payload.Substring(20, 2);
            claimDetail.CarrierBin = claimDetail.Payload.Substring(22,6);
            claimDetail.OfficeSequenceNumber = claimDetail.Payload.Substring(12, 6);
            // For example, Version "04" with TypeCode "01" takes ProviderId from characters 43–51
            // and OfficeId from 52–55. Any version other than 02 or 04 leaves both null.
            switch (claimDetail.Version)  
            {
                case "02":
                    switch (claimDetail.TypeCode)  
                    {
                        case "01":
                        case "03":
                            claimDetail.ProviderId = claimDetail.Payload.Substring(36, 9);
                            claimDetail.OfficeId = claimDetail.Payload.Substring(45, 4);
                            break;
                        case "02":
                        case "08":
                            claimDetail.ProviderId = claimDetail.Payload.Substring(35, 9);
                            claimDetail.OfficeId = claimDetail.Payload.Substring(44, 4);
                            break;
                        case "04":
                            claimDetail.ProviderId = claimDetail.Payload.Substring(29, 9);
                            claimDetail.OfficeId = claimDetail.Payload.Substring(38, 4);
                            // Only this case overwrites the CarrierBin sliced above, replacing it
                            // with the fixed value "999999".
                            claimDetail.CarrierBin = "999999";
                            break;
                        default:
                            claimDetail.ProviderId = claimDetail.Payload.Substring(32, 9);
                            claimDetail.OfficeId = claimDetail.Payload.Substring(41, 4);
                            break;
                    }
                    break;
                case "04":
                    switch (claimDetail.TypeCode)  
                    {
                        case "01":
                        case "03":
                        case "07":
                            claimDetail.ProviderId = claimDetail.Payload.Substring(43, 9);
                            claimDetail.OfficeId = claimDetail.Payload.Substring(52, 4);
                            break;
                        case "02":
                        case "04":
                        case "05":
                        case "06":
                        case "08":
                            claimDetail.ProviderId = claimDetail.Payload.Substring(42, 9);
                            claimDetail.OfficeId = claimDetail.Payload.Substring(51, 4);
                            break;
                        case "09":
                            claimDetail.ProviderId = claimDetail.Payload.Substring(44, 9);
                            claimDetail.OfficeId = claimDetail.Payload.Substring(53, 4);
                            break;
                        // Unlisted type codes fall back to start offsets 34 and 43 here, and to 32
                        // and 41 for version 02.
                        default:
                            claimDetail.ProviderId = claimDetail.Payload.Substring(34, 9);
                            claimDetail.OfficeId = claimDetail.Payload.Substring(43, 4);
                            break;
                    }
                    break;
            }

            return claimDetail;

        }

    }
}
