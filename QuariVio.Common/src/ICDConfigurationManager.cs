using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuariVio.Common
{
    /// <summary>
    /// An ini file based configuration manager.
    /// </summary>
    public class ICDConfigurationManager
    {
        /// <summary>
        /// State is static, so every instance and caller shares one configuration loaded from the
        /// last file given to Init.
        /// </summary>
        private static IConfiguration Configuration;
        private static IConfigurationBuilder Builder;
        private static string IniFileName;
        public static bool InvalidIniFile = false;
        public static Exception ParserException = null;

        /// <summary>
        ///Initializes the ICDConfigurationManager with the ini file.
        /// </summary>
        /// <param name="iniFileName">Full ini file name and path</param>
        public static void Init(string iniFileName)
        {
            IniFileName = iniFileName;
            InitializeConfigurationManager();
        }

        public ICDConfigurationManager()
        { }

        /// <summary>
        /// Parse failures are recorded rather than thrown, so callers must check InvalidIniFile. On
        /// failure Configuration keeps its previous value, or stays null if it never loaded.
        /// </summary>
        private static void InitializeConfigurationManager()
        {
            try
            {
                Builder = new ConfigurationBuilder()
                    .AddIniFile(IniFileName);
                Configuration = Builder.Build();
                InvalidIniFile = false;
            }
            catch (Exception ex)
            {
                InvalidIniFile = true;
                ParserException = ex;
            }
        }

        /// <summary>
        /// Reloads the configuration from the ini file.
        /// </summary>
        /// <returns>true if parameters were read successfully otherwise false</returns>
        public static bool ReloadICDConfigurations()
        {
            try
            {
                Builder = new ConfigurationBuilder()
                    .AddIniFile(IniFileName);
                Configuration = Builder.Build();
                InvalidIniFile = false;
                return true;
            }
            catch (Exception ex)
            {
                InvalidIniFile = true;
                ParserException = ex;
                return false;
            }
        }

        /// <summary>
        /// Gets the specified configuration value for the given key from the "Configuration"
        /// </summary>
        ///<param name="key">Identifies the configuration value.</param>
        /// <returns>The configuration value</returns>
        public static string GetValue(string key)
        {
            // This throws if no configuration was ever built, for example when Init was not called
            // or the first load failed. A missing key returns null.
            return Configuration.GetSection(key).Value;
        }

        /// <summary>
        /// Return specified configuration value for the given key from specified section in the "Configuration" file
        /// </summary>
        ///<param name="key">Identifies the configuration value.</param>
        /// <returns>The configuration value</returns>
        public static string GetValueFromSection(string section, string key)
        {
            // The configuration library joins section and key with ":", so this reads the same
            // value as GetValue("section:key").
            return Configuration.GetSection(section)[key];
        }

        /// <summary>
        /// Returns the specified configuration value converted to the type of defaultValue, or
        /// defaultValue when the key is missing or its value does not convert.
        /// </summary>
        public static T GetValueOrDefault<T>(string section, string key, T defaultValue)
        {
            var value = GetValueFromSection(section, key);
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;
            try
            {
                return (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Gets all the configuration sections.
        /// </summary>
        /// <param name="key">Identifies the configuration section</param>
        /// <returns>Enumerable containing configuration sections</returns>
        public static IEnumerable<string> GetArray(string key)
        {
            // Child values are returned in the order the configuration library yields them. A
            // missing key gives an empty sequence.
            return Configuration.GetSection(key).GetChildren().Select(a => a.Value);
        }

        /// <summary>
        /// Gets all the configuration sections.
        /// </summary>
        /// <param name="section">Identifies the configuration section</param>
        /// <param name="key">Identifies the configuration key</param>
        /// <returns>Enumerable containing configuration sections</returns>
        public static IEnumerable<string> GetArrayFromSection(string section, string key)
        {
            // The section and key are joined with ":" to address a nested section.
            return Configuration.GetSection(section + ":" + key).GetChildren().Select(a => a.Value);
        }

        /// <summary>
        /// Get the configuration section.
        /// </summary>
        /// <param name="key">Identifies the configuration section</param>
        /// <returns>the configuration section</returns>
        public static IConfigurationSection GetSection(string key)
        {
            return Configuration.GetSection(key);
        }
    }
}
