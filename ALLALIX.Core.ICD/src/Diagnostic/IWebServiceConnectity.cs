using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ALLALIX.Core.ICD.Diagnostic
{
    /// <summary>
    /// Diagnostic contract for one connected web service; its properties are serialized under the
    /// DataMember names, so renaming those names changes the output consumers read.
    /// </summary>
    public interface IWebServiceConnectity
    {
        /// <summary>
        /// web service type as defined in *WebServiceType* enumeration
        /// </summary>
        [DataMember(Name = "Type")]
        WebServiceType Type { get; }
        /// <summary>
        /// web service name
        /// </summary>
        [DataMember(Name = "ServiceName")]
        string ServiceName { get; }
        /// <summary>
        /// current status of web service as defined in *WebAPIStatus*
        /// </summary>       
        [DataMember(Name = "Status")]
        WebAPIStatus Status { get; }
        
        /// <summary>
        /// check if the current service can be disabled
        /// </summary>
        [DataMember(Name = "CanBeDisabled")]
        bool CanBeDisabled { get; }

        /// <summary>
        /// check about all configuration setup releted to current Service that are avaialble in main INI file
        /// </summary>
        /// <returns></returns>
        List<INIConfigurationSetup> GetWebServiceConfigurationSetup();

        /// <summary>
        /// get troubleshooting details for failed validation
        /// </summary>
        /// <returns>list of troubleshoting instructions</returns>
        List<ITroubleshootingInstruction> GetTroubleshootingInstructions();

        /// <summary>
        /// validate the web service and set infor *Status* property
        /// </summary>
        WebAPIStatus Validate();

        /// <summary>
        /// check if the configuration values are avaialble in the main INI file as expected and in vaild format
        /// if not valid, set error messages in the *INIConfigurationSetup* properties
        /// </summary>
        /// <returns>validation status</returns>
        ConfigurationStatus ValidateConfiguration();

    }
}
