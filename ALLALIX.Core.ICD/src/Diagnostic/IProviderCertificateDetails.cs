using ZENLELIX.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ALLALIX.Core.ICD.Diagnostic
{
    /// <summary>
    /// provider certificate details contract
    /// </summary>
    public interface IProviderCertificateDetails
    {
        /// <summary>
        /// certificate name
        /// </summary>
        [DataMember(Name = "CertificateName")]
        string CertificateName { get; }

        /// <summary>
        /// certificate details contents
        /// </summary>
        [IgnoreDataMember]
        CertificateDetail CertificateContent { get; }

        /// <summary>
        /// certificate validation status
        /// </summary>
        [IgnoreDataMember]
        ProviderCertificateStatus CertificateStatus { get; }

        /// <summary>
        /// validate and set certificate certificate validation status
        /// </summary>
        /// <returns></returns>
        ProviderCertificateStatus Validate();

        /// <summary>
        /// get troubleshooting details for failed validation
        /// </summary>
        /// <returns>list of troubleshoting instructions</returns>
        List<ITroubleshootingInstruction> GetTroubleshootingInstructions();



        /// <summary>
        /// get the configurations details that are related to the validate operation
        /// </summary>
        /// <returns></returns>
        List<INIConfigurationSetup> GetRelatedConfigurationSetup();
    }
}
