/*
 * Groups Metadata, Payload and Exception; JsonProperty fixes each JSON key to that same
 * capitalized name.
 */
using Newtonsoft.Json;

namespace ALLALIX.Core.ICD
{
    public class JsonValues
    {
        [JsonProperty("Metadata")]
        public Metadata Metadata { get; set; }

        [JsonProperty("Payload")]
        public PayloadData Payload { get; set; }

        [JsonProperty("Exception")]
        public ExceptionData Exception { get; set; }
    }
}
