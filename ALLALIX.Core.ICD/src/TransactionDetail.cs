using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ALLALIX.Core.ICD.ITS;
using Newtonsoft.Json;
using QuariVio.Common;

namespace ALLALIX.Core.ICD
{
    /// <summary>
    /// One CDAnet transaction, a request or a reply, as the ICD routes it and reports it to ITS.
    /// The header values are taken at construction, because the de-identification for ITS rewrites
    /// CdaMsg in place.
    /// </summary>
    public class TransactionDetail
    {
        private readonly string InstallationId;
        private readonly string SequenceNumberHash;
        private readonly string TransactionReferenceHash;
        private readonly Lazy<X509Certificate2> ProviderCertificateLookup;

        public TransactionDetail(string payload, string installationId, ITSHelper itsHelper)
        {
            InstallationId = installationId;
            OriginalPayload = payload;
            ModifiedPayload = payload;
            CdaMsg = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(payload);
            Version = CdaMsg.A03;
            Type = CdaMsg.TransactionCode;
            Carrier = CdaMsg.GetProperty("A05") as string;
            VendorCode = CdaMsg.GetProperty("A06") as string;
            ProviderNumber = CdaMsg.B01;
            OfficeNumber = CdaMsg.B02;
            OfficeSequenceNumber = CdaMsg is CDAnetMessage.InvalidTransaction
                ? (payload != null && payload.Length >= 18 ? payload.Substring(12, 6) : "")
                : CdaMsg.GetProperty("A02") as string;
            TransactionId = Guid.NewGuid().ToString();
            MessageId = Guid.NewGuid();

            SequenceNumberHash = Hash(OfficeSequenceNumber);
            TransactionReferenceHash = Hash(CdaMsg.GetFirstFieldValue("G01")?.ToString());
            ProviderCertificateLookup = new Lazy<X509Certificate2>(() => CertificateUtils.GetCertificate(
                (ICDConfigurationManager.GetValueFromSection("Authentication", "ProviderCertIssuedBy") ?? "CanDentAssocCA").Split(',').ToList(), ProviderNumber, OfficeNumber));
        }

        public CDAnetMessage.CDAnetMessage CdaMsg { get; }

        /// <summary>
        /// The text as received.
        /// </summary>
        public string OriginalPayload { get; }

        /// <summary>
        /// The text sent onward and answered back.
        /// </summary>
        public string ModifiedPayload { get; set; }

        public string Version { get; }
        public string Type { get; }
        public string Carrier { get; }
        public string VendorCode { get; }
        public string ProviderNumber { get; }
        public string OfficeNumber { get; }
        public string OfficeSequenceNumber { get; }

        public string TransactionId { get; private set; }

        public Guid MessageId { get; set; }

        public string ConversationId => "Transaction " + TransactionId;

        public string CDAnetFormat => "CDANET" + Version;

        public X509Certificate2 ProviderCertificate => ProviderCertificateLookup.Value;

        public string Network { get; set; }
        public System.Collections.Generic.List<string> NetworkEndPoints { get; set; }
        public string FileExtension { get; set; }
        public TransmissionMethod TransmissionMethod { get; set; }

        /// <summary>
        /// A network listed in the [Networks] section is a CCDWS network folder.
        /// </summary>
        public bool CCDWSDestinatedTransaction =>
            !string.IsNullOrWhiteSpace(Network) && ICDConfigurationManager.GetValueFromSection("Networks", Network) != null;

        /// <summary>
        /// Reply transaction codes are 10 and above.
        /// </summary>
        public QueuedFileType ITSContentType =>
            int.TryParse(Type, out var code) && code >= 10 ? QueuedFileType.Response : QueuedFileType.Claim;

        public void SetTransactionId(string transactionId)
        {
            TransactionId = transactionId;
        }

        /// <summary>
        /// The de-identified transaction as ITS stores it; "" with the exception when the
        /// de-identification fails.
        /// </summary>
        public string GetStorePayload(out StoreException exception)
        {
            var payloadData = new PayloadData
            {
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Network = Network,
                Carrier = Carrier,
                VendorCode = VendorCode,
                Version = Version,
                Type = Type,
                ProviderID = ProviderNumber,
                OfficeID = OfficeNumber,
                SequenceNumberHash = SequenceNumberHash,
                TransactionReferenceHash = TransactionReferenceHash,
                // Taken before the de-identification blanks the fields a mapping may read.
                AnalyticsID = GetAnalyticsId(),
                TransactionId = TransactionId
            };
            payloadData.Claim = TransactionDeIdentification.DeIdentifyClaim(this, out exception);
            if (exception != null)
                return "";

            return JsonConvert.SerializeObject(new StorePayload { Metadata = ITSCommonHelper.GetMetadata(), Payload = payloadData }, Formatting.Indented);
        }

        /// <summary>
        /// The mapped value of the first rule of the PlanId mapping whose every condition holds,
        /// else its default; null when there is no such mapping.
        /// </summary>
        private string GetAnalyticsId()
        {
            var mapping = Cache.ITSMappings?.FirstOrDefault(m => m.Name == PlanNames.PlanId.ToString());
            if (mapping == null)
                return null;

            var rule = mapping.Rules.FirstOrDefault(r => r.Condition.All(c =>
                string.Equals(Convert.ToString(CdaMsg.GetFirstFieldValue(c.FieldCode), CultureInfo.InvariantCulture)?.Trim(), c.ExpectedValue?.Trim(), StringComparison.OrdinalIgnoreCase)));
            return rule != null ? rule.MappedValue : mapping.DefaultMappedValue;
        }

        /// <summary>
        /// SHA-256 of the value followed by the installation id; null for a blank value.
        /// </summary>
        private string Hash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return (value + InstallationId).CalculateSHA256Hash();
        }
    }
}
