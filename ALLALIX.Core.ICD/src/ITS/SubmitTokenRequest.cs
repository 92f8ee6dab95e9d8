namespace ALLALIX.Core.ICD.ITS
{
    /// <summary>
    /// The four fields sent to the token service; this shape is also what queued files must parse
    /// back into.
    /// </summary>
    public class SubmitTokenRequest
    {
        public string PrimaryToken { get; set; }

        public string SubscriberIdToken { get; set; }

        public string SubscriberAddressToken { get; set; }

        public string TransactionId { get; set; }

        /// <summary>
        /// Prints all token values; the debug log before sending names only the transaction id.
        /// </summary>
        public override string ToString()
        {
            return "PrimaryToken: " + PrimaryToken + ", SubscriberIdToken: " + SubscriberIdToken +
                   ", SubscriberAddressToken: " + SubscriberAddressToken + ", TransactionId: " + TransactionId;
        }
    }
}
