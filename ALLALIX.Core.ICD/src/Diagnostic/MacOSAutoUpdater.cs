/*
 * Reports the auto-updater as a service that cannot be used on the current platform. Status and
 * validation return fixed constants, and no configuration keys are exposed. The only
 * troubleshooting help is one RunApplication instruction with the value "autoupdate-osx".
 */
using System;
using System.Collections.Generic;
using ALLALIX.Core.ICD.Common;

namespace ALLALIX.Core.ICD.Diagnostic
{
    class MacOSAutoUpdater : IWebServiceConnectity
    {
        public WebServiceType Type => WebServiceType.AutoUpdater;
        public string ServiceName => "Auto Updater";
        public WebAPIStatus Status => WebAPIStatus.NotAvaiableOnCurrentPlatform;
        public bool CanBeDisabled => false;
        public bool IsAvailableOnCurrentPlatform => false;

        public List<INIConfigurationSetup> GetWebServiceConfigurationSetup()
        {
            return new List<INIConfigurationSetup>();
        }

        public WebAPIStatus Validate()
        {
            return WebAPIStatus.NotAvaiableOnCurrentPlatform;
        }

        /// <summary>
        /// Nothing is read or checked here, so the result is always Valid.
        /// </summary>
        public ConfigurationStatus ValidateConfiguration()
        {
            return ConfigurationStatus.Valid;
        }

        /// <summary>
        /// This is an explicit implementation, so it is reachable only through an
        /// IWebServiceConnectity reference. A new list is built on every call.
        /// </summary>
        List<ITroubleshootingInstruction> IWebServiceConnectity.GetTroubleshootingInstructions()
        {
            TroubleshootingInstruction helpUrl = new TroubleshootingInstruction(RecommendedUserAction.RunApplication, "autoupdate-osx");
            return new List<ITroubleshootingInstruction>() { helpUrl };
        }
    }
}
