/*
 * Plain data holder for a transaction string, sequence number and status code.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace ALLALIX.Core.ICD
{
    public class OutputFile
    {
        public string transaction { get; set; }

        public int sequence { get; set; }

        public string statusCode { get; set; }
    }
}
