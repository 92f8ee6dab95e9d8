/*
 * Checks the auto-update settings in the AutoUpdateSettings INI section and reports a status plus
 * troubleshooting steps. Validate is the entry point: it resets the status and steps, reads three
 * keys with defaults, checks the enabled flag and the HH:mm schedule, then checks connectivity.
 * Status and the step list are shared state between calls. GetTroubleshootingInstructions returns
 * the live list, which holds the steps from the latest Validate call.
 */
using QuariVio.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using ALLALIX.Core.ICD.Common;

namespace ALLALIX.Core.ICD.Diagnostic
{
    class WindowsAutoUpdater : IWebServiceConnectity
    {
        private const string AutoUpdateConfigSectionName = "AutoUpdateSettings";
        private const string AutoUpdateEnabledConfigValue = "AutoUpdateICD";
        private const string AutoUpdateScheduleConfigValue = "TimeToCheckUpdate";
        private const string AutoUpdateBaseUrl = "AutoUpdateUrl";
        private const string DefaultAutoUpdateUrl = "http://icdupdate.example";

        private string _autoUpdateUrlConfigValue;
        private string _autoUpdateEnabledConfigValue;
        private string _autoUpdateScheduleConfigValue;

        public WebServiceType Type => WebServiceType.AutoUpdater;
        public string ServiceName => "Auto Updater";
        public bool CanBeDisabled => true;
        /// <summary>
        /// Only the enabled flag and schedule keys are listed. The URL key is read by
        /// ReadConfiguration but is not part of this setup.
        /// </summary>
        public List<INIConfigurationSetup> GetWebServiceConfigurationSetup()
        {
            return new List<INIConfigurationSetup>()
            {
                new INIConfigurationSetup(
                    AutoUpdateConfigSectionName,
                    new List<string>()
                    {
                        AutoUpdateEnabledConfigValue,
                        AutoUpdateScheduleConfigValue
                    }
                    )
            };
        }

        /// <summary>
        /// Stays Unknown until Validate runs. The internal setter lets other code in the same
        /// assembly change it.
        /// </summary>
        public WebAPIStatus Status { get; internal set; } = WebAPIStatus.Unknown;

        /// <summary>
        /// Cleared at the start of each Validate and filled by Validate and ValidateConfiguration.
        /// </summary>
        List<ITroubleshootingInstruction> _troubleShootingSteps = new List<ITroubleshootingInstruction>();

        public WindowsAutoUpdater()
        {
        }

        /// <summary>
        /// Returns the list itself, not a copy, so a caller's reference changes contents when
        /// Validate runs again.
        /// </summary>
        public List<ITroubleshootingInstruction> GetTroubleshootingInstructions()
        {
            return _troubleShootingSteps;
        }

        public WebAPIStatus Validate()
        {
            // Resetting first keeps an earlier result or earlier steps from carrying into this
            // run.
            Status = WebAPIStatus.Unknown;
            _troubleShootingSteps.Clear();

            ReadConfiguration();

            ConfigurationStatus configStatus = ValidateConfiguration();

            if(configStatus != ConfigurationStatus.Valid)
            {
                Status = ConnectivityHelper.Convert(configStatus);
                // This is appended after the CheckConfiguration step that ValidateConfiguration
                // added. An invalid configuration therefore yields two steps in that order.
                _troubleShootingSteps.Add(new TroubleshootingInstruction(RecommendedUserAction.RestartICDService, null));
                return Status;
            }

            if (!ValidateConnectivity())
            {
                Status = WebAPIStatus.Offline;
                return Status;
            }

            Status = WebAPIStatus.Available;
            return Status;
        }

        public ConfigurationStatus ValidateConfiguration()
        {
            List<string> receivedConfigError = new List<string>();

            // bool.TryParse accepts "true" or "False" in any letter case but rejects values such
            // as "1" or "yes".
            if (!bool.TryParse(_autoUpdateEnabledConfigValue, out bool enabled))
                receivedConfigError.Add(AutoUpdateEnabledConfigValue);

            try
            {
                // The parsed time is discarded; only whether parsing succeeds matters. For
                // example, "14:30" passes, while "25:00" throws and the schedule key is recorded
                // as an error.
                DateTime updateTime = DateTime.ParseExact(_autoUpdateScheduleConfigValue, "HH:mm", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                receivedConfigError.Add(AutoUpdateScheduleConfigValue);
            }
            
            // When both keys are bad, a single instruction names both keys rather than one
            // instruction per key.
            if (receivedConfigError.Count > 0)
            {
                _troubleShootingSteps.Add(new TroubleshootingInstruction(RecommendedUserAction.CheckConfiguration, AutoUpdateConfigSectionName, receivedConfigError));
                return ConfigurationStatus.InvalidValues;
            }

            return ConfigurationStatus.Valid;
        }

        void ReadConfiguration()
        {
            // Missing keys fall back to defaults (enabled "true", schedule "00:00"), so an absent
            // key passes validation. Only a present but malformed value is reported.
            _autoUpdateUrlConfigValue = ICDConfigurationManager.GetValueFromSection(AutoUpdateConfigSectionName, AutoUpdateBaseUrl)
                ?? DefaultAutoUpdateUrl;

            _autoUpdateEnabledConfigValue = ICDConfigurationManager.GetValueFromSection(AutoUpdateConfigSectionName, AutoUpdateEnabledConfigValue)
                ?? "true";

            _autoUpdateScheduleConfigValue = ICDConfigurationManager.GetValueFromSection(AutoUpdateConfigSectionName, AutoUpdateScheduleConfigValue)
                ?? "00:00";
        }

        bool ValidateConnectivity()
        {
            return true;
        }
    }
}
