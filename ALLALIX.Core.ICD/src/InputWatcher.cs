using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZENLELIX.Common;
using QuariVio.Common;

namespace ALLALIX.Core.ICD
{
    /// <summary>
    /// Watches the claims folder for input files named InputFileName with any extension, processes
    /// each one and writes a status line to an output file with the same extension.
    /// </summary>
    public class InputWatcher
    {
        #region Properties

        private FileSystemWatcher ClaimsWatcher;

        private readonly ClaimProcessor ClaimProcessor;

        /// <summary>
        /// Re-read from configuration on every access, so a changed setting takes effect the next
        /// time the watcher starts or a file is processed.
        /// </summary>
        private string ClaimsFolder => ICDConfigurationManager.GetValueFromSection("ICD", "ClaimsFolder");

        private string InputFileName => ICDConfigurationManager.GetValueFromSection("ICD", "InputFileName");

        private string OutputFileName => ICDConfigurationManager.GetValueFromSection("ICD", "OutputFileName");

        #endregion Properties


        #region Constructor

        public InputWatcher(ClaimProcessor claimProcessor)
        {
            ClaimProcessor = claimProcessor;

            // A missing folder is only logged and reported here; the access loop below is what
            // blocks until the folder can be reached.
            if (!Directory.Exists(ClaimsFolder))
            {
                ZENLELIXLoggerManager.Logger.Error($"Claims Folder does not exist at: {ClaimsFolder}");
                ClaimProcessor.ITSHelper.SendException($"Claims Folder does not exist at: {ClaimsFolder}", "0");
            }

            // Blocks the constructing thread with no upper limit, retrying every 30 seconds until
            // the folder is accessible.
            while (!FileActions.IsAccessAvailable(ClaimsFolder))
            {
                ZENLELIXLoggerManager.Logger.Error($"Claims Folder: {ClaimsFolder} is not accessible at the moment, Access check will be retried in 30 seconds.");
                Thread.Sleep(30000);
            }

            ZENLELIXLoggerManager.Logger.Info($"Access to Claims Folder: {ClaimsFolder} has been verified");
        }

        #endregion Constructor

        #region Public Methods

        public void Start()
        {
            // Files already in the folder are handled once the watcher listens, because no
            // Created event will ever be raised for them and one that comes meanwhile is seen.
            ZENLELIXLoggerManager.Logger.Info("Starting Input watcher.");
            InitializeClaimsWatcher();
            ZENLELIXLoggerManager.Logger.Info("Input watcher started.");
            ProcessExistingFiles();
        }

        /// <summary>
        /// Stops the file system watcher and disposes it.
        /// </summary>
        public void Stop()
        {
            ZENLELIXLoggerManager.Logger.Info("Stopping Input watcher.");

            // Stop can run before Start or after a failed initialization, so the watcher may still
            // be null here.
            if (ClaimsWatcher != null)
            {
                // Turning off events before Dispose keeps handlers from firing on a watcher that
                // is being torn down.
                ClaimsWatcher.EnableRaisingEvents = false;
                ClaimsWatcher.Dispose();
            }

            ZENLELIXLoggerManager.Logger.Info("Input Watcher Stopped.");
        }

