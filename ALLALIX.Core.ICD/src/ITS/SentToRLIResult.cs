/*
 * Outcome of an RLI token submission: the status received, the response body, and whether delivery
 * succeeded.
 */
using System.Net;

namespace ALLALIX.Core.ICD.ITS
{
    public class SentToRLIResult
    {
        public HttpStatusCode HttpStatusCode { get; set; }

        public string ResponseFromRli { get; set; }

        public bool SentToRli { get; set; }
    }
}
