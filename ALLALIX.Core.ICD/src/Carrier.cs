/*
 * Holds one carrier's BIN and the Network entries ReadNCPL read for it.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ALLALIX.Core.ICD
{
    public class Carrier
    {
        public string CarrierBin { get; set; }
        public List<Network> Networks { get; set; }
    }
}
