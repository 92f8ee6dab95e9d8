/*
 * Watches each configured network folder for output files named OutputFileName with any extension
 * and routes their text where it is wanted. ProcessOutputFile reads a file and renames it so it is
 * not taken again. It then either adds the text to the wait that CCDWSHelper registered in
 * PendingCCDWSOutputs under the same full path, or copies it into ClaimsFolder under its own name.
 * Start builds the watchers with events off, sweeps files already present, and only then enables
 * events. Stop disposes and forgets the watchers, and Restart, run in sequence after Stop, is also
 * triggered when a watcher reports an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using QuariVio.Common;

namespace ALLALIX.Core.ICD
{
    public class CCDWSNetworkWatcher
    {
        private readonly ClaimProcessor ClaimProcessor;
        /// <summary>
        /// Both names are read from configuration on every access rather than stored in fields.
        /// </summary>
        private string OutputFileName => ICDConfigurationManager.GetValueFromSection("ICD", "OutputFileName"); 
        private string ClaimsFolder => ICDConfigurationManager.GetValueFromSection("ICD", "ClaimsFolder"); 
        /// <summary>
        /// Maps network key to watcher. The same FileSystemWatcher instance appears under several
        /// keys when their folders are configured as the same string.
        /// </summary>
        private Dictionary<string, FileSystemWatcher> NetworkFileWatchers = new Dictionary<string, FileSystemWatcher>();

        /// <summary>
        /// Only reports a missing Networks section through ITSHelper; it does not throw, and any
        /// exception during setup is likewise logged and reported.
        /// </summary>
        public CCDWSNetworkWatcher(ClaimProcessor claimProcessor)
        {
            try
            {            
                ClaimProcessor = claimProcessor;
                if(ICDConfigurationManager.GetSection("Networks") == null)
                {
                    ZENLELIXLoggerManager.Logger.Error("Networks Section does not exist in ICD.ini file");
                    ClaimProcessor.ITSHelper.SendException(StoreException.GenerateStoreException("Networks Section does not exist in ICD.ini file", "3000", null));
                }
            }
            catch(Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred during CCDWSNetworkWatcher initialization. Message: {e.Message}", e);
                ClaimProcessor.ITSHelper.SendException(StoreException.GenerateStoreException($"Exception occurred during CCDWSNetworkWatcher initialization. Message: {e.Message}", "3000", e));
            }
        }

        /// <summary>
        /// Files already waiting are swept while events are still off, so a file present at start
        /// is handed to ProcessOutputFile by the sweep and not also by a Created event.
        /// </summary>
        public void Start()
        {           
            InitializeNetworkWatchers();
            ProcessExistingFiles();
            ZENLELIXLoggerManager.Logger.Info("Starting network file watchers.");
            EnableRaisingEventsForNetworkWatchers();
            ZENLELIXLoggerManager.Logger.Info("Network file watchers started.");
        }

        /// <summary>
        /// Events are switched off before disposal. Clearing the map lets the next Start build
        /// fresh watchers from the current configuration.
        /// </summary>
        public void Stop()
        {
            ZENLELIXLoggerManager.Logger.Info("Stopping network file watchers.");

            foreach(var watcher in NetworkFileWatchers)
            {
                watcher.Value.EnableRaisingEvents = false;
                watcher.Value?.Dispose();
            }
            NetworkFileWatchers.Clear();

            ZENLELIXLoggerManager.Logger.Info("Network file watchers stopped.");
        }

        /// <summary>
        /// Serves as a full reset: watchers are rebuilt, and files that arrived while events were
        /// off are swept again.
        /// </summary>
        public void Restart()
        {
            ZENLELIXLoggerManager.Logger.Info("Restarting network file watchers.");
            Stop();
            Start();
            ZENLELIXLoggerManager.Logger.Info("Network file watchers restarted.");
        }
    
        /// <summary>
        /// Builds one disabled watcher per Networks entry, keyed by the entry's name, with its
        /// value as the folder. A failure for one entry, such as a path that GetFullPath or the
        /// watcher's Path setter rejects, is logged and reported, and the loop moves on.
        /// </summary>
        private void InitializeNetworkWatchers()
        {
            foreach (var sectionList in ICDConfigurationManager.GetSection("Networks").GetChildren())
            {
                try
                {
                    // Rejects a network folder equal to ClaimsFolder after full-path expansion,
                    // trailing-separator trimming and a case-insensitive compare; e.g. C:\Claims\
                    // and c:\claims match. Watching ClaimsFolder would let each output copied
                    // there by ProcessOutputFile raise a new Created event and feed back into
                    // itself.
                    if (string.Equals(Path.GetFullPath(ClaimsFolder).TrimEnd('\\').TrimEnd('/'), 
                                        Path.GetFullPath(sectionList.Value).TrimEnd('\\').TrimEnd('/'), 
                                        StringComparison.InvariantCultureIgnoreCase))
                    {
                        ZENLELIXLoggerManager.Logger.Error($"Network: {sectionList.Key} folder is an invalid value and cannot be same as ClaimsFolder.");
                        continue;
                    }
                    
                    if(NetworkFileWatchers.ContainsKey(sectionList.Key))
                        continue;

                    // check if another network is may be using the same folder with a different network key.
                    var watcher = NetworkFileWatchers.FirstOrDefault(w => w.Value.Path == sectionList.Value).Value;
                    // The sharing test compares the raw configured strings, so two spellings of
                    // one folder, such as with and without a trailing slash, get separate
                    // watchers.
                    if(watcher == null)
                    {
                        // NotifyFilters.FileName is what produces the Created, Renamed and Deleted
                        // events wired below, and the filter limits them to the configured base
                        // name with any extension.
                        watcher = new FileSystemWatcher()
                                    {
                                        Path = sectionList.Value, Filter = OutputFileName + ".*",
                                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastAccess | NotifyFilters.LastWrite,
                                        EnableRaisingEvents = false
                                    };
                        watcher.Created += OutputFileEventHandler;
                        watcher.Renamed += OutputFileRenamedEventHandler;
                        watcher.Deleted += OutputFileDeleteHandler;
                        watcher.Error += OutputFileErrorHandler;
                    }
                    
                    NetworkFileWatchers.Add(sectionList.Key, watcher);
                    
                    ZENLELIXLoggerManager.Logger.Info($"Network file watcher is listening for Network: {sectionList.Key} at Path: {sectionList.Value}, Configured file name: {OutputFileName}");
                }
                catch (Exception e)
                {
                    ZENLELIXLoggerManager.Logger.Warn($"Unable to setup file watcher for network: {sectionList.Key} at Path: {sectionList.Value}, Configured file name: {OutputFileName}. Message: {e.Message}", e);
                    ClaimProcessor.ITSHelper.SendException(StoreException.GenerateStoreException($"Unable to setup file watcher for network: {sectionList.Key} at Path: {sectionList.Value}, Configured file name: {OutputFileName}. Message: {e.Message}", "3000", e));
                }
            }
        }

        private void EnableRaisingEventsForNetworkWatchers()
        {
            foreach(var watcher in NetworkFileWatchers)
            {
                watcher.Value.EnableRaisingEvents = true;
            }            
        }

        /// <summary>
        /// The wildcard in the filter can admit names with further dots, so the base name is
        /// checked again against OutputFileName before processing. Exceptions are logged here so
        /// none escapes the watcher's callback.
        /// </summary>
        private void OutputFileEventHandler(object source, FileSystemEventArgs args)
        {
            try
            {
                var outputFileInfo = new FileInfo(args.FullPath);
                
                if (FileActions.GetFileNameWithoutExtension(outputFileInfo).Equals(OutputFileName, StringComparison.InvariantCultureIgnoreCase))
                    ProcessOutputFile(outputFileInfo);                        
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred in OutputFileEventHandler method when handling file: {args.Name}. Message: {e.Message}", e);
            }
        }

        /// <summary>
        /// Covers output files that appear by being renamed to the watched name.
        /// ProcessOutputFile's own rename also raises this event, but the new name starts with '-'
        /// and fails the base-name check unless OutputFileName itself begins with '-'.
        /// </summary>
        private void OutputFileRenamedEventHandler(object source, RenamedEventArgs args)
        {
            try
            {
                var outputFileInfo = new FileInfo(args.FullPath);
                
                if (FileActions.GetFileNameWithoutExtension(outputFileInfo).Equals(OutputFileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    ZENLELIXLoggerManager.Logger.Info($"A rename event has been raised by output file watcher. Old File Name: {args.OldName}, New File Name: {args.Name}");
                    ProcessOutputFile(outputFileInfo);
                }
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred in OutputFileRenamedEventHandler method when handling file: {args.Name}. Message: {e.Message}", e);
            }
        }

        /// <summary>
        /// Startup sweep for files already in the folders; a file that throws in ProcessOutputFile
        /// is counted as failed and the sweep continues. A folder shared by several keys is listed
        /// once per key, but files processed on the first pass have already been renamed and are
        /// not found again.
        /// </summary>
        private void ProcessExistingFiles()
        {
            int passedCount = 0;
            int failedCount = 0;            
            foreach(var watcher in NetworkFileWatchers)
            {
                ZENLELIXLoggerManager.Logger.Info($"Started Processing existing network output files for Network: {watcher.Key}.");
                var existingOutputFiles = Directory.GetFiles(watcher.Value.Path, $"{OutputFileName}.*");
                foreach(var file in existingOutputFiles)
                {
                    var outputFileInfo = new FileInfo(file);
                    try
                    {                        
                        ProcessOutputFile(outputFileInfo);
                        passedCount++;
                    }
                    catch (Exception e)
                    {
                        ZENLELIXLoggerManager.Logger.Error($"Exception occurred processing existing file: {outputFileInfo.Name}. Message: {e.Message}", e);
                        failedCount++;
                    }
                }        
                ZENLELIXLoggerManager.Logger.Info($"Finished Processing existing network output files for Network: {watcher.Key}.");            
            }
            ZENLELIXLoggerManager.Logger.Info($"Processed a total of: {passedCount + failedCount} existing network output files. Passed: {passedCount}, Failed: {failedCount}");
        }

        /// <summary>
        /// Reads with Encoding850, the encoding CCDWSHelper writes with. A blank file returns at
        /// once and keeps its name, so nothing is renamed or delivered for it.
        /// </summary>
        private void ProcessOutputFile(FileInfo outputFileInfo)
        {
            ZENLELIXLoggerManager.Logger.Info($"File: {outputFileInfo.Name} picked up by output file watcher to be processed.");
            var outputFileContent = FileActions.ReadFromFile(outputFileInfo.FullName, FileActions.Encoding850);
            ZENLELIXLoggerManager.Logger.Debug($"File: {outputFileInfo.Name} picked up by output file watcher to be processed.{Environment.NewLine}File Content: {outputFileContent}");

            if (outputFileContent.IsNullOrWhiteSpace())
                return;

            //rename file                 
            var processingFilePath = FileActions.GetCombinedPath(outputFileInfo.DirectoryName, "-" + outputFileInfo.Name.Remove(0, 1));
            // The first character of the name is replaced by '-', e.g. OUT.001 becomes -UT.001 in
            // the same folder, so a later sweep or restart does not take it again. The rename
            // happens before delivery, so the file is marked even if the copy below fails.
            FileActions.RenameFile(outputFileInfo.FullName, processingFilePath);

            //check if the file requested to be sent sychronously.
            if(CCDWSHelper.PendingCCDWSOutputs.TryGetValue(outputFileInfo.FullName, out var pendingOutput))
            {
                // The lookup uses the original full path, which must equal the key CCDWSHelper
                // built from the network folder and output name. Adding the text releases the
                // thread blocked in SendClaimToCCDWSFolder, and that thread removes the entry and
                // disposes the collection.
                pendingOutput.Add(outputFileContent);
                ZENLELIXLoggerManager.Logger.Debug($"Output content added to the PendingCCDWSOutputs Blocking collection list. File Name: {outputFileInfo.FullName}, Content: {outputFileContent}");
            }
            else
            {
                //write file to claims folder
                var outputFilePath = FileActions.GetCombinedPath(ClaimsFolder, outputFileInfo.Name);
                // With no waiter the output goes to ClaimsFolder under its original name, e.g.
                // OUT.001. A failed write is only logged, and the renamed file stays in the
                // network folder either way.
                var writeSuccessful = FileActions.WriteToFile(outputFileContent, outputFilePath, FileActions.Encoding850);
                if(writeSuccessful)
                {
                    ZENLELIXLoggerManager.Logger.Info($"Output file: {outputFileInfo.Name} written to Claims Folder successfully.");
                    ZENLELIXLoggerManager.Logger.Debug($"Output file: {outputFileInfo.Name} written to Claims Folder successfully. File Content: {outputFileContent}");
                }
                else
                {
                    ZENLELIXLoggerManager.Logger.Warn($"Output file: {outputFileInfo.Name} failed to be written to Claims Folder.");
                    ZENLELIXLoggerManager.Logger.Debug($"Output file: {outputFileInfo.Name} failed to be written to Claims Folder. File Content: {outputFileContent}");
                }
            }
        }
    
        /// <summary>
        /// Deletions are only logged; the pending map and the watchers are left as they are.
        /// </summary>
        private void OutputFileDeleteHandler(object source, FileSystemEventArgs args)
        {
            ZENLELIXLoggerManager.Logger.Info($"A delete event has been raised by output file watcher for File: {args.Name}");
        }

        /// <summary>
        /// An error from any one watcher resets all of them through Restart.
        /// </summary>
        private void OutputFileErrorHandler(object source, ErrorEventArgs args)
        {
            ZENLELIXLoggerManager.Logger.Error($"An error event has been raised by output file watcher. Exception Message: {args.GetException().Message}", args.GetException());
            //restart watcher; an exception here would end the process.
            try
            {
                Restart();
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error($"Unable to restart network file watchers. Message: {e.Message}", e);
                ClaimProcessor.ITSHelper.SendException(StoreException.GenerateStoreException($"Unable to restart network file watchers. Message: {e.Message}", "3000", e));
            }
        }
    }
}
