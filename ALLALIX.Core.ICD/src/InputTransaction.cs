/*
 * Body of the JSON post, serialized with the keys input and destination.
 */
using Newtonsoft.Json;

namespace ALLALIX.Core.ICD
{
    public class InputTransaction
    {
        public string input { get; set; }
        public string destination { get; set; }
    }
}