        /// <summary>
        /// Restarts the input watcher, by Stopping and then Starting it.
        /// </summary>
        public void Restart()
        {
            ZENLELIXLoggerManager.Logger.Info("Restarting input watcher.");
            // A watcher that raised an error is thrown away rather than reused; Start then
            // processes the existing files again, picking up anything missed while events were
            // lost.
            Stop();
            Start();
            ZENLELIXLoggerManager.Logger.Info("Input watcher restarted.");
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// initializes the class-level FileSystemWatcher and keeps it listening to the specified file on the ClaimsFolder.
        /// </summary>
        private void InitializeClaimsWatcher()
        {
            try
            {
                // The "*" extension filter lets one watcher see every extension of the input file,
                // since the extension is carried into the output file name and result line.
                ClaimsWatcher = new FileSystemWatcher
                {
                    Path = ClaimsFolder,
                    Filter = $"{InputFileName}.*",
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastAccess | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };

                // Add event handlers.
                ClaimsWatcher.Created += InputFileEventHandler;
                // Renamed is handled as well as Created because a file can arrive by being renamed
                // to the input name.
                ClaimsWatcher.Renamed += InputFileRenamedEventHandler;
                ClaimsWatcher.Deleted += InputFileDeleteHandler;
                ClaimsWatcher.Error += InputFileErrorHandler;
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Unable to initialize input file watcher for Claims folder. Message: {ex.Message}", ex);
                ClaimProcessor.ITSHelper.SendException("Unable to Initialize input file watcher.", "3000", ex);
            }
        }

        /// <summary>
        /// Event handler that is raised whenever a new input file.* is created in the claims folder and reads and processes it.
        /// </summary>
        /// <param name="source">The object(class) that is raising the event.</param>
        /// <param name="args">The event arguments.</param>
        private void InputFileEventHandler(object source, FileSystemEventArgs args)
        {
            try
            {
                var inputFileInfo = new FileInfo(args.FullPath);

                // The filter alone does not guarantee an exact base name match, so the name
                // without extension is compared case-insensitively before processing.
                if (FileActions.GetFileNameWithoutExtension(inputFileInfo).Equals(InputFileName, StringComparison.InvariantCultureIgnoreCase))
                    ProcessInputFile(inputFileInfo);
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred in InputFileEventHandler method when handling file: {args.Name}. Message: {ex.Message}", ex);
                ClaimProcessor.ITSHelper.SendException($"Exception occurred in InputFileEventHandler method when handling file: {args.Name}", "3000", ex);
            }
        }

        /// <summary>
        /// Event handler that is raised whenever a input file.* is renamed in the claims folder and reads and processes it.
        /// </summary>
        /// <param name="source">The object(class) that is raising the event.</param>
        /// <param name="args">The event arguments.</param>
        private void InputFileRenamedEventHandler(object source, RenamedEventArgs args)
        {
            try
            {
                var inputFileInfo = new FileInfo(args.FullPath);

                // The new name is checked, so a file renamed away from the input name (for example
                // to the in-progress name) is not processed again.
                if (FileActions.GetFileNameWithoutExtension(inputFileInfo).Equals(InputFileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    ZENLELIXLoggerManager.Logger.Info($"A rename event has been raised by input file watcher. Old File Name: {args.OldName}, New File Name: {args.Name}");
                    ProcessInputFile(inputFileInfo);
                }
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred in InputFileRenamedEventHandler method when handling file: {args.Name}. Message: {ex.Message}", ex);
                ClaimProcessor.ITSHelper.SendException($"Exception occurred in InputFileRenamedEventHandler method when handling file: {args.Name}", "3000", ex);
            }
        }

        /// <summary>
        /// Retrieves all the files on the claims folder with the predefined input file name and processes them.
        /// </summary>
        private void ProcessExistingFiles()
        {
            // ProcessInputFile catches and reports its own failures, so a file counts as passed
            // once it is handed over.
            var successCount = 0;
            var failCount = 0;

            ZENLELIXLoggerManager.Logger.Info("Started Processing existing files.");

            var files = Directory.GetFiles(ClaimsFolder, $"{InputFileName}.*");

            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);

                try
                {
                    ProcessInputFile(fileInfo);
                    successCount++;
                }
                catch (Exception e)
                {
                    ZENLELIXLoggerManager.Logger.Error($"Exception occurred processing existing file: {fileInfo.Name}. Message: {e.Message}", e);
                    ClaimProcessor.ITSHelper.SendException($"Exception occurred in ProcessExistingFiles method when handling file: {fileInfo.Name}", "3000", e);
                    failCount++;
                }
            }

            ZENLELIXLoggerManager.Logger.Info($"Processed a total of: {successCount + failCount} existing files. Passed: {successCount}, Failed: {failCount}");
        }

