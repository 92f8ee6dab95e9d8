namespace ALLALIX.Core.ICD
{
    /// <summary>
    /// Outcome of processing one transaction: the status code answered to the practice's
    /// software, with the reply when there is one.
    /// </summary>
    public class WebStatus
    {
        public string StatusCode { get; set; }
        public string SequenceNumber { get; set; }
        public string PayloadResponse { get; set; }
        public string FileExtension { get; set; }
        public bool RestrictionFailed { get; set; }
    }
}
