/*
 * Pairs an INI section and a list of key names with the values read for those keys. The values are
 * fetched once, when the object is built, so later configuration changes are not reflected.
 */
using System.Collections.Generic;
using QuariVio.Common;


namespace ALLALIX.Core.ICD.Diagnostic
{
    public class INIConfigurationSetup
    {
        public string ConfigurationSection { get; }
        public List<string> ConfigurationNames { get; }
        public List<string> ConfigurationValues { get; }

        public INIConfigurationSetup(string configurationSection, List<string> configNames)
        {
            ConfigurationSection = configurationSection;
            ConfigurationNames = configNames;
            ConfigurationValues = GetConfigValues();
        }

        /// <summary>
        /// Index i of the result matches ConfigurationNames[i]. A key with no value yields an empty
        /// string, so both lists keep the same length.
        /// </summary>
        List<string> GetConfigValues()
        {
            var values = new List<string>();

            foreach (var config in ConfigurationNames)
            {
                values.Add(ICDConfigurationManager.GetValueFromSection(ConfigurationSection, config) ?? string.Empty);
            }

            return values;
        }
    }
}
