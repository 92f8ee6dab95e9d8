/*
 * Outcome of an ITS send: the status received, the response body, and whether delivery counted as
 * successful.
 */
using System.Net;

namespace ALLALIX.Core.ICD.ITS
{
    public class SentToITSResult
    {
        public HttpStatusCode HttpStatusCode { get; set; }

        public string ResponseFromIts { get; set; }

        public bool SentToIts { get; set; }
    }
}
