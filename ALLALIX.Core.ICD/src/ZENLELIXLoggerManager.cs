using System;
using System.IO;
using System.Reflection;
using ZENLELIX.Common.Logging;
using QuariVio.Common;

namespace ALLALIX.Core.ICD
{
    /// <summary>
    /// Holds one process-wide logger; it is built in the static constructor and rebuilt only
    /// through ReInitializeLog.
    /// </summary>
    public class ZENLELIXLoggerManager
    {
        private static Logger _loggerInstance;
        /// <summary>
        ///  Initialize the logger as soon as the class is loaded
        /// </summary>
        static ZENLELIXLoggerManager()
        {
            InitializeLogger();
        }

        /// <summary>
        /// Logger property with just a getter
        /// </summary>
        public static Logger Logger
        {
            get { return _loggerInstance; }
        }

        private static void InitializeLogger(bool forceReload = false)
        {
            try
            {
                // Without forceReload an existing logger is kept, so configuration changes are
                // only picked up through ReInitializeLog.
                if (_loggerInstance is null || forceReload)
                {
                    string loggerName = "ICD";

                    // The entry assembly name picks the logger's name, which starts the log file's
                    // name: "CDAPracticeSupport" when it contains "CDA Practice Support", otherwise "ICD".
                    if (Assembly.GetEntryAssembly().FullName.Contains("CDA Practice Support"))
                    {
                        loggerName = "CDAPracticeSupport";
                    }

                    //Instantiate with the constructor.
                    _loggerInstance = new Logger(loggerName,
                        ICDConfigurationManager.GetValueFromSection("ICD", "ClaimsFolder"),
                        int.TryParse(ICDConfigurationManager.GetValueFromSection("ICD", "LogRetentionDays"), out int retentionDays) ? retentionDays : 7,
                        bool.TryParse(ICDConfigurationManager.GetValueFromSection("ICD", "EnableDebugLogs"), out bool debug) && debug, 10);
                    _loggerInstance.DeleteLogFiles();
                }
            }
            catch (Exception ex)
            {
                // If configuration cannot be read, fall back to a Logs folder under the
                // application base directory with 7 days retention and debug off, so Logger is
                // never left null after a failure.
                _loggerInstance = new Logger("ICD", Path.Combine(AppContext.BaseDirectory, "Logs"), 7,
                    false, 10);
                _loggerInstance.Error("An exception occurred in InitializeLogger. Ex:" + ex.Message, ex);
            }
        }

        public static void ReInitializeLog()
        {
            InitializeLogger(true);
        }
    }
}