        /// <summary>
        /// Processes a single input file.
        /// </summary>
        /// <param name="inputFileInfo">Provides detailed information about the input file.</param>
        private async void ProcessInputFile(FileInfo inputFileInfo)
        {
            // async void: an exception would not reach the callers' try/catch but end the
            // process, so failures are caught and reported here.
            try
            {
                ZENLELIXLoggerManager.Logger.Info($"File: {inputFileInfo.Name} picked up by input file watcher to be processed.");

                // Input and output files are both read and written with code page 850.
                var inputFileData = FileActions.ReadFromFile(inputFileInfo.FullName, FileActions.Encoding850);

                ZENLELIXLoggerManager.Logger.Debug($"File: {inputFileInfo.Name} picked up by input file watcher to be processed.{Environment.NewLine}File Content: {inputFileData}");

                // An empty or whitespace-only file is left untouched and produces no output, so it is
                // neither renamed nor answered.
                if (inputFileData.IsNullOrWhiteSpace()) return;

                // The in-progress name replaces only the first character with "_": "abc.001" becomes
                // "_bc.001". That name no longer matches the watcher filter, so its rename event is
                // ignored.
                var processingFilePath = FileActions.GetCombinedPath(ClaimsFolder, $"_{inputFileInfo.Name.Remove(0, 1)}");

                //Rename the file right after reading to mark it as being read/in-progress. The listing
                //and the watcher can both see one file: only the one that renames it sends it.
                if (!FileActions.RenameFile(inputFileInfo.FullName, processingFilePath)) return;

                TransactionDetail transaction = new TransactionDetail(inputFileData, ClaimProcessor.InstallationId, ClaimProcessor.ITSHelper)
                {
                    FileExtension = FileActions.GetFileExtension(inputFileInfo),
                    TransmissionMethod = TransmissionMethod.File
                };

                var result = "";

                // An unparseable payload still gets a result line with status 3002 and an empty
                // response, so the sender is always answered.
                if (transaction.CdaMsg is CDAnetMessage.InvalidTransaction)
                {
                    var statusCode = "3002";
                    ZENLELIXLoggerManager.Logger.Error("Received transaction payload is invalid, Payload: " + inputFileData);
                    // On this path the office sequence number is written as-is, unlike the success
                    // path, which strips leading zeros.
                    result = transaction.OfficeSequenceNumber + "," + statusCode + "," + FileActions.GetFileExtension(inputFileInfo) + ",";
                    var errorMessage = ClaimProcessor.GetErrorMessage(statusCode);
                    ClaimProcessor.ITSHelper.SendException(errorMessage, statusCode);
                }
                else
                {
                    var webStatus = await ClaimProcessor.ProcessInput(transaction).ConfigureAwait(false);
                    // A null status means there is nothing to report, so no output file is written for
                    // this input.
                    if (webStatus == null) return;

                    // Failures are reported centrally unless the transaction is routed to CCDWS.
                    if (webStatus.StatusCode != "0" && !transaction.CCDWSDestinatedTransaction)
                    {
                        var errorMessage = ClaimProcessor.GetErrorMessage(webStatus.StatusCode);
                        ClaimProcessor.ITSHelper.SendException(errorMessage, webStatus.StatusCode);
                    }

                    // Leading zeros are stripped, but an all-zero number must stay as "0": "000123"
                    // becomes "123" and "000000" becomes "0".
                    var senderOsn = transaction.OfficeSequenceNumber == new string('0', 6) ? "0" : transaction.OfficeSequenceNumber.TrimStart('0');

                    // Result line format: osn,status,extension,response; for example
                    // "123,0,001,<response>".
                    result = senderOsn + "," + webStatus.StatusCode + "," + FileActions.GetFileExtension(inputFileInfo) + "," + webStatus.PayloadResponse;
                }

                // The output file keeps the input's extension, so input.001 is answered in output.001.
                var outputFilePath = FileActions.GetCombinedPath(ClaimsFolder, OutputFileName + inputFileInfo.Extension);

                FileActions.WriteToFile(result, outputFilePath, FileActions.Encoding850);
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred processing file: {inputFileInfo.Name}. Message: {ex.Message}", ex);
                ClaimProcessor.ITSHelper.SendException($"Exception occurred in ProcessInputFile method when handling file: {inputFileInfo.Name}", "3000", ex);
            }
        }

        /// <summary>
        /// Event handler that is raised whenever files are deleted from the specified claimsFolder. Just logs them.
        /// </summary>
        /// <param name="source">The object(class) that is raising the event.</param>
        /// <param name="args">The event arguments.</param>
        private void InputFileDeleteHandler(object source, FileSystemEventArgs args)
        {
            ZENLELIXLoggerManager.Logger.Info($"A delete event has been raised by input file watcher for File: {args.Name}");
        }

        /// <summary>
        /// Event handler that is raised whenever there's an error like buffer overflow on the internally created FileSystemWatcher by
        /// InitializeClaimsWatcher method and restarts the file watcher.
        /// </summary>
        /// <param name="source">The object(class) that is raising the event.</param>
        /// <param name="args">The event arguments.</param>
        private void InputFileErrorHandler(object source, ErrorEventArgs args)
        {
            // An error such as an internal buffer overflow can drop events, so the watcher is
            // rebuilt instead of continuing.
            ZENLELIXLoggerManager.Logger.Error($"An error event has been raised by input file watcher. Exception Message: {args.GetException().Message}", args.GetException());
            // Runs on a thread-pool callback, where an exception would end the process.
            try
            {
                Restart();
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Unable to restart input file watcher. Message: {ex.Message}", ex);
                ClaimProcessor.ITSHelper.SendException("Unable to restart input file watcher.", "3000", ex);
            }
        }

        #endregion Private Methods
    }
}
