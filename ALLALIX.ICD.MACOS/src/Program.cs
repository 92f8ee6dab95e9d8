/*
 * Runs the ICD as a console process: it loads ICD.ini, makes sure a non-empty, non-zero
 * installation id exists (writing a new one up to five times), and then either performs a one-shot
 * carrier list check reported through the exit code or starts an ICDInstance and blocks. The
 * Ctrl+C handler and the main loop share keepRunning: the handler stops the instance and clears
 * the flag, and the loop then exits the process.
 */
using System;
using System.Threading;
using CDAnetMessage;
using QuariVio.Common;
using ALLALIX.Core.ICD;

namespace ALLALIX.ICD.MACOS
{
    public class Program
    {
        /// <summary>
        /// Set in Main and used by the Ctrl+C handler to stop the services.
        /// </summary>
        public static ICDInstance IcdInstance;
        /// <summary>
        /// Cleared by the cancel handler and polled every 100 ms by Main.
        /// </summary>
        private static bool keepRunning = true;
        /// <summary>
        /// Only the --getncpl path changes this, so failures and normal shutdown exit with 0.
        /// </summary>
        public static int exitCode = 0;
        public static int Main(string[] args)
        {
            try
            {
                //One time Initialization of the ini so the program can get installation id.
                ICDConfigurationManager.Init("ICD.ini");

                string installationId = ICDConfigurationManager.GetValueFromSection("ICD", "InstallationID");

                //retry incase it could not be read from the ini file.
                int retries = 0;
                // An empty value or the all-zero GUID both count as missing; each attempt writes a
                // new id and rereads the setting, for at most 5 attempts.
                while ((string.IsNullOrWhiteSpace(installationId)
                    || installationId == Guid.Empty.ToString())
                    && retries < 5)
                {
                    AddNewInstallationIdToICD();
                    installationId = ICDConfigurationManager.GetValueFromSection("ICD", "InstallationID");
                    retries++;
                }
                if (string.IsNullOrWhiteSpace(installationId) || installationId == Guid.Empty.ToString())
                {
                    ZENLELIXLoggerManager.Logger.Error("Installation Id can not be added to the ICD.ini file after 5 retries. " +
                        "See ICD log for more details. exiting the application now.");
                    return exitCode;
                }
                else
                {
                    ZENLELIXLoggerManager.Logger.Info("InstallationId: " + installationId + " found from ICD.ini file.");
                    // The switch is matched anywhere in args, ignoring case and surrounding
                    // spaces, and the process returns without starting any service.
                    if (Array.Exists(args, commandArgs => commandArgs.ToLower().Trim().Equals("--getncpl")))
                    {
                        bool isUpToDate;
                        // Exit codes: 1 when the list was updated, 2 when it was not updated and
                        // the return code was 200, and 0 otherwise.
                        if (CarrierListUpdated(installationId, out isUpToDate))
                        {
                            exitCode = 1;
                        }
                        else
                        {
                            if (isUpToDate)
                            {
                                exitCode = 2;
                            }
                            else
                            {
                                exitCode = 0;
                            }
                        }
                        return exitCode;
                    }
                }

                // The constructor logs and swallows its own failures, so StartICD may run with
                // services left null.
                IcdInstance = new ICDInstance(installationId);

                IcdInstance.StartICD(args);

                // Registered after StartICD; setting Cancel keeps the process alive until StopICD
                // returns and the flag is cleared.
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true; // Prevent the default behavior
                    IcdInstance.StopICD();
                    keepRunning = false; // Signal
                };

                while (keepRunning)
                {
                    Thread.Sleep(100); // Check the flag periodically
                }

                Console.WriteLine("ICD Stopped gracefully.");
                ZENLELIXLoggerManager.Logger.Info("ICD Stopped gracefully.");
                // Environment.Exit does not return, so the following return is never reached.
                System.Environment.Exit(exitCode);
                return exitCode;
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error("Exception occurred in Main method, ICD will be terminated now. Message: " + e.Message, e);
                return exitCode;
            }
        }

        /// <summary>
        /// Blocks on both tasks with Result and asks for the NCPL using the backup id from ITS;
        /// isUpToDate is true only when nothing was updated and the return code was 200.
        /// </summary>
        static bool CarrierListUpdated(string installationId, out bool isUpToDate)
        {
            NCPLReader reader = new NCPLReader(installationId, false);
            int backupNcplId = ALLALIX.Core.ICD.ITS.ITSHelper.GetNCPLBackupId().Result;
            bool carrierListUpdated = reader.GetNCPL(backupNcplId).Result;
            isUpToDate = !carrierListUpdated && reader.NcplReturnCode == 200;
            return carrierListUpdated;
        }

        /// <summary>
        /// Writes a fresh GUID under [ICD] InstallationID and reloads the configuration so the
        /// caller's next read sees it; errors are only logged, leaving the retry loop to bound the
        /// attempts.
        /// </summary>
        static void AddNewInstallationIdToICD()
        {
            try
            {
                //If not found in ini, generate a new id and add it to ini file.
                string iniFilePath = AppDomain.CurrentDomain.BaseDirectory + "ICD.ini";
                var iniParser = FileIniCustomDataParser.GetParser();
                var data = iniParser.ReadFile(iniFilePath);
                string installationId = Guid.NewGuid().ToString();
                data["ICD"]["InstallationID"] = installationId;
                iniParser.WriteFile(iniFilePath, data, null);
                ICDConfigurationManager.ReloadICDConfigurations();
                ZENLELIXLoggerManager.Logger.Info("New InstallationId generated and added to ini. InstallationId: " + installationId);
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error("Installation Id not found in ICD.ini file, an exception occured when trying to add it. Message " + e.Message, e);
            }
        }
    }
}
