using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ALLALIX.Core.ICD.Diagnostic
{
    /// <summary>
    /// contract for server certificate details
    /// </summary>
    public interface IServerCertificateDetails
    {
        /// <summary>
        /// server certificate type
        /// </summary>
        [DataMember(Name = "CertificateType")]
        ServerCerticiateType CertificateType { get; }

        /// <summary>
        /// server certiicate validation status
        /// </summary>
        [DataMember(Name = "CertificateStatus")]
        ServerCertificateStatus CertificateStatus { get; }

        /// <summary>
        /// server certificate validation name
        /// </summary>
        [DataMember(Name = "CertificateName")]
        string CertificateName { get; }

        /// <summary>
        /// server certificate expiral date
        /// </summary>
        [DataMember(Name = "ExpirationDate", EmitDefaultValue = false)]
        DateTime ExpirationDate { get; }

        /// <summary>
        /// get troubleshooting details for failed validation
        /// </summary>
        /// <returns>list of troubleshoting instructions</returns>
        List<ITroubleshootingInstruction> GetTroubleshootingInstructions();
       
        /// <summary>
        /// validate certificate details and return validation code
        /// </summary>
        /// <returns></returns>
        ServerCertificateStatus Validate();

        /// <summary>
        /// get the configurations details that are related to the validate operation
        /// </summary>
        /// <returns></returns>
        List<INIConfigurationSetup> GetRelatedConfigurationSetup();

    }
}
