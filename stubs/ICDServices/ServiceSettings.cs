// Stand-in for the servers the ICD talks to: the settings of this stand-in program, read from
// ICDServices.json beside it.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ICDServices
{
    public class ServiceSettings
    {
        /// <summary>
        /// Where the stand-in keeps its certificate authority and what it receives.
        /// </summary>
        public string DataFolder { get; set; } = "data";

        /// <summary>
        /// Plain HTTP on 127.0.0.1: the QuariVio web service, ITS, NCPL and RLI.
        /// </summary>
        public int HttpPort { get; set; } = 7080;

        /// <summary>
        /// HTTPS with client certificates on 127.0.0.1: a carrier network endpoint.
        /// </summary>
        public int NetworkPort { get; set; } = 7443;

        /// <summary>
        /// HTTPS on 127.0.0.1: the CCDWS API.
        /// </summary>
        public int CCDWSPort { get; set; } = 7444;

        /// <summary>
        /// The name of the CCDWS API's server certificate ([ICD] CCDWSAPICertificate).
        /// </summary>
        public string CCDWSCertificateName { get; set; } = "CCDWSLocal";

        /// <summary>
        /// CCDWS network folders ([Networks] of ICD.ini) and the file names used there.
        /// </summary>
        public List<string> CCDWSFolders { get; set; } = new List<string>();
        public string InputFileName { get; set; } = "claim";
        public string OutputFileName { get; set; } = "response";

        /// <summary>
        /// Validity of the certificates the authority issues.
        /// </summary>
        public int CertificateValidityDays { get; set; } = 365;

        /// <summary>
        /// The backup carrier list ITS names (ncpl-backup-&lt;id&gt;.json in the data folder); 0 for
        /// none.
        /// </summary>
        public int NcplBackupId { get; set; }

        /// <summary>
        /// Servers that answer 503 instead: QuariVio, ITS, NCPL, RLI, Network, CCDWS.
        /// </summary>
        public List<string> Failing { get; set; } = new List<string>();

        public static ServiceSettings Load(string path)
        {
            var settings = JsonConvert.DeserializeObject<ServiceSettings>(File.ReadAllText(path));
            settings.DataFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), settings.DataFolder);
            return settings;
        }
    }
}
