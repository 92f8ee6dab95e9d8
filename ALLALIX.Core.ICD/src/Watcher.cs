using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Threading;
using System.Security.Cryptography;
using CDAnetMessage;
using QuariVio.Common;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using ALLALIX.Core.Certificate;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using ZENLELIX.Common;

namespace ALLALIX.Core.ICD
{
    /// <summary>
    /// Per-instance state is only the watcher objects; routing, hashing, queue writing and upload
    /// are static, so ProcessWebInput and the upload tasks rely on the static folders the
    /// constructor sets rather than on an instance.
    /// </summary>
    public class Watcher
    {
        /// <summary>
        /// Replaced by a configured watcher in Start when the claims folder exists; until then it
        /// is an idle default instance, which is why Stop can dispose it without a null check.
        /// </summary>
        public FileSystemWatcher claimsFileWatcher = new FileSystemWatcher();
        /// <summary>
        /// One watcher per network folder, created by Start only in folder mode (no CCDWS API URL);
        /// Start appends to this list, and Stop and RestartWatchers dispose each entry.
        /// </summary>
        public List<FileSystemWatcher> networkFileWatchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Watches the claims folder's Queue subfolder; Start replaces it only when a subfolder
        /// named queue, in any case, exists at that moment.
        /// </summary>
        public FileSystemWatcher queueFileWatcher = new FileSystemWatcher();

        public static int lockCount = 0;
        /// <summary>
        /// _inputFilename and _outputFilename are base names whose extension carries the
        /// transaction sequence. _fileExtension is the extension, with its leading dot, of the
        /// transaction now in hand: with InputFileName 'input', the file 'input.12' gives '.12'.
        /// Every new input, output or web request overwrites it, and output, queue and exception
        /// file names for that transaction are built from it.
        /// </summary>
        private static string _inputFilename, _outputFilename, _getIcdDirectory, _ipAddressForMac, _logLevel, _queueFolder, _unprocessedDirectory, _itsState = "idle", _fileExtension = "";
        /// <summary>
        /// Set by CalculateA02G01HashValues and read right afterwards on the same thread, so each
        /// thread keeps its own.
        /// </summary>
        [ThreadStatic]
        private static string _transactionRefHash, _sequenceNumberHash;
        /// <summary>
        /// A single shared SHA256 instance. Its callers run under TryInputLock or TryLock, two
        /// locks, so ComputeHash takes the instance's own lock.
        /// </summary>
        private static readonly SHA256 _hasher = SHA256.Create();
        /// <summary>
        /// Bytes fed to _hasher; thread-static so callers of CalculateA02G01HashValues on different
        /// threads don't overwrite each other's input before it is hashed.
        /// </summary>
        [ThreadStatic]
        private static byte[] _valueToHash;
        /// <summary>
        /// True once CCDWSAPIUrl is configured; then Start creates no network watchers and
        /// DeIdentifyAndProcess sends through Agent.SendViaCCDWSJsonFormat instead of writing into
        /// network folders.
        /// </summary>
        public static bool _usingCCDWSApi = false;
        /// <summary>
        /// Set by ProcessWebInput and cleared by ProcessInputFile. While it is set,
        /// CreateOutputFile and CopyToICD write nothing into the claims folder, because the web
        /// caller gets its answer through WebStatus. It is one static flag shared by both entry
        /// points.
        /// </summary>
        public static bool _webHostRequest = false;
        /// <summary>
        /// Maps each configured network key to where that network is reached: the full folder path
        /// in folder mode, used to find the key again from a changed file's folder, or the folder's
        /// last name segment in API mode, which is passed to the agent. GetNetworkName only
        /// considers a carrier's networks whose id occurs in one of these keys.
        /// </summary>
        private static Dictionary<string, string> _availableNetworksList = new Dictionary<string, string>();
        /// <summary>
        /// Queue file paths already handed to SendException or SendPayload. A path is added under
        /// TryQueueLock and removed when its send ends, so repeated watcher events or rescans don't
        /// start a second upload of the same file. Lock the list itself for every read or change.
        /// </summary>
        private static List<string> QueueFilesInProcess = new List<string>();
        public static string InstallationId { get; set; }
        /// <summary>
        /// Base address for the CCDWS API; an empty value keeps folder mode.
        /// </summary>
        public static string _ccdwsApiUrl { get; set; }
        public static string _ccdwsApiCertificate { get; set; }
        /// <summary>
        /// Created in the constructor; the upload methods call its GetNCPL(true) when the hash ITS
        /// returns differs from ICDLibrary.JsonHash.
        /// </summary>
        private static ICDLibrary icdLibrary;

        private static readonly bool IsRunning = false;
        /// <summary>
        /// Guards network-side moves: the network watcher, CopyToNetwork, SendToNetwork, CopyToICD
        /// and ReverseRename. Monitor locks are reentrant, so NetworkWatcherEventHandler can hold
        /// it while ProcessOutputFile reaches CopyToICD, which takes it again.
        /// </summary>
        private static readonly object TryLock = new object();
        /// <summary>
        /// Guards the input side: claim file events, ProcessInputFile, ProcessWebInput and watcher
        /// error recovery, so only one transaction is routed at a time. Code holding it may take
        /// TryLock next; keep that order, since taking them the other way round could deadlock
        /// against the input path.
        /// </summary>
        private static readonly object TryInputLock = new object();
        /// <summary>
        /// Taken around each dispatch to an upload task, before the QueueFilesInProcess lock.
        /// </summary>
        private static readonly object TryQueueLock = new object();
        private static bool ProcessingAlready = false;
        private bool lockWasTaken;

        private int _fswInterval = 60000; //1 min
        private System.Threading.Timer _fswTimer;

        /// <summary>
        /// Reads the ICD settings once into the static fields and picks the Queue and
        /// UnprocessedITSFiles folders.
        /// </summary>
        public Watcher(string installationId)
        {
            //Get setup data from config file
            InstallationId = installationId;
            try
            {
                // A failure anywhere in this block is only logged and leaves the later fields
                // null; Directory.Exists(null) returns false, so the folders then fall back to the
                // application base directory below.
                _inputFilename = ICDConfigurationManager.GetValueFromSection("ICD", "InputFileName");
                _outputFilename = ICDConfigurationManager.GetValueFromSection("ICD", "OutputFileName");
                _getIcdDirectory = ICDConfigurationManager.GetValueFromSection("ICD", "ClaimsFolder");
                _ipAddressForMac = ICDConfigurationManager.GetValueFromSection("ICD", "IPAddressForMac");
                _logLevel = ICDConfigurationManager.GetValueFromSection("ICD", "LogLevel");
                _ccdwsApiUrl = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSAPIUrl");
                // An empty or missing URL means folder mode.
                _usingCCDWSApi = !string.IsNullOrEmpty(_ccdwsApiUrl);
                _ccdwsApiCertificate = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSAPICertificate");
                icdLibrary = new ICDLibrary(InstallationId);
            }
            catch (Exception e) { ICDLibrary.Log.LogInformation(e.ToString(), LogEventIDs.GeneralInfo, "General"); }

            // When the claims folder is missing, the queue lives under the application directory
            // and is created here so exception files still have somewhere to go; the unprocessed
            // folder is only created later, by ReverseRename.
            if (!Directory.Exists(_getIcdDirectory))
            {
                _queueFolder = ICDLibrary.GetCombinedPath(AppContext.BaseDirectory, "Queue");
                Directory.CreateDirectory(_queueFolder);
                _unprocessedDirectory = ICDLibrary.GetCombinedPath(AppContext.BaseDirectory, "UnprocessedITSFiles");
            }
            else
            {
                // With a claims folder the queue is its Queue subfolder, which is not created
                // here; WriteExceptionFile creates it on first use.
                _queueFolder = ICDLibrary.GetCombinedPath(_getIcdDirectory, "Queue");
                _unprocessedDirectory = ICDLibrary.GetCombinedPath(_getIcdDirectory, "UnprocessedITSFiles");
            }

        }

        /// <summary>
        /// Creates the claim input watcher and the queue watcher on the claims folder, then one
        /// reply watcher per network folder in folder mode, filling _availableNetworksList in
        /// either mode. A missing folder or section is reported through WriteExceptionFile and the
        /// rest still starts; RestartWatchers calls this again after a watcher error.
        /// </summary>
        public void Start()
        {
            try
            {
                #region ICD Path Watcher Setup
                // Without the claims folder no claim or queue watcher exists, but the Networks
                // section is still read so routing for web requests can find its networks.
                if (!Directory.Exists(_getIcdDirectory))
                {
                    ICDLibrary.Log.LogInformation("ICD directory does not exist", LogEventIDs.GeneralError, "General");
                    WriteExceptionFile(new ExceptionFormat()
                    {
                        TimeStamp = DateTime.UtcNow,
                        ErrorCode = "0",
                        Exception = "Claims directory does not exist",
                        StackTrace = null,
                        Log = ZENLELIX.Common.Log.LastLines
                    });
                }
                else
                {
                    //Watch for the claim file being added
                    claimsFileWatcher = new FileSystemWatcher
                    {
                        Path = _getIcdDirectory,
                        Filter = Path.GetFileName(_inputFilename) + ".*",
                        NotifyFilter = NotifyFilters.Attributes
                                     | NotifyFilters.CreationTime
                                     | NotifyFilters.DirectoryName
                                     | NotifyFilters.FileName
                                     | NotifyFilters.LastAccess
                                     | NotifyFilters.LastWrite
                                     | NotifyFilters.Security
                                     | NotifyFilters.Size,
                        EnableRaisingEvents = true
                    };
                    // The filter is the input base name plus '.*', so with InputFileName 'input' a
                    // file 'input.12' raises events while the renamed '_nput.12' made by
                    // ProcessInputFile does not. One save can raise Created, Changed and Renamed,
                    // each calling the same handler.
                    claimsFileWatcher.Created += new FileSystemEventHandler(ICDWatcherEventHandler);
                    claimsFileWatcher.Changed += new FileSystemEventHandler(ICDWatcherEventHandler);
                    claimsFileWatcher.Renamed += new RenamedEventHandler(ICDWatcherEventHandler);
                    claimsFileWatcher.Deleted += new FileSystemEventHandler(ICDWatcherDeleteHandler);
                    claimsFileWatcher.Error += new ErrorEventHandler(ICDWatcherErrorHandler);

                    // Only a subfolder that exists now is watched; a Queue folder created later is
                    // not picked up until the next Start.
                    foreach (string directory in Directory.GetDirectories(_getIcdDirectory))
                    {
                        string folder = Path.GetFileName(directory);
                        // Matches the folder name exactly, ignoring case, while the scan in
                        // QueueWatcherEventHandler accepts any subfolder whose name contains
                        // 'queue'.
                        if (folder != null && folder.ToLower().Equals("queue"))
                        {
                            //Watch for the queue folder being added
                            queueFileWatcher = new FileSystemWatcher
                            {
                                Path = directory,
                                Filter = "*.*",
                                NotifyFilter = NotifyFilters.Attributes
                                             | NotifyFilters.CreationTime
                                             | NotifyFilters.DirectoryName
                                             | NotifyFilters.FileName
                                             | NotifyFilters.LastAccess
                                             | NotifyFilters.LastWrite
                                             | NotifyFilters.Security
                                             | NotifyFilters.Size,
                                EnableRaisingEvents = true
                            };
                            queueFileWatcher.Created += new FileSystemEventHandler(QueueWatcherEventHandler);
                            queueFileWatcher.Changed += new FileSystemEventHandler(QueueWatcherEventHandler);
                            queueFileWatcher.Renamed += new RenamedEventHandler(QueueWatcherEventHandler);
                        }
                    }
                    ICDLibrary.Log.LogInformation("Claims folder file watchers started. ", LogEventIDs.GeneralMethod, "General");
                }
                #endregion

                #region Network Folder Path Watcher Setup
                // When GetSection returns null, no network is registered and GetNetworkName can
                // match none.
                IConfigurationSection networks = ICDConfigurationManager.GetSection("Networks");
                if (networks == null)
                {
                    ICDLibrary.Log.LogInformation("Networks Section does not exist", LogEventIDs.GeneralError, "General");
                    WriteExceptionFile(new ExceptionFormat()
                    {
                        TimeStamp = DateTime.UtcNow,
                        ErrorCode = "0",
                        Exception = "Claims directory does not exist",
                        StackTrace = null,
                        Log = ZENLELIX.Common.Log.LastLines
                    });
                }
                else
                {
                    // Rebuilt from scratch on each Start, so a restart reflects the Networks
                    // section as it stands then.
                    _availableNetworksList = new Dictionary<string, string>();
                    foreach (IConfigurationSection network in networks.GetChildren())
                    {
                        try
                        {
                            // A key already mapped is skipped, so the first entry for a key wins.
                            if (_availableNetworksList.ContainsKey(network.Key))
                                continue;

                            // In folder mode a watcher on the network folder picks up the reply
                            // file written there, matched by the output base name plus '.*'.
                            if (!_usingCCDWSApi)
                            {
                                //Watch for the creation of output files in the network folders
                                var networkFolderWatcher = new FileSystemWatcher
                                {
                                    Path = network.Value,
                                    Filter = Path.GetFileName(_outputFilename) + ".*",
                                    NotifyFilter = NotifyFilters.Attributes
                                             | NotifyFilters.CreationTime
                                             | NotifyFilters.DirectoryName
                                             | NotifyFilters.FileName
                                             | NotifyFilters.LastAccess
                                             | NotifyFilters.LastWrite
                                             | NotifyFilters.Security
                                             | NotifyFilters.Size,
                                    EnableRaisingEvents = true
                                };
                                networkFolderWatcher.Created += new FileSystemEventHandler(NetworkWatcherEventHandler);
                                networkFolderWatcher.Changed += new FileSystemEventHandler(NetworkWatcherEventHandler);
                                networkFolderWatcher.Renamed += new RenamedEventHandler(NetworkWatcherEventHandler);
                                networkFileWatchers.Add(networkFolderWatcher);
                                // The key is added only after the watcher was built. If the folder
                                // is missing, the watcher setup throws, the catch below reports
                                // it, and that network stays out of the map and so out of routing.
                                // GetFullPath gives the form NetworkWatcherEventHandler compares
                                // event folders with.
                                _availableNetworksList.Add(network.Key, Path.GetFullPath(network.Value));
                            }
                            else
                            {
                                //Do watch directory approach.
                                string networkfolder = new DirectoryInfo(network.Value).Name;
                                // API mode stores only the last folder name, e.g. 'NetA' for
                                // C:\Agents\NetA, which DeIdentifyAndProcess passes to the agent.
                                _availableNetworksList.Add(network.Key, networkfolder);
                            }
                        }
                        catch (Exception e)
                        {
                            //Log exception
                            ICDLibrary.Log.LogError(e.Message + " error code - 0", LogEventIDs.GeneralError, "General");
                            //Write to exception file
                            WriteExceptionFile(new ExceptionFormat()
                            {
                                TimeStamp = DateTime.UtcNow,
                                ErrorCode = "0",
                                Exception = e.Message,
                                StackTrace = e.StackTrace,
                                Log = ZENLELIX.Common.Log.LastLines
                            });
                        }

                    }
                    if (!_usingCCDWSApi)
                    {
                        ICDLibrary.Log.LogInformation("Network file watchers started. ", LogEventIDs.GeneralMethod, "General");
                    }
                    else
                    {
                        ICDLibrary.Log.LogInformation("Networks will be reached via " + _ccdwsApiUrl + " ", LogEventIDs.GeneralMethod, "General");
                    }
                }
                #endregion

            }
            catch (Exception e)
            {
                //Log exception
                ICDLibrary.Log.LogError(e.Message + " error code - 0", LogEventIDs.GeneralError, "General");
                //Write to exception file
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "0",
                    Exception = e.Message,
                    StackTrace = e.StackTrace,
                    Log = ZENLELIX.Common.Log.LastLines
                });
            }
        }

        /// <summary>
        /// Probes write access by creating a randomly named file with a one-byte buffer that the OS
        /// deletes when the handle closes, so nothing is left behind. Returns false on any failure,
        /// or rethrows the original exception when throwIfFails is set.
        /// </summary>
        public bool IsDirectoryWritable(string dirPath, bool throwIfFails = false)
        {
            try
            {
                using (var fs = File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                { }
                return true;
            }
            catch
            {
                if (throwIfFails)
                    throw;
                else
                    return false;
            }
        }

        /// <summary>
        /// Disposes every watcher so no more events arrive; an error is logged and written as an
        /// exception file instead of being thrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                claimsFileWatcher.Dispose();
                foreach (FileSystemWatcher networkFileWatch in networkFileWatchers)
                {
                    if (networkFileWatch == null)
                        continue;
                    else
                        networkFileWatch.Dispose();
                }
                queueFileWatcher.Dispose();
            }
            catch (Exception e)
            {
                //Log exception
                ICDLibrary.Log.LogError(e.Message + " error code - 0", LogEventIDs.GeneralError, "General");
                //Write to exception file
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "0",
                    Exception = e.Message,
                    StackTrace = e.StackTrace,
                    Log = ZENLELIX.Common.Log.LastLines
                });
            }
        }

        /// <summary>
        /// Health log shaped as a System.Threading.Timer callback whose state is an AutoResetEvent;
        /// a state of another type makes the cast throw, which is caught and logged. It reports
        /// whether the claim watcher still raises events, and adds a failed-check line when the
        /// claims folder has gone.
        /// </summary>
        private void FSWSanity(object source)
        {
            try
            {
                AutoResetEvent autoEvent = (AutoResetEvent)source;
                if (!Directory.Exists(_getIcdDirectory))
                {
                    ICDLibrary.Log.LogInformation($"Sanity Check Failed, do something fsw status {claimsFileWatcher.EnableRaisingEvents}", LogEventIDs.GeneralMethod, "General");
                }
                //so that we know each 60 seconds if fsw are in still sending events
                ICDLibrary.Log.LogInformation($"Sanity Check passed {claimsFileWatcher.EnableRaisingEvents} ", LogEventIDs.GeneralMethod, "General");

            }
            catch (Exception e)
            {
                ICDLibrary.Log.LogError(e.Message, LogEventIDs.GeneralMethod, "General");
            }
        }
        /// <summary>
        /// Runs when a FileSystemWatcher reports an error, such as an internal buffer overflow or a
        /// lost share. It holds TryInputLock while it waits, checking write access every 60
        /// seconds, so claim input and web requests stay blocked until the folder is writable; then
        /// it rebuilds all watchers.
        /// </summary>
        private void ICDWatcherErrorHandler(object source, ErrorEventArgs e)
        {
            lock (TryInputLock)
            {
                if (!IsRunning)
                {
                    ICDLibrary.Log.LogError("The FileSystemWatcher has detected an error type=" + $"{e.GetException().GetType()}" + ", message=" + $"{e.GetException().Message}", LogEventIDs.GeneralError, "Urgent");

                    // There is no retry limit: the loop ends only when the probe file can be
                    // created.
                    while (!IsDirectoryWritable(_getIcdDirectory))
                    {
                        ICDLibrary.Log.LogError(_getIcdDirectory + ", still unwritable", LogEventIDs.GeneralError, "Urgent");
                        Thread.Sleep(60000);//60000ms => 60s
                    }
                    // Called with TryInputLock still held; Start takes no lock of its own.
                    RestartWatchers();
                }
            }
        }

        /// <summary>
        /// Disables and disposes the current watchers, then calls Start to build new ones from
        /// configuration. EnableRaisingEvents is switched off before each Dispose so no handler
        /// starts on a watcher being torn down.
        /// </summary>
        private void RestartWatchers()
        {
            ICDLibrary.Log.LogInformation("Restarting watchers to recover from detected error... ", LogEventIDs.GeneralError, "General");

            if (claimsFileWatcher != null)
            {
                claimsFileWatcher.EnableRaisingEvents = false;
                claimsFileWatcher.Dispose();
                foreach(FileSystemWatcher networkFileWatcher in networkFileWatchers)
                {
                    networkFileWatcher.EnableRaisingEvents = false;
                    if (networkFileWatcher == null)
                        continue;
                    else
                        networkFileWatcher.Dispose();
                }
                queueFileWatcher.EnableRaisingEvents = false;
                queueFileWatcher.Dispose();

                ICDLibrary.Log.LogInformation("File watchers restarting ", LogEventIDs.GeneralMethod, "General");
            }
            // Start rereads the Networks section and replaces the claim and queue watchers; new
            // network watchers are appended to networkFileWatchers.
            Start();
        }

        /// <summary>
        /// Entry point for claim input events: waits for the writer to release the file, then lets
        /// ProcessInputFile take the first matching input file from the folder, which need not be
        /// the one the event named.
        /// </summary>
        private void ICDWatcherEventHandler(object source, FileSystemEventArgs args)
        {
            lock (TryInputLock)
            {
                // An event may arrive after an earlier event of the same save already renamed the
                // file; File.Exists then fails and the call does nothing.
                if (!IsRunning && File.Exists(args.FullPath))
                {
                    PerformFileLockCheck(new FileInfo(args.FullPath));
                    ProcessInputFile("handler");
                }
            }
        }

        /// <summary>
        /// Only logs; a delete never starts processing. ProcessInputFile itself deletes the input
        /// file when its tracking name already exists, which also raises this event.
        /// </summary>
        private void ICDWatcherDeleteHandler(object source, FileSystemEventArgs args)
        {
            lock (TryLock)
            {
                if (!IsRunning)
                {
                    ICDLibrary.Log.LogError("The FileSystemWatcher has detected a delete", LogEventIDs.GeneralError, "Urgent");
                }
            }
        }

        /// <summary>
        /// Entry point for reply files in a network folder: finds which network the folder belongs
        /// to and hands the file to ProcessOutputFile, all under TryLock.
        /// </summary>
        private void NetworkWatcherEventHandler(object source, FileSystemEventArgs args)
        {
            lock (TryLock)
            {
                if (!IsRunning && File.Exists(args.FullPath))
                {
                    PerformFileLockCheck(new FileInfo(args.FullPath));
                    char[] trimValue = { '\\' };
                    var dir = Path.GetDirectoryName(args.FullPath);
                    // Compares the event folder with each stored full path ignoring case and
                    // backslashes at either end, so C:\Net\A\ and c:\net\a match. With no match
                    // FirstOrDefault yields a default pair whose Key is null, and the reply is
                    // queued with a null network.
                    string networkCode = _availableNetworksList.FirstOrDefault(a => a.Value.Trim(trimValue).ToLower() == dir.Trim(trimValue).ToLower()).Key;
                    ProcessOutputFile(args.FullPath, networkCode);
                }
            }
        }

        /// <summary>
        /// Runs on any change in the Queue folder and rescans the whole folder instead of acting on
        /// the one file named in the event. Exception files are dispatched before claim and
        /// response files, and each path starts one background upload unless it is already in
        /// QueueFilesInProcess.
        /// </summary>
        private void QueueWatcherEventHandler(object source, FileSystemEventArgs args)
        {
            try
            {
                // Takes the first claims subfolder whose name contains 'queue' in any case;
                // without one nothing is sent.
                var directoryName = Directory.GetDirectories(_getIcdDirectory).FirstOrDefault(x => x.ToLower().Contains("queue"));
                if (directoryName == null) return;

                // An upload first renames its file by replacing the first character with '_', so
                // 'exceptions_12.x' becomes '_xceptions_12.x' and no longer contains 'exception';
                // a file being sent therefore drops out of later scans.
                foreach (string path in Directory.GetFiles(directoryName).Where(x => x.ToLower().Contains("exception")))
                {
                    try
                    {
                        lock (TryQueueLock)
                        {
                            lock (QueueFilesInProcess)
                            {
                                // Checked and added under the same lock, so two overlapping scans
                                // can't both start an upload for one path.
                                if (!QueueFilesInProcess.Contains(path))
                                {
                                    // Add the file to the collection.
                                    QueueFilesInProcess.Add(path);
                                    // SendException is async void, so this task finishes at its
                                    // first await; the path is released by SendException itself,
                                    // not here.
                                    Task.Run(() => //Process Exception
                                    {
                                        SendException(path, GetMetadataInformation());
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ICDLibrary.Log.LogError("Error code - UNKNOWN. " + e, LogEventIDs.GeneralError, "General");
                    }
                }
                // Claims and responses go the same way: 'claim...' becomes '_laim...' and
                // 'response...' becomes '_esponse...' once their upload starts.
                foreach (string path in Directory.GetFiles(directoryName).Where(x => x.ToLower().Contains("claim") || x.ToLower().Contains("response")))
                {
                    try
                    {
                        lock (TryQueueLock) //To make sure we only process 1 queue file at any given time
                        {
                            lock (QueueFilesInProcess)
                            {
                                if (!QueueFilesInProcess.Contains(path))
                                {
                                    // Add the file to the collection.
                                    QueueFilesInProcess.Add(path);
                                    Task.Run(() =>
                                    {
                                        SendPayload(path, GetMetadataInformation());
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ICDLibrary.Log.LogError("Error code - UNKNOWN. " + e, LogEventIDs.GeneralError, "General");
                    }
                }
            }
            catch (Exception e)
            {
                ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralError, "General");
            }
        }

        /// <summary>
        /// Web entry point: routes one transaction string directly; DeIdentifyAndProcess treats an
        /// empty newInputFilename as a request with no input file. Holding TryInputLock serializes
        /// it with file-driven input, and _webHostRequest stays set afterwards until
        /// ProcessInputFile clears it.
        /// </summary>
        public static string ProcessWebInput(string transaction, string newInputFilename, ref WebStatus sts)
        {
            lock (TryInputLock)
            {
                _webHostRequest = true;
                return DeIdentifyAndProcess(transaction, newInputFilename, ref sts);
            }
        }

        //ProcessInputFile seems to be called three times due to how the event handler trigger.
        //Setting a boolean does not solve the issue. Acquiring a lock then checking the boolean works however, this process
        //though is still triggered 3 times, only one instance submits the transaction for de-identification and routing.
        //This matter is of no concern as files will be renamed for tracking purposes for ICD.
        public void ProcessInputFile(string source = "")
        {
            // Clears the web flag before routing so the replies of this file-driven transaction
            // are written into the claims folder again.
            _webHostRequest = false;
            StatusCodes statusCode = new StatusCodes();
            try
            {
                lock (TryInputLock)
                {
                    // With InputFileName 'input' the pattern 'input.*' can list several files,
                    // such as 'input.12' and 'input.13'; only the first is handled per call, and a
                    // later event handles the rest.
                    string[] files = Directory.GetFiles(_getIcdDirectory, _inputFilename + ".*");
                    if (files.Length > 0)
                    {
                        // The status object above is only used by the catch at the end.
                        string fileName = files.First();
                        ICDLibrary.Log.LogInformation("Processing input file " + Path.GetFileName(fileName), LogEventIDs.GeneralMethod, "General");
                        FileInfo file = new FileInfo(fileName);
                        _fileExtension = file.Extension;
                        // The tracking name replaces the first character of the base name with
                        // '_', so 'input.12' becomes '_nput.12'; that name no longer matches the
                        // claim watcher filter, so the move doesn't start processing again.
                        // _fileExtension is set first because the output, queue and exception
                        // names of this transaction reuse it.
                        string newInputFilename = ICDLibrary.GetCombinedPath(_getIcdDirectory, "_" + _inputFilename.Remove(0, 1) + _fileExtension);
                        // An older tracking file of the same name is overwritten by copy and
                        // delete, since FileInfo.MoveTo fails when the target exists.
                        if (File.Exists(newInputFilename))
                        {
                            File.Copy(fileName, newInputFilename, true);//Overwrite if already exists
                            File.Delete(fileName);
                        }
                        else
                            file.MoveTo(newInputFilename);

                        //Read system info payload from the file
                        FileInfo file3 = new FileInfo(newInputFilename);
                        string transaction;//Transaction from file
                        // Only the first line is the transaction, read in code page 850, the same
                        // encoding used for network and output files. An empty file gives a null
                        // transaction.
                        using (StreamReader sr = new StreamReader(file3.OpenRead(), CodePagesEncodingProvider.Instance.GetEncoding(850)))
                        {
                            transaction = sr.ReadLine();
                        }

                        WebStatus webStatus = new WebStatus();
                        // The returned status and the WebStatus filled in are not used on this
                        // path; results go out as files.
                        DeIdentifyAndProcess(transaction, newInputFilename, ref webStatus);
                    }
                }
            }
            catch (Exception e)
            {
                // When SetStatusCode accepts the exception message, its Code and Status are
                // logged; otherwise the message is logged with 3000. Either way an exception file
                // with code 3000 is written.
                if (statusCode.SetStatusCode(e.Message))
                {
                    ICDLibrary.Log.LogInformation(statusCode.Code + " - " + statusCode.Status, LogEventIDs.GeneralError, "General");
                }
                else
                {
                    ICDLibrary.Log.LogInformation(e.Message + " error code - 3000", LogEventIDs.GeneralError, "General");
                }
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "3000",
                    Exception = e.Message,
                    StackTrace = e.StackTrace,
                    Log = ZENLELIX.Common.Log.LastLines
                });
            }
        }

        /// <summary>
        /// Folder-mode hand-off of a file transaction: copies the tracking file into the network
        /// folder under the original input name and extension, so '_nput.12' arrives there as
        /// 'input.12'. The tracking file stays in the claims folder.
        /// </summary>
        private static void CopyToNetwork(string newInputFilename, string networkFolder, StatusCodes statuscode)
        {
            ICDLibrary.Log.LogInformation("Moving file to Network " + new DirectoryInfo(networkFolder).Name, LogEventIDs.GeneralMethod, "General");
            //newInputFilename is the old filename before moving to network folder. The extension should be the same.
            var outputFile = ICDLibrary.GetCombinedPath(networkFolder, _inputFilename) + _fileExtension;

            // Held inside TryInputLock on the input path; PerformFileLockCheck below can wait up
            // to the configured lock timeout while both locks are held.
            lock (TryLock)
            {
                if (!IsRunning)
                {
                    try
                    {
                        PerformFileLockCheck(new FileInfo(newInputFilename));
                        if (File.Exists(newInputFilename))
                        {
                            try
                            {
                                // Copy with overwrite replaces any earlier input of the same
                                // sequence left in the network folder.
                                File.Copy(newInputFilename, outputFile, true);//Overwrite if already exists
                                ICDLibrary.Log.LogInformation(Path.GetFileName(newInputFilename) + " moved ", LogEventIDs.GeneralMethod, "General");
                            }
                            catch (Exception e)
                            {
                                // The detailed status handling only runs when networkFolder is
                                // blank; a real folder just logs the exception. Both paths then
                                // write an exception file from statuscode.Status.
                                if (string.IsNullOrWhiteSpace(networkFolder))
                                {
                                    if (statuscode.SetStatusCode(e.Message))
                                    {
                                        ICDLibrary.Log.LogInformation(statuscode.Code + " - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                                    }
                                    else
                                    {
                                        ICDLibrary.Log.LogInformation(e.Message + " error code - 3001", LogEventIDs.GeneralError, "General");
                                        statuscode.SetStatusCode("3001");
                                    }

                                    WriteExceptionFile(new ExceptionFormat()
                                    {
                                        TimeStamp = DateTime.UtcNow,
                                        ErrorCode = statuscode.Status.ToString(),
                                        Exception = e.Message,
                                        StackTrace = e.StackTrace,
                                        Log = ZENLELIX.Common.Log.LastLines
                                    });
                                }
                                else
                                {
                                    ICDLibrary.Log.LogInformation("Error when moving file to network. Status Code UNKOWN. " + e, LogEventIDs.GeneralError, "General");
                                }

                                //Write to exception file
                                WriteExceptionFile(new ExceptionFormat()
                                {
                                    TimeStamp = DateTime.UtcNow,
                                    ErrorCode = statuscode.Status.ToString(),
                                    Exception = e.Message,
                                    StackTrace = e.StackTrace,
                                    Log = ZENLELIX.Common.Log.LastLines
                                });
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        if (statuscode.SetStatusCode(e1.Message))
                        {
                            ICDLibrary.Log.LogInformation(statuscode.Code + " - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                        }
                        else
                        {
                            ICDLibrary.Log.LogInformation(e1.Message + " error code - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                        }
                        WriteExceptionFile(new ExceptionFormat()
                        {
                            TimeStamp = DateTime.UtcNow,
                            ErrorCode = statuscode.ToString(),
                            Exception = e1.Message,
                            StackTrace = e1.StackTrace,
                            Log = ZENLELIX.Common.Log.LastLines
                        });
                    }
                }
            }

        }

        /// <summary>
        /// Web-request counterpart of CopyToNetwork: writes the transaction text itself into the
        /// network folder as the input name plus _fileExtension, which DeIdentifyAndProcess set to
        /// '.' plus the A02 sequence, e.g. 'input.12'. A blank transaction writes nothing.
        /// </summary>
        private static void SendToNetwork(string transaction, string networkFolder, StatusCodes statuscode) //If the claim comes from a webservice, we just need to write to 
        {
            ICDLibrary.Log.LogInformation("Sending transaction to Network " + new DirectoryInfo(networkFolder).Name, LogEventIDs.GeneralMethod, "General");
            var outputFile = ICDLibrary.GetCombinedPath(networkFolder, _inputFilename) + _fileExtension;

            lock (TryLock)
            {
                if (!IsRunning)
                {
                    try
                    {

                        if (!string.IsNullOrWhiteSpace(transaction))
                        {
                            try
                            {
                                //Delete Any claims in that folder if any
                                foreach (string file in Directory.GetFiles(networkFolder, "*put" + _fileExtension))
                                {
                                    // The pattern '*put' plus the extension, e.g. '*put.12',
                                    // matches both 'input.12' and 'output.12' when the base names
                                    // end in 'put', clearing an earlier request or reply for the
                                    // same sequence before the new one is written.
                                    File.Delete(file);
                                }

                                FileInfo file1 = new FileInfo(outputFile);
                                // FileInfo.OpenWrite does not truncate, so without the delete
                                // above a shorter transaction would leave the tail of an older
                                // file of the same name in place. The text is written in code page
                                // 850.
                                using (StreamWriter sw = new StreamWriter(file1.OpenWrite(), CodePagesEncodingProvider.Instance.GetEncoding(850)))
                                {
                                    sw.Write(transaction);
                                }
                                ICDLibrary.Log.LogInformation(Path.GetFileName(outputFile) + " placed in network agent directory", LogEventIDs.GeneralMethod, "General");
                            }
                            catch (Exception e)
                            {
                                if (string.IsNullOrWhiteSpace(networkFolder))
                                {
                                    if (statuscode.SetStatusCode(e.Message))
                                    {
                                        ICDLibrary.Log.LogInformation(statuscode.Code + " - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                                    }
                                    else
                                    {
                                        ICDLibrary.Log.LogInformation(e.Message + " error code - 3001", LogEventIDs.GeneralError, "General");
                                        statuscode.SetStatusCode("3001");
                                    }

                                    WriteExceptionFile(new ExceptionFormat()
                                    {
                                        TimeStamp = DateTime.UtcNow,
                                        ErrorCode = statuscode.Status.ToString(),
                                        Exception = e.Message,
                                        StackTrace = e.StackTrace,
                                        Log = ZENLELIX.Common.Log.LastLines
                                    });
                                }
                                else
                                {
                                    ICDLibrary.Log.LogInformation("Error when moving file to network. Status Code UNKOWN. " + e, LogEventIDs.GeneralError, "General");
                                }

                                //Write to exception file
                                WriteExceptionFile(new ExceptionFormat()
                                {
                                    TimeStamp = DateTime.UtcNow,
                                    ErrorCode = statuscode.Status.ToString(),
                                    Exception = e.Message,
                                    StackTrace = e.StackTrace,
                                    Log = ZENLELIX.Common.Log.LastLines
                                });
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        if (statuscode.SetStatusCode(e1.Message))
                        {
                            ICDLibrary.Log.LogInformation(statuscode.Code + " - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                        }
                        else
                        {
                            ICDLibrary.Log.LogInformation(e1.Message + " error code - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                        }

                        //Write to exception file
                        WriteExceptionFile(new ExceptionFormat()
                        {
                            TimeStamp = DateTime.UtcNow,
                            ErrorCode = statuscode.ToString(),
                            Exception = e1.Message,
                            StackTrace = e1.StackTrace,
                            Log = ZENLELIX.Common.Log.LastLines
                        });
                    }
                }
            }
        }
        
        /// <summary>
        /// Copies a network reply, already renamed in the network folder, into the claims folder as
        /// the output name plus extension, e.g. 'output.12', which is the reply the claims side
        /// reads. Nothing is written for web requests, and a missing claims folder is reported
        /// instead.
        /// </summary>
        private void CopyToICD(string newInputFilename, StatusCodes statuscode)
        {
            if (Directory.Exists(_getIcdDirectory))
            {
                var outputFile = ICDLibrary.GetCombinedPath(_getIcdDirectory, _outputFilename) + _fileExtension;
                // _webHostRequest reflects the most recent entry point: set by ProcessWebInput,
                // cleared by ProcessInputFile.
                if (_webHostRequest)
                {
                    ICDLibrary.Log.LogInformation("Output file not generated, reason : WebHostRequest", LogEventIDs.GeneralError, "General");
                    return;
                }
                lock (TryLock)
                {
                    if (!IsRunning)
                    {
                        // Waits for the renamed reply file to be released before copying it.
                        PerformFileLockCheck(new FileInfo(newInputFilename));
                        if (File.Exists(newInputFilename))
                        {
                            try
                            {
                                File.Copy(newInputFilename, outputFile, true);//Overwrite if already exists
                                ICDLibrary.Log.LogInformation(Path.GetFileName(newInputFilename) + " moved ", LogEventIDs.GeneralMethod, "General");
                            }
                            catch (Exception e)
                            {
                                if (string.IsNullOrWhiteSpace(_getIcdDirectory))
                                {
                                    if (statuscode.SetStatusCode(e.Message))
                                    {
                                        ICDLibrary.Log.LogInformation(statuscode.Code + " - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                                    }
                                    else
                                    {
                                        ICDLibrary.Log.LogInformation(e.Message + " error code - 3000", LogEventIDs.GeneralError, "General");
                                        statuscode.SetStatusCode("3000");
                                    }

                                    WriteExceptionFile(new ExceptionFormat()
                                    {
                                        TimeStamp = DateTime.UtcNow,
                                        ErrorCode = statuscode.Status.ToString(),
                                        Exception = e.Message,
                                        StackTrace = e.StackTrace,
                                        Log = ZENLELIX.Common.Log.LastLines
                                    });
                                }
                                else
                                {
                                    ICDLibrary.Log.LogInformation("Error when moving file to Claim folder. Status Code UNKOWN. " + e, LogEventIDs.GeneralError, "General");
                                }
                                //Write to exception file
                                WriteExceptionFile(new ExceptionFormat()
                                {
                                    TimeStamp = DateTime.UtcNow,
                                    ErrorCode = statuscode.Status.ToString(),
                                    Exception = e.Message,
                                    StackTrace = e.StackTrace,
                                    Log = ZENLELIX.Common.Log.LastLines
                                });
                            }
                        }
                    }
                }
            }
            else
            {
                ICDLibrary.Log.LogInformation("ICD directory does not exist. File " + Path.GetFileName(newInputFilename) + " not moved. ", LogEventIDs.GeneralError, "General");
                //Write to exception file
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = statuscode.Status.ToString(),
                    Exception = "ICD directory does not exist. File " + Path.GetFileName(newInputFilename) + " not moved",
                    StackTrace = null,
                    Log = ZENLELIX.Common.Log.LastLines
                });
            }
        }

        /// <summary>
        /// Fills the thread-static _sequenceNumberHash and _transactionRefHash with SHA-256 of the
        /// sequence or the G01 value followed by InstallationId, encoded as UTF-8 and turned into
        /// text by ICDLibrary.ByteArrayToString. The two parts fail independently: an error in one
        /// is logged with 3010 and the other still runs.
        /// </summary>
        private static void CalculateA02G01HashValues(string sequenceNumber, CDAnetMessage.CDAnetMessage cdamsg, StatusCodes statuscode)
        {
            try
            {
                ICDLibrary.Log.LogInformation("Calculating hash for A02", LogEventIDs.GeneralMethod, "General");
                // For sequence '12' and installation id 'abc' the hashed bytes are those of
                // '12abc'. A null sequence, as for an OutstandingTransactionsAck, hashes the id
                // alone because null concatenates as empty.
                _valueToHash = Encoding.UTF8.GetBytes(sequenceNumber + InstallationId);
                lock (_hasher)
                    _sequenceNumberHash = ICDLibrary.ByteArrayToString(_hasher.ComputeHash(_valueToHash));
                ICDLibrary.Log.LogInformation("A02 hash calculated successfully.", LogEventIDs.GeneralMethod, "General");
            }
            catch (Exception e2)
            {
                if (statuscode.SetStatusCode(e2.Message))
                {
                    ICDLibrary.Log.LogError(statuscode.Code + " - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                }
                else
                {
                    ICDLibrary.Log.LogError(e2.Message + " error code - 3010", LogEventIDs.GeneralError, "General");
                }
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "3010",
                    Exception = e2.Message,
                    StackTrace = e2.StackTrace,
                    Log = ZENLELIX.Common.Log.LastLines
                });
            }
            try
            {
                ICDLibrary.Log.LogInformation("Calculating hash for G01 ", LogEventIDs.GeneralMethod, "General");
                // A missing and a blank G01 both count as empty, giving a null hash rather than a
                // hash of the installation id alone.
                string value = cdamsg.GetFirstFieldValue("G01")?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(value))
                {
                    _transactionRefHash = null;
                    ICDLibrary.Log.LogInformation("G01 value empty and hash not calculated.", LogEventIDs.GeneralMethod, "General");
                }
                else
                {
                    _valueToHash = Encoding.UTF8.GetBytes(value + InstallationId);
                    lock (_hasher)
                        _transactionRefHash = ICDLibrary.ByteArrayToString(_hasher.ComputeHash(_valueToHash));
                    ICDLibrary.Log.LogInformation("G01 hash calculated successfully.", LogEventIDs.GeneralMethod, "General");
                }
            }
            catch (Exception e3)
            {
                if (statuscode.SetStatusCode(e3.Message))
                {
                    ICDLibrary.Log.LogError(statuscode.Code + " - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                }
                else
                {
                    ICDLibrary.Log.LogError(e3.Message + " error code - 3010", LogEventIDs.GeneralError, "General");
                }
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "3010",
                    Exception = e3.Message,
                    StackTrace = e3.StackTrace,
                    Log = ZENLELIX.Common.Log.LastLines
                });
            }
        }

        /// <summary>
        /// Returns true when the response is empty or malformed, so callers proceed only on false.
        /// On success, responseDetails gets the first three comma fields and the payload, all that
        /// follows the third comma, commas included.
        /// </summary>
        public static bool VerifyAgentResponse(string transaction, out OutputTransaction responseDetails, StatusCodes statusCodes)
        {
            bool emptyOrWrongFormat = false;
            responseDetails = new OutputTransaction();
            try
            {
                // Split keeps every field but only the first three are used, so commas inside the
                // payload don't disturb them. A null transaction throws here and lands in the
                // catch, which returns true.
                string[] inputSplit = transaction.Split(',');
                // Finds the third comma with three nested IndexOf calls: for '12,0000,.12,PAYLOAD'
                // the commas sit at 2, 7 and 11, so the payload starts at index 12. The result is
                // negative only when the line has no comma at all; Substring(0) then keeps the
                // whole string.
                int jsonIndex = transaction.IndexOf(',', transaction.IndexOf(',', transaction.IndexOf(',') + 1) + 1);
                transaction = transaction.Substring(jsonIndex + 1);
                if (string.IsNullOrWhiteSpace(transaction) || jsonIndex < 0)
                {
                    // A comma-less line that starts with 'itrans', in any case, passes this check;
                    // a blank payload or any other comma-less line is flagged with 3002.
                    if (!transaction.ToLower().StartsWith("itrans"))
                    {
                        ICDLibrary.Log.LogInformation("Empty or wrong format for payload." + transaction, LogEventIDs.GeneralError, "General");
                        statusCodes.SetStatusCode("3002");
                        WriteExceptionFile(new ExceptionFormat()
                        {
                            TimeStamp = DateTime.UtcNow,
                            ErrorCode = "3002",
                            Exception = "Empty or wrong format for payload.",
                            StackTrace = null,
                            Log = ZENLELIX.Common.Log.LastLines
                        });
                        emptyOrWrongFormat = true;
                    }
                }

                if (!emptyOrWrongFormat)
                {
                    // Field order is office sequence, status, file sequence. With fewer than three
                    // fields these indexes throw and the catch reports 3002.
                    responseDetails.OfficeSequenceNumber = inputSplit[0];
                    responseDetails.Status = inputSplit[1];
                    responseDetails.FileSequenceNumber = inputSplit[2];
                    responseDetails.Payload = transaction;
                }
            }
            catch (Exception e)
            {
                ICDLibrary.Log.LogInformation("Empty or wrong format for payload." + transaction, LogEventIDs.GeneralError, "General");
                statusCodes.SetStatusCode("3002");
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "3002",
                    Exception = "Empty or wrong format for payload.",
                    StackTrace = e.StackTrace,
                    Log = ZENLELIX.Common.Log.LastLines
                });
                emptyOrWrongFormat = true;
            }
            return emptyOrWrongFormat;
        }

        //ProcessOutputFile seems to be called three times due to how the event handler trigger.
        //Setting a boolean does not solve the issue. Acquiring a lock then checking the boolean works however, this process
        //though is still triggered 3 times, only one instance submits the transaction for de-identification and routing.
        //This matter is of no concern as files will be renamed for tracking purposes for ICD.
        public void ProcessOutputFile(string networkFilePath, string networkCode)
        {
            // Handles every reply file in the folder of networkFilePath, not only the one that
            // raised the event. For each: rename it in place, read its line, copy it to the claims
            // folder through CopyToICD, then mask and queue it. An empty or malformed reply is
            // copied or reported and ends the method.
            StatusCodes statusCode = new StatusCodes();
            string networkFolderPath = "", failedNetwork = "";
            string transaction = "";
            string directoryName = "";
            try
            {
                // A path without a directory part leaves directoryName empty and nothing is
                // processed.
                directoryName = Path.GetDirectoryName(networkFilePath);
            }
            catch (Exception e)
            {
                //Write to exception file
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "0",
                    Exception = e.Message,
                    StackTrace = e.StackTrace,
                    Log = ZENLELIX.Common.Log.LastLines
                });
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(directoryName))
                {
                    //Process Network Output file. May or may not be available hence a wildcard.
                    foreach (string file in Directory.GetFiles(directoryName, _outputFilename + ".*"))
                    {
                        ICDLibrary.Log.LogInformation("Processing output file " + Path.GetFileName(file), LogEventIDs.GeneralMethod, "General");
                        FileInfo file2 = new FileInfo(file);
                        _fileExtension = file2.Extension;
                        // The renamed file's name starts with '-' in place of the base name's
                        // first character, so 'output.12' becomes '-utput.12' in the same folder;
                        // that no longer matches the watcher's 'output.*' filter, so the rename
                        // brings no new work.
                        string newFileName = ICDLibrary.GetCombinedPath(directoryName, "-") + _outputFilename.Remove(0, 1) + _fileExtension;
                        if (File.Exists(newFileName))
                        {
                            File.Copy(file, newFileName, true);//Overwrite if already exists
                            File.Delete(file);
                        }
                        else
                            file2.MoveTo(newFileName);

                        //Show the transaction file
                        FileInfo file3 = new FileInfo(newFileName);
                        // The line is expected to carry three leading comma fields before the
                        // payload, the shape VerifyAgentResponse also splits.
                        using (StreamReader sr = new StreamReader(file3.OpenRead(), CodePagesEncodingProvider.Instance.GetEncoding(850)))
                        {
                            transaction = sr.ReadLine();
                        }

                        if (!string.IsNullOrWhiteSpace(transaction))
                        {
                            try
                            {
                                // Same third-comma search as VerifyAgentResponse; transaction is
                                // cut down to the payload, while the file copied to the claims
                                // folder keeps the full line.
                                int jsonIndex = transaction.IndexOf(',', transaction.IndexOf(',', transaction.IndexOf(',') + 1) + 1);
                                transaction = transaction.Substring(jsonIndex + 1);

                                //Validate if empty string or claim format before any other action
                                if (string.IsNullOrWhiteSpace(transaction) || jsonIndex < 0)
                                {
                                    // A blank or comma-less payload not starting with 'itrans' is
                                    // still copied to the claims folder so the claims side gets
                                    // its reply, but it is neither masked nor queued, and
                                    // returning here leaves any further reply files for a later
                                    // event.
                                    if (!transaction.ToLower().StartsWith("itrans"))
                                    {
                                        ICDLibrary.Log.LogInformation("Empty or wrong format for payload. File " + Path.GetFileName(newFileName), LogEventIDs.GeneralError, "General");
                                        WriteExceptionFile(new ExceptionFormat()
                                        {
                                            TimeStamp = DateTime.UtcNow,
                                            ErrorCode = "3002",
                                            Exception = "Empty or wrong format for payload.",
                                            StackTrace = null,
                                            Log = ZENLELIX.Common.Log.LastLines
                                        });
                                        ICDLibrary.Log.LogInformation("Moving " + Path.GetFileName(newFileName) + " from " + Path.GetFileName(Path.GetDirectoryName(newFileName)) + " network to ICD ", LogEventIDs.GeneralMethod, "General");
                                        //Rename the file and move to input to be tracked
                                        CopyToICD(newFileName, statusCode);
                                        return;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // This catch only returns when transaction is blank; otherwise
                                // processing continues below with whatever transaction holds.
                                ICDLibrary.Log.LogError("Wrong claim format. File " + Path.GetFileName(newFileName), LogEventIDs.GeneralError, "General");
                                if (string.IsNullOrWhiteSpace(transaction))
                                {
                                    WriteExceptionFile(new ExceptionFormat()
                                    {
                                        TimeStamp = DateTime.UtcNow,
                                        ErrorCode = "3002",
                                        Exception = "Wrong claim format.",
                                        StackTrace = e.StackTrace,
                                        Log = ZENLELIX.Common.Log.LastLines
                                    });
                                    ICDLibrary.Log.LogInformation("Moving " + Path.GetFileName(newFileName) + " from " + Path.GetFileName(Path.GetDirectoryName(newFileName)) + " network to ICD ", LogEventIDs.GeneralMethod, "General");
                                    //Rename the file and move to input to be tracked
                                    CopyToICD(newFileName, statusCode);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // A reply file with an empty first line is not copied to the claims
                            // folder; the method stops here.
                            ICDLibrary.Log.LogInformation("Empty payload detected. File " + Path.GetFileName(newFileName), LogEventIDs.GeneralError, "General");
                            WriteExceptionFile(new ExceptionFormat()
                            {
                                TimeStamp = DateTime.UtcNow,
                                ErrorCode = "3002",
                                Exception = "Empty payload detected.",
                                StackTrace = null,
                                Log = ZENLELIX.Common.Log.LastLines
                            });
                            return;
                        }

                        ICDLibrary.Log.LogInformation("Moving " + Path.GetFileName(newFileName) + " from " + Path.GetFileName(Path.GetDirectoryName(newFileName)) + " network to ICD ", LogEventIDs.GeneralMethod, "General");
                        //Rename the file and move to input to be tracked
                        CopyToICD(newFileName, statusCode);

                        //Transform for queue information extraction
                        CDAnetMessage.CDAnetMessage cdamsg = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(transaction);
                        // Provider and office ids are read before masking so the queue record
                        // carries the real values, while its Claim field gets the masked text.
                        string providerId = cdamsg.B01, officeId = cdamsg.B02;
                        // failedNetwork holds the reply's A02 sequence, or null for an
                        // OutstandingTransactionsAck; a sequence of '0' skips hashing.
                        failedNetwork = (cdamsg is CDAnetMessage.Version2.OutstandingTransactionsAck) ? null : (cdamsg.A02.ToString());

                        //Calculate Sequence number hash & The rest
                        if (failedNetwork != "0")
                            CalculateA02G01HashValues(failedNetwork, cdamsg, statusCode);

                        //Insert code calling all DeID here
                        string newClaim = "";
                        try
                        {
                            ICDLibrary.Log.LogInformation("Start Claim De-Identification ", LogEventIDs.GeneralMethod, "General");
                            // 'output' tells DeIdentifyClaim not to write an error output file for
                            // an unknown version, since the reply has already been copied. A
                            // failure leaves newClaim empty and the record is still queued.
                            newClaim = EncodeNewClaim(DeIdentifyClaim("output", transaction, failedNetwork));
                            ICDLibrary.Log.LogInformation("Claim De-Identification completed ", LogEventIDs.GeneralMethod, "General");
                        }
                        catch (Exception e2)
                        {
                            if (statusCode.SetStatusCode(e2.Message))
                            {
                                ICDLibrary.Log.LogError(statusCode.Code + " - " + statusCode.Status, LogEventIDs.GeneralError, "General");
                            }
                            else
                            {
                                ICDLibrary.Log.LogError(e2.Message + " error code - 3007", LogEventIDs.GeneralError, "General");
                            }

                            WriteExceptionFile(new ExceptionFormat()
                            {
                                TimeStamp = DateTime.UtcNow,
                                ErrorCode = "3007",
                                Exception = "Unable to successfully de-identify payload / Error occurred when de-identifying payload.",
                                StackTrace = e2.StackTrace,
                                Log = ZENLELIX.Common.Log.LastLines
                            });
                        }

                        ICDLibrary.Log.LogInformation("Writing payload to queue ", LogEventIDs.GeneralMethod, "General");
                        // Version is padded to two digits, so '2' becomes '02'. The carrier is E01
                        // for type 07 messages cast to CoordinationOfBenefit and A05 otherwise,
                        // padded to six digits, so 123 becomes '000123'.
                        PayloadQueueFormat payloadQueue = new PayloadQueueFormat()
                        {
                            TimeStamp = DateTime.UtcNow,
                            Network = networkCode,
                            Version = (cdamsg.A03.ToString().Length < 2) ? cdamsg.A03.ToString().PadLeft(2, '0') : cdamsg.A03.ToString(),
                            Type = cdamsg.A04.ToString(),
                            ProviderID = providerId,
                            OfficeID = officeId,
                            Claim = newClaim,
                            Carrier = (cdamsg.A04 == "07") ? ((CDAnetMessage.Version4.CoordinationOfBenefit)cdamsg).E01.ToString().PadLeft(6, '0') : cdamsg.A05.ToString().PadLeft(6, '0'),
                            SequenceNumberHash = _sequenceNumberHash,
                            TransactionReferenceHash = _transactionRefHash
                        };
                        // Queued as 'response' plus extension plus time stamp in the Queue folder,
                        // which QueueWatcherEventHandler then uploads.
                        WritePayloadToQueue("response", payloadQueue, newClaim, networkCode);
                        ICDLibrary.Log.LogInformation("Queue write completed ", LogEventIDs.GeneralMethod, "General");

                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure is reported as 3001 and answered with an output file built
                // from failedNetwork, which is the sequence when parsing got that far, null for an
                // acknowledgement and empty otherwise, plus the transaction read so far.
                if (statusCode.SetStatusCode("3001"))
                {
                    ICDLibrary.Log.LogError(String.Format("{0}-{1}. Network Code: {2}, Network File Path: {3}", statusCode.Code, statusCode.Status, networkCode, networkFilePath), LogEventIDs.GeneralError, "General");
                }
                else
                {
                    ICDLibrary.Log.LogError("Error code - 3001. Network Code: " + networkCode + ", Network File Path: " + networkFilePath, LogEventIDs.GeneralError, "General");
                    statusCode.SetStatusCode("3001");
                }
                CreateOutputFile(failedNetwork, statusCode.Status.ToString(), transaction);
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "3001",
                    Exception = "ICD cannot access one of the Network folders (" + networkFolderPath + ")" + e.Message,
                    StackTrace = e.StackTrace,
                    Log = ZENLELIX.Common.Log.LastLines
                });
            }
        }

        public static void ProcessAgentOutput(string transaction, string errCode, string sequenceNumber, string networkCode)
        {
            // Handles a reply that came through the CCDWS API or the restricted list rather than a
            // folder: first writes the output file for the claims side, then, if the message has
            // B01 and B02, masks it and queues a 'response' record. Unlike ProcessOutputFile the
            // carrier here is always A05.
            StatusCodes statusCode = new StatusCodes();
            //Create Output File first
            CreateOutputFile(sequenceNumber, errCode, transaction);

            //Transform for queue information extraction
            try
            {
                CDAnetMessage.CDAnetMessage cdamsg = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(transaction);
                // Without B01 or B02 no hash, masking or queue record is made.
                if (IsValid(cdamsg))
                {
                    ICDLibrary.Log.LogInformation("Processing output response, Claim Sequence # " + sequenceNumber, LogEventIDs.GeneralMethod, "General");

                    string providerId = cdamsg.B01, officeId = cdamsg.B02;
                    // The sequence argument is replaced by the reply's own A02, or by null for an
                    // OutstandingTransactionsAck.
                    sequenceNumber = (cdamsg is CDAnetMessage.Version2.OutstandingTransactionsAck) ? null : (cdamsg.A02.ToString());

                    //Calculate Sequence number hash & The rest
                    if (sequenceNumber != "0")
                        CalculateA02G01HashValues(sequenceNumber, cdamsg, statusCode);

                    //Insert code calling all DeID here
                    string newClaim = "";
                    try
                    {
                        ICDLibrary.Log.LogInformation("Start Claim De-Identification ", LogEventIDs.GeneralMethod, "General");
                        newClaim = EncodeNewClaim(DeIdentifyClaim("output", transaction, sequenceNumber));
                        ICDLibrary.Log.LogInformation("Claim De-Identification completed ", LogEventIDs.GeneralMethod, "General");
                    }
                    catch (Exception e2)
                    {
                        if (statusCode.SetStatusCode(e2.Message))
                        {
                            ICDLibrary.Log.LogError(statusCode.Code + " - " + statusCode.Status, LogEventIDs.GeneralError, "General");
                        }
                        else
                        {
                            ICDLibrary.Log.LogError(e2.Message + " error code - 3007", LogEventIDs.GeneralError, "General");
                        }
                        WriteExceptionFile(new ExceptionFormat()
                        {
                            TimeStamp = DateTime.UtcNow,
                            ErrorCode = "3007",
                            Exception = "Unable to successfully de-identify payload / Error occurred when de-identifying payload.",
                            StackTrace = e2.StackTrace,
                            Log = ZENLELIX.Common.Log.LastLines
                        });
                    }
                    ICDLibrary.Log.LogInformation("Writing response payload to queue ", LogEventIDs.GeneralMethod, "General");
                    PayloadQueueFormat payloadQueue = new PayloadQueueFormat()
                    {
                        TimeStamp = DateTime.UtcNow,
                        Network = networkCode,
                        Version = (cdamsg.A03.ToString().Length < 2) ? cdamsg.A03.ToString().PadLeft(2, '0') : cdamsg.A03.ToString(),
                        Type = cdamsg.A04.ToString(),
                        ProviderID = providerId,
                        OfficeID = officeId,
                        Claim = newClaim,
                        Carrier = cdamsg.A05.ToString().PadLeft(6, '0'),
                        SequenceNumberHash = _sequenceNumberHash,
                        TransactionReferenceHash = _transactionRefHash
                    };
                    WritePayloadToQueue("response", payloadQueue, newClaim, networkCode);
                    ICDLibrary.Log.LogInformation("Queue write completed ", LogEventIDs.GeneralMethod, "General");
                }
                else
                {
                    // An unusable reply still has its output file, written above, but only an
                    // exception file is added, no queue record.
                    WriteExceptionFile(new ExceptionFormat()
                    {
                        TimeStamp = DateTime.UtcNow,
                        ErrorCode = "3002",
                        Exception = "Empty or wrong format for payload.",
                        StackTrace = null,
                        Log = ZENLELIX.Common.Log.LastLines
                    });
                }

            }
            catch (Exception e)
            {
                ICDLibrary.Log.LogError("While Processing Output response. Error code - 3001", LogEventIDs.GeneralError, "General");
                statusCode.SetStatusCode("3001");
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "3001",
                    Exception = "While Processing Output response" + e.Message,
                    StackTrace = e.StackTrace,
                    Log = ZENLELIX.Common.Log.LastLines
                });
            }
        }

        /// <summary>
        /// Blocks until the file can be opened with FileShare.None, meaning no other handle holds
        /// it, or until FileLockTimeoutInSeconds (default 5) has elapsed, then lets the caller go
        /// on either way. A missing file returns at once.
        /// </summary>
        public static void PerformFileLockCheck(FileInfo file)
        {
            if (!file.Exists)
                return;
            //Make check configurable so mainframe files being sent do not have to wait for lockTimeout before being sent to ITS 
            string lockTimeoutString = ICDConfigurationManager.GetValueFromSection("ICD", "FileLockTimeoutInSeconds");
            // A blank setting gives 5; a non-numeric one makes int.Parse throw to the caller. A
            // timeout of 0 still makes one attempt, because the do-while tests after its body.
            int lockTimeout = int.Parse(string.IsNullOrWhiteSpace(lockTimeoutString) ? "5" : lockTimeoutString);
            DateTime elapsedTime = DateTime.Now;
            bool? isFileLocked;
            do
            {
                try
                {
                    // Only IOException counts as locked; other errors, such as denied access,
                    // propagate to the caller.
                    using (FileStream _fileStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        isFileLocked = false;
                    }
                }
                catch (IOException)
                {
                    isFileLocked = true;
                    // One-second pause between tries, so a 5-second timeout gives about five
                    // attempts.
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
                if (isFileLocked == false)
                {
                    break;
                }
            } while ((DateTime.Now - elapsedTime).TotalSeconds < lockTimeout);

            // A file still locked after the timeout only produces a warning; the caller proceeds
            // and may meet the lock in its own file operation.
            if (isFileLocked == true)
            {
                ICDLibrary.Log.LogWarning($"File: {file.FullName} is still locked after {lockTimeout} seconds. Next action will be continued without waiting for file lock release.", LogEventIDs.GeneralInfo, "General");
            }
        }

        /// <summary>
        /// Picks one entry at random by weight. percentageList must hold cumulative values in
        /// ascending order, as GetNetworkName builds them, with percentageTotal equal to the last
        /// one. Returns an empty Network when the total is 0, or when the list is empty and the
        /// total under 100.
        /// </summary>
        public static Network RandomWeightedPercentage(List<Network> percentageList, int percentageTotal)
        {
            Network network = new Network();
            if (percentageTotal == 0)
            {
                ICDLibrary.Log.LogInformation("NCPL required parameter \"load\" is missing from the network definition", LogEventIDs.GeneralMethod, "General");
                return network;
            }
            if (percentageTotal < 100 && percentageList.Count == 0)
            {
                ICDLibrary.Log.LogInformation("NCPL load ratio is less than 100%", LogEventIDs.GeneralMethod, "General");
                return network;
            }
            // randVal is uniform over 1..percentageTotal; Random.Next excludes its upper bound,
            // hence the + 1.
            int randVal = new Random().Next(1, percentageTotal + 1);
            // Aggregate keeps the first entry whose cumulative value is at least randVal: with
            // loads 20, 30 and 50 (cumulative 20, 50, 100) and randVal 40, the first step rejects
            // 20 and takes the second entry, and the next step keeps it since 40 <= 50. A
            // one-entry list returns that entry without comparing.
            network = percentageList.Aggregate((x, y) => randVal <= x.Percentage ? x : y);
            return network;
        }

        /// <summary>
        /// Usable only when both provider id B01 and office id B02 are present; version and type
        /// are not checked here.
        /// </summary>
        public static bool IsValid(CDAnetMessage.CDAnetMessage cdaMessage)
        {
            return cdaMessage.B01 != null && cdaMessage.B02 != null;
        }

        /// <summary>
        /// Public way to resend what is left in UnprocessedITSFiles; it does nothing when that
        /// folder doesn't exist and only logs errors.
        /// </summary>
        public static void Trigger_SendUnprocessedExceptionAndClaim()
        {
            if (Directory.Exists(_unprocessedDirectory))
            {
                try
                {
                    SendUnprocessedExceptionAndClaim(_unprocessedDirectory);
                }
                catch (Exception e)
                {
                    ICDLibrary.Log.LogInformation("Error sending unprocessed ITS files if any. " + e, LogEventIDs.GeneralMethod, "General");
                }
            }
        }

        /// <summary>
        /// Chooses the network for a carrier id from ICDLibrary.CarrierList: the first carrier
        /// whose CarrierBin parses to carrierId, restricted to its networks present in
        /// _availableNetworksList, then drawn by their Percentage loads. errorCode is 3003 for an
        /// unknown carrier, 0000 for a match, or 3001 when any of the carrier's networks is not
        /// configured, even if another one was chosen.
        /// </summary>
        public static string GetNetworkName(int carrierId, out string errorCode)//pass by reference
        {
            List<Carrier> carrierInfo = ICDLibrary.CarrierList;
            // Stays 3003 when the list is empty or no carrier matches, and an empty name is
            // returned.
            errorCode = "3003";
            if (carrierInfo == null || carrierInfo.Count == 0)
            {
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "0",
                    Exception = $"No carrier list available. Possible NCPLRead error",
                    StackTrace = null,
                    Log = ZENLELIX.Common.Log.LastLines
                });
                return "";
            }
            string name = "";
            bool isFound = false;
            foreach (Carrier carrier in carrierInfo)
            {
                // int.Parse throws on a CarrierBin that isn't a whole number, and that exception
                // propagates out of this method.
                if (carrierId == int.Parse(carrier.CarrierBin))
                {
                    errorCode = "0000";
                    List<Network> networkList = carrier.Networks;
                    List<Network> nonDefaultPercentageList = new List<Network>();
                    int percentageTotal = 0;
                    foreach (Network networkPair in networkList)
                    {
                        // Matching is by substring of the configured key, so a network id 'NET' is
                        // accepted when a key 'NET2' is configured.
                        if (_availableNetworksList.Any(stringToCheck => stringToCheck.Key.Contains(networkPair.NetworkId)))
                        {
                            percentageTotal += networkPair.Percentage;
                            // Stores the running total rather than the network's own load: loads
                            // 30 and 70 become 30 and 100, the form RandomWeightedPercentage
                            // needs.
                            nonDefaultPercentageList.Add(new Network { NetworkId = networkPair.NetworkId, Percentage = percentageTotal });
                        }
                        else
                        {
                            errorCode = "3001";
                        }
                    }

                    if (nonDefaultPercentageList.Count == 0)
                        return "";
                    // Only reached with at least one entry, so Aggregate inside never sees an
                    // empty list.
                    Network selectedNetwork = RandomWeightedPercentage(nonDefaultPercentageList, percentageTotal);
                    if (selectedNetwork != null)
                    {
                        name = selectedNetwork.NetworkId;
                        isFound = true;
                    }
                }
                if (isFound)
                    break;
            }
            return name;
        }

        /// <summary>
        /// Resends leftovers from a folder, normally UnprocessedITSFiles: exception files first,
        /// then names containing 'claim', then 'cesponse', each dispatched once through
        /// QueueFilesInProcess. Deletion afterwards applies only in the unprocessed folder, outside
        /// debug log level, and only to names starting with '_'.
        /// </summary>
        public static void SendUnprocessedExceptionAndClaim(string directoryName)
        {
            if (directoryName == null)
                return;

            // Exceptions moved back by ReverseRename carry their 'e' again, so '_xceptions_12.x'
            // returns as 'exceptions_12.x' and matches here.
            foreach (string path in Directory.GetFiles(directoryName).Where(x => x.ToLower().Contains("exception")))
            {
                try
                {
                    // The folder check only decides logging and deletion; dispatch happens for any
                    // folder passed in.
                    if (directoryName.ToLower().Equals(_unprocessedDirectory.ToLower()))
                    {
                        ICDLibrary.Log.LogInformation("Sending unprocessed ITS file " + Path.GetFileName(path), LogEventIDs.GeneralMethod, "General");
                    }
                    lock (TryQueueLock)
                    {
                        lock (QueueFilesInProcess)
                        {
                            if (!QueueFilesInProcess.Contains(path))
                            {
                                // Add the file to the collection.
                                QueueFilesInProcess.Add(path);
                                Task.Run(() =>
                                {
                                    SendException(path, GetMetadataInformation());
                                });
                            }
                        }
                    }
                    if (directoryName.ToLower().Equals(_unprocessedDirectory.ToLower()))
                    {
                        ICDLibrary.Log.LogInformation("Completed sending unprocessed ITS file " + Path.GetFileName(path), LogEventIDs.GeneralMethod, "General");

                        // Debug log level keeps the files for inspection.
                        if (_logLevel.ToLower().Equals("debug"))
                        {
                            ICDLibrary.Log.LogInformation("File " + Path.GetFileName(path) + " not deleted.", LogEventIDs.GeneralMethod, "General");
                        }
                        else
                        {
                            ICDLibrary.Log.LogInformation("Deleting processed file " + Path.GetFileName(path), LogEventIDs.GeneralMethod, "General");
                            //Delete json file after successful send to 
                            string a = Path.GetFileName(path);
                            if (a != null && a.StartsWith("_"))
                            {
                                if (File.Exists(path))
                                {
                                    File.Delete(path);//Only delete if we know it has been sent to ITS, may be useful for another restart before proper processing of files
                                }
                            }
                            ICDLibrary.Log.LogInformation(Path.GetFileName(path) + " file deleted ", LogEventIDs.GeneralMethod, "General");
                        }
                    }
                }
                catch (Exception e)
                {
                    ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralError, "General");
                }
            }
            foreach (string path in Directory.GetFiles(directoryName).Where(x => x.ToLower().Contains("claim")))
            {
                try
                {
                    if (directoryName.ToLower().Equals(_unprocessedDirectory.ToLower()))
                    {
                        ICDLibrary.Log.LogInformation("Sending unprocessed ITS file " + Path.GetFileName(path), LogEventIDs.GeneralMethod, "General");
                    }
                    lock (TryQueueLock)
                    {
                        lock (QueueFilesInProcess)
                        {
                            if (!QueueFilesInProcess.Contains(path))
                            {
                                // Add the file to the collection.
                                QueueFilesInProcess.Add(path);
                                Task.Run(() =>
                                {
                                    SendPayload(path, GetMetadataInformation());
                                });
                            }
                        }
                    }
                    if (directoryName.ToLower().Equals(_unprocessedDirectory.ToLower()))
                    {
                        ICDLibrary.Log.LogInformation("Completed sending unprocessed ITS file " + Path.GetFileName(path), LogEventIDs.GeneralMethod, "General");

                        if (_logLevel.ToLower().Equals("debug"))
                        {
                            ICDLibrary.Log.LogInformation("File " + Path.GetFileName(path) + " not deleted.", LogEventIDs.GeneralMethod, "General");
                        }
                        else
                        {
                            ICDLibrary.Log.LogInformation("Deleting processed file " + Path.GetFileName(path), LogEventIDs.GeneralMethod, "General");
                            //Delete json file after successful send to 
                            string a = Path.GetFileName(path);
                            if (a != null && a.StartsWith("_"))
                            {
                                if (File.Exists(path))
                                {
                                    File.Delete(path);//Only delete if we know it has been sent to ITS, may be useful for another restart before proper processing of files
                                }
                            }
                            ICDLibrary.Log.LogInformation(Path.GetFileName(path) + " file deleted ", LogEventIDs.GeneralMethod, "General");
                        }
                    }
                }
                catch (Exception e)
                {
                    ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralError, "General");
                }
            }
            // ReverseRename sets the first character of every claim-type file to 'c', so a
            // response '_esponse.12_x' comes back as 'cesponse.12_x'; this scan picks those up.
            foreach (string path in Directory.GetFiles(directoryName).Where(x => x.ToLower().Contains("cesponse")))
            {
                try
                {
                    if (directoryName.ToLower().Equals(_unprocessedDirectory.ToLower()))
                    {
                        ICDLibrary.Log.LogInformation("Sending unprocessed ITS file " + Path.GetFileName(path), LogEventIDs.GeneralMethod, "General");
                    }
                    lock (TryQueueLock) //To make sure we only process 1 queue file at any given time
                    {
                        lock (QueueFilesInProcess)
                        {
                            if (!QueueFilesInProcess.Contains(path))
                            {
                                // Add the file to the collection.
                                QueueFilesInProcess.Add(path);
                                Task.Run(() =>
                                {
                                    SendPayload(path, GetMetadataInformation());
                                });
                            }
                        }
                    }

                    if (directoryName.ToLower().Equals(_unprocessedDirectory.ToLower()))
                    {
                        ICDLibrary.Log.LogInformation("Completed sending unprocessed ITS file " + Path.GetFileName(path), LogEventIDs.GeneralMethod, "General");

                        if (_logLevel.ToLower().Equals("debug"))
                        {
                            ICDLibrary.Log.LogInformation("File " + Path.GetFileName(path) + " not deleted.", LogEventIDs.GeneralMethod, "General");
                        }
                        else
                        {
                            ICDLibrary.Log.LogInformation("Deleting processed file " + Path.GetFileName(path), LogEventIDs.GeneralMethod, "General");
                            //Delete json file after successful send to 
                            string a = Path.GetFileName(path);
                            if (a != null && a.StartsWith("_"))
                            {
                                if (File.Exists(path))
                                {
                                    File.Delete(path);//Only delete if we know it has been sent to ITS, may be useful for another restart before proper processing of files
                                }
                            }
                            ICDLibrary.Log.LogInformation(Path.GetFileName(path) + " file deleted ", LogEventIDs.GeneralMethod, "General");
                        }
                    }
                }
                catch (Exception e)
                {
                    ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralError, "General");
                }
            }
        }

        /// <summary>
        /// Parses the transaction and applies the masking for its version:
        /// OutstandingTransactionsAck and version 02 use DeIdentifyV2Claim, 04 uses
        /// DeIdentifyV4Claim. Any other version returns an empty string after logging 3002, and for
        /// 'input' also writes an error output file for the sequence.
        /// </summary>
        public static string DeIdentifyClaim(string fileType, string transaction, string sequenceNumber)
        {
            StatusCodes statusCode = new StatusCodes();
            CDAnetMessage.CDAnetMessage cdamsg = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(transaction);
            // The acknowledgement type is checked before A03, so it always gets version 02 masking
            // whatever its version field says.
            if (cdamsg is CDAnetMessage.Version2.OutstandingTransactionsAck)
            {
                return DeIdentifyV2Claim(cdamsg);
            }
            switch (cdamsg.A03)
            {
                case "02":
                    return DeIdentifyV2Claim(cdamsg);
                case "04":
                    return DeIdentifyV4Claim(cdamsg);
            }
            //Write output file with error code if input file
            if (fileType.ToLower().Equals("input"))
            {
                // Only input transactions get this reply file; for replies the claims side already
                // has the real reply.
                CreateOutputFile(sequenceNumber, "3002", "");
            }

            if (statusCode.SetStatusCode("3002"))
            {
                ICDLibrary.Log.LogInformation(statusCode.Code + "-" + statusCode.Status + ". " + "Invalid Version: " + cdamsg.A03 + ", Invalid Type: " + cdamsg.A04, LogEventIDs.GeneralError, "General");
            }
            else
            {
                ICDLibrary.Log.LogInformation("Error code - 3002. " + "Invalid Version: " + cdamsg.A03 + ", Invalid Type: " + cdamsg.A04, LogEventIDs.GeneralError, "General");
                statusCode.SetStatusCode("3002");
            }

            //Write to exception file
            WriteExceptionFile(new ExceptionFormat()
            {
                TimeStamp = DateTime.UtcNow,
                ErrorCode = "3002",
                Exception = statusCode.Code,
                StackTrace = null,
                Log = ZENLELIX.Common.Log.LastLines
            });
            return "";
        }

        /// <summary>
        /// Appends the exception as indented JSON to a new file in the Queue folder, named
        /// 'exceptions_' plus the current extension without its dot (or 'General' when none is set)
        /// plus a time stamp, e.g. 'exceptions_12.&lt;stamp&gt;'; QueueWatcherEventHandler then
        /// uploads it. Failures are only logged, so callers never see an error from here.
        /// </summary>
        public static void WriteExceptionFile(ExceptionFormat exceptions)
        {
            try
            {
                // Creates the claims folder's Queue subfolder when _queueFolder is missing.
                if (!Directory.Exists(_queueFolder))
                {
                    Directory.CreateDirectory(ICDLibrary.GetCombinedPath(_getIcdDirectory, "Queue"));
                }
                //Serialize to json the error code property & exception string property
                var json = JsonConvert.SerializeObject(exceptions, Formatting.Indented);
                string fileName = "";
                if (!string.IsNullOrWhiteSpace(_fileExtension))
                {
                    // GetNewExtension has millisecond resolution, so two exceptions in one
                    // millisecond would share a name; a '1' is then appended. A third in the same
                    // millisecond may append to the '1' file, which File.AppendAllText allows.
                    fileName = Path.GetFullPath(ICDLibrary.GetCombinedPath(_queueFolder, "exceptions_" + _fileExtension.Remove(0, 1) + ".") + GetNewExtension());
                    if (File.Exists(fileName))
                    {
                        fileName = Path.GetFullPath(ICDLibrary.GetCombinedPath(_queueFolder, "exceptions_" + _fileExtension.Remove(0, 1) + ".") + GetNewExtension() + "1");
                    }
                }
                else
                {
                    fileName = Path.GetFullPath(ICDLibrary.GetCombinedPath(_queueFolder, "exceptions_General.") + GetNewExtension());
                    if (File.Exists(fileName))
                    {
                        fileName = Path.GetFullPath(ICDLibrary.GetCombinedPath(_queueFolder, "exceptions_General.") + GetNewExtension() + "1");
                    }
                }
                // Each record ends with CRLF, so an appended file holds several JSON objects one
                // after another.
                File.AppendAllText(fileName, json + "\r\n");
            }
            catch (Exception e)
            {
                ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralError, "General");
            }
        }

        /// <summary>
        /// Masks a version 04 message in place and returns its text: identity fields become runs of
        /// 'X' of fixed widths, C05 and D01 keep only their year and the F and G dates keep year
        /// and month with the day set to 1, and A02 becomes 1. A nested G40 message is masked too.
        /// The passed message object is changed.
        /// </summary>
        public static string DeIdentifyV4Claim(CDAnetMessage.CDAnetMessage cdamsg)
        {
            // Setting A02 to 1 takes the real sequence out of the masked text; it survives only as
            // the hash from CalculateA02G01HashValues.
            cdamsg.A02 = 1;
            cdamsg.SetProperty("C01", new string('X', 12));
            cdamsg.SetProperty("C02", new string('X', 12));
            cdamsg.SetProperty("C03", 5);//ATTACHMENT
            var C05 = cdamsg.GetFirstFieldValue("C05");
            // C05 keeps its year with month and day set to 1; a missing value becomes new
            // DateTime(1, 1, 1), equal to DateTime.MinValue. The cast expects the field to hold a
            // DateTime.
            cdamsg.SetProperty("C05", C05 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)C05).Year, 1, 1));
            cdamsg.SetProperty("C06", new string('X', 25));
            cdamsg.SetProperty("C07", new string('X', 15));
            cdamsg.SetProperty("C08", "X");
            cdamsg.SetProperty("C09", 1);
            cdamsg.SetProperty("C10", new string('X', 25));
            cdamsg.SetProperty("C16", new DateTime(1970, 1, 1));
            cdamsg.SetProperty("C17", 0);
            var D01 = cdamsg.GetFirstFieldValue("D01");
            cdamsg.SetProperty("D01", D01 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)D01).Year, 1, 1));
            cdamsg.SetProperty("D02", new string('X', 25));
            cdamsg.SetProperty("D03", new string('X', 15));
            cdamsg.SetProperty("D04", new string('X', 1));
            cdamsg.SetProperty("D05", new string('X', 30));
            cdamsg.SetProperty("D06", new string('X', 30));
            cdamsg.SetProperty("D07", new string('X', 20));
            var D09 = cdamsg.GetFirstFieldValue("D09");
            // A blank or missing D09 is left as it is.
            if (D09 != null && !string.IsNullOrWhiteSpace(D09.ToString()))
            {
                // Keeps at most the first two characters and appends the fixed 'H0H0   ' text, so
                // 'AB12CD' becomes 'ABH0H0   ' and a one-character 'A' becomes 'AH0H0   '.
                cdamsg.SetProperty("D09", D09.ToString().Substring(0, Math.Min(2, D09.ToString().Length)) + "H0H0   ");
            }
            cdamsg.SetProperty("D10", "E");
            cdamsg.SetProperty("D11", 0);

            cdamsg.SetProperty("E02", new string('X', 12));
            cdamsg.SetProperty("E03", new string('X', 12));
            cdamsg.SetProperty("E04", new DateTime(1970, 1, 1));
            cdamsg.SetProperty("E06", 5);
            cdamsg.SetProperty("E07", 0);
            cdamsg.SetProperty("E08", new string('X', 25));
            cdamsg.SetProperty("E09", new string('X', 15));
            cdamsg.SetProperty("E10", new string('X', 1));
            cdamsg.SetProperty("E11", new string('X', 30));
            cdamsg.SetProperty("E12", new string('X', 30));
            cdamsg.SetProperty("E13", new string('X', 20));
            var E15 = cdamsg.GetFirstFieldValue("E15");
            if (E15 != null && !string.IsNullOrWhiteSpace(E15.ToString()))
            {
                cdamsg.SetProperty("E15", E15.ToString().Substring(0, Math.Min(2, E15.ToString().Length)) + "H0H0   ");
            }
            cdamsg.SetProperty("E16", new string('E', 1));
            cdamsg.SetProperty("E17", 0);
            var F02 = cdamsg.GetFirstFieldValue("F02");
            // F02 and the following F dates keep year and month, with the day set to 1.
            cdamsg.SetProperty("F02", F02 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)F02).Year, ((DateTime)F02).Month, 1));
            cdamsg.SetProperty("F03", new string('X', 14));
            var F04 = cdamsg.GetFirstFieldValue("F04");
            cdamsg.SetProperty("F04", F04 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)F04).Year, ((DateTime)F04).Month, 1));
            var F06 = cdamsg.GetFirstFieldValue("F06");
            // F06 gives the count of repeated F09 entries, addressed as 'F09:1' to 'F09:n', so F06
            // = 3 visits F09:1, F09:2 and F09:3. A non-numeric F06 skips the loop.
            if (F06 != null && int.TryParse(F06.ToString(), out int numF6))
            {
                for (int i = 0; i < numF6; i++)
                {
                    var result = cdamsg.GetProperty($"F09:{i + 1}");
                    if (result != null)
                    {
                        DateTime F9DateVal = (DateTime)result;
                        cdamsg.SetProperty($"F09:{i + 1}", new DateTime(F9DateVal.Year, F9DateVal.Month, 1));
                    }
                }
            }
            var F19 = cdamsg.GetFirstFieldValue("F19");
            cdamsg.SetProperty("F19", F19 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)F19).Year, ((DateTime)F19).Month, 1));
            var F22 = cdamsg.GetFirstFieldValue("F22");
            if (F22 != null && int.TryParse(F22.ToString(), out int numF22))
            {
                for (int i = 0; i < numF22; i++)
                {
                    var result = cdamsg.GetProperty($"F24:{i + 1}");
                    if (result != null)
                    {
                        DateTime F24DateVal = (DateTime)result;
                        cdamsg.SetProperty($"F24:{i + 1}", new DateTime(F24DateVal.Year, F24DateVal.Month, 1));
                    }
                }
            }
            var F33 = cdamsg.GetFirstFieldValue("F33");
            cdamsg.SetProperty("F33", F33 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)F33).Year, ((DateTime)F33).Month, 1));
            var F37 = cdamsg.GetFirstFieldValue("F37");
            cdamsg.SetProperty("F37", F37 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)F37).Year, ((DateTime)F37).Month, 1));
            cdamsg.SetProperty("F42", new string('X', 14));
            var F44 = cdamsg.GetFirstFieldValue("F44");
            if (F44 != null && int.TryParse(F44.ToString(), out int numF44))
            {
                for (int i = 0; i < numF44; i++)
                {
                    // F46 is the same single field on every pass, set to seven zeros once per F44
                    // entry.
                    cdamsg.SetProperty("F46", new string('0', 7));
                    var result = cdamsg.GetProperty($"F48:{i + 1}");
                    if (result != null)
                    {
                        DateTime F48DateVal = (DateTime)result;
                        cdamsg.SetProperty($"F48:{i + 1}", new DateTime(F48DateVal.Year, F48DateVal.Month, 1));
                    }
                    var result1 = cdamsg.GetProperty($"F47:{i + 1}");
                    if (result1 != null && !string.IsNullOrWhiteSpace(result1.ToString()))
                    {
                        cdamsg.SetProperty($"F47:{i + 1}", "");
                        // Each non-blank F47 cleared lowers A07 by one, so two such entries lower
                        // it by two.
                        cdamsg.A07--;
                    }
                }
            }
            cdamsg.SetProperty("G01", new string('X', 14));
            var G03 = cdamsg.GetFirstFieldValue("G03");
            cdamsg.SetProperty("G03", G03 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)G03).Year, ((DateTime)G03).Month, 1));
            cdamsg.SetProperty("G27", new string('E', 1));
            var G35 = cdamsg.GetFirstFieldValue("G35");
            cdamsg.SetProperty("G35", G35 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)G35).Year, ((DateTime)G35).Month, 1));
            var G39 = cdamsg.GetFirstFieldValue("G39");

            // When G39 is positive, the embedded message in G40 is masked by the rules of its own
            // version, recursively for version 04.
            if (G39 != null && int.TryParse(G39.ToString(), out int numG39) && numG39 > 0)
            {
                CDAnetMessage.CDAnetMessage G40 = (CDAnetMessage.CDAnetMessage)cdamsg.GetProperty($"G40");
                if (G40 is CDAnetMessage.Version2.OutstandingTransactionsAck)
                {
                    DeIdentifyV2Claim(G40);
                }
                switch (G40.A03)
                {
                    case "02":
                        DeIdentifyV2Claim(G40);
                        break;
                    case "04":
                        DeIdentifyV4Claim(G40);
                        break;
                }
            }

            cdamsg.SetProperty("G49", new string('X', 60));
            cdamsg.SetProperty("G51", new string('X', 60));
            var G52 = cdamsg.GetFirstFieldValue("G52");
            // G52 counts the G53 entries; each existing one becomes 75 'X' characters.
            if (G52 != null && int.TryParse(G52.ToString(), out int numG52))
            {
                for (int i = 0; i < numG52; i++)
                {
                    var result = cdamsg.GetProperty($"G53:{i + 1}");
                    if (result != null)
                    {
                        cdamsg.SetProperty($"G53:{i + 1}", new string('X', 75));
                    }
                }
            }
            cdamsg.SetProperty("G54", new string('X', 10));
            // ToString re-serializes the changed message into transaction text, which
            // EncodeNewClaim then runs through code page 850.
            return cdamsg.ToString();
        }

        /// <summary>
        /// Version 02 masking on the same pattern as DeIdentifyV4Claim, over that version's fields:
        /// shorter widths for C01, C02, E02 and E03, and none of the F22 to G54 handling.
        /// </summary>
        public static string DeIdentifyV2Claim(CDAnetMessage.CDAnetMessage cdamsg)
        {
            cdamsg.A02 = 1;
            // 8 'X' characters here against 12 in version 04.
            cdamsg.SetProperty("C01", new string('X', 8));
            cdamsg.SetProperty("C02", new string('X', 11));
            cdamsg.SetProperty("C03", 5);//ATTACHMENT
            var C05 = cdamsg.GetFirstFieldValue("C05");
            cdamsg.SetProperty("C05", C05 == null ? new DateTime(1, 1, 1) : new DateTime((((DateTime)C05)).Year, 1, 1));
            cdamsg.SetProperty("C06", new string('X', 25));
            cdamsg.SetProperty("C07", new string('X', 15));
            cdamsg.SetProperty("C08", "X");
            cdamsg.SetProperty("C09", 1);
            cdamsg.SetProperty("C10", new string('X', 25));
            var D01 = cdamsg.GetFirstFieldValue("D01");
            cdamsg.SetProperty("D01", D01 == null ? new DateTime(1, 1, 1) : new DateTime((((DateTime)D01)).Year, 1, 1));
            cdamsg.SetProperty("D02", new string('X', 25));
            cdamsg.SetProperty("D03", new string('X', 15));
            cdamsg.SetProperty("D04", new string('X', 1));
            cdamsg.SetProperty("D05", new string('X', 30));
            cdamsg.SetProperty("D06", new string('X', 30));
            cdamsg.SetProperty("D07", new string('X', 20));
            var D09 = cdamsg.GetFirstFieldValue("D09");
            if (D09 != null && !string.IsNullOrWhiteSpace(D09.ToString()))
            {
                cdamsg.SetProperty("D09", D09.ToString().Substring(0, Math.Min(2, D09.ToString().Length)) + "H0H0   ");
            }
            cdamsg.SetProperty("D10", new string('E', 1));
            cdamsg.SetProperty("E02", new string('X', 8));
            cdamsg.SetProperty("E03", new string('X', 11));
            cdamsg.SetProperty("E04", new DateTime(1970, 1, 1));
            cdamsg.SetProperty("E06", 5);
            var F02 = cdamsg.GetFirstFieldValue("F02");
            cdamsg.SetProperty("F02", F02 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)F02).Year, ((DateTime)F02).Month, 1));
            cdamsg.SetProperty("F03", new string('X', 14));
            var F04 = cdamsg.GetFirstFieldValue("F04");
            cdamsg.SetProperty("F04", F04 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)F04).Year, ((DateTime)F04).Month, 1));
            var F06 = cdamsg.GetFirstFieldValue("F06");
            if (F06 != null && int.TryParse(F06.ToString(), out int numF6))
            {
                for (int i = 0; i < numF6; i++)
                {
                    var result = cdamsg.GetProperty($"F09:{i + 1}");
                    if (result != null)
                    {
                        DateTime F9DateVal = (DateTime)result;
                        cdamsg.SetProperty($"F09:{i + 1}", new DateTime(F9DateVal.Year, F9DateVal.Month, 1));
                    }
                }
            }
            cdamsg.SetProperty("G01", new string('X', 14));
            var G03 = cdamsg.GetFirstFieldValue("G03");
            cdamsg.SetProperty("G03", G03 == null ? new DateTime(1, 1, 1) : new DateTime(((DateTime)G03).Year, ((DateTime)G03).Month, 1));
            cdamsg.SetProperty("G27", new string('E', 1));
            return cdamsg.ToString();
        }

        /// <summary>
        /// Writes content as UTF-8 to directory plus filename, replacing an existing file after
        /// logging the overwrite.
        /// </summary>
        public static void CreateFile(string content, string directory, string filename)
        {
            if (File.Exists(ICDLibrary.GetCombinedPath(directory, filename)))
            {
                ICDLibrary.Log.LogInformation("Over writing to dir " + directory + " , file=" + filename, LogEventIDs.GeneralMethod, "General");
            }
            using (FileStream fs = File.Create(ICDLibrary.GetCombinedPath(directory, filename)))
            {
                // GetBytes returns only the encoded characters; the preamble flag of UTF8Encoding
                // doesn't affect it, so no byte order mark is written.
                byte[] info = new UTF8Encoding(true).GetBytes(content); //Windows Versions Of ICD
                fs.Write(info, 0, info.Length);
            }
        }

        /// <summary>
        /// Writes the reply line for the practice software, replacing any file that was already
        /// there.
        /// </summary>
        private static void CreateOutputFile(string sequence, string errorCode, string transaction)
        {
            // Web requests get their answer through WebStatus, so no output file is written for
            // them.
            if (_webHostRequest)
            {
                ICDLibrary.Log.LogInformation("Output file not generated, reason : WebHostRequest", LogEventIDs.GeneralError, "General");
                return;
            }
            ICDLibrary.Log.LogInformation("Creating output file. ", LogEventIDs.GeneralError, "General");
            // Builds 'sequence,errorCode,extension without dot,transaction': sequence '12', code
            // '3002', extension '.12' and an empty transaction give '12,3002,12,'. _fileExtension
            // must hold at least one character, or Substring(1) throws.
            transaction = sequence + "," + errorCode + "," + _fileExtension.Substring(1) + "," + transaction;//ADD FILE EXT - requirement from Agent
            FileInfo file = new FileInfo(ICDLibrary.GetCombinedPath(_getIcdDirectory, _outputFilename) + _fileExtension);//Filename is output.xxxx,sequence is numbers only (same as input file)
            // FileInfo.Create truncates, so a shorter reply fully replaces the old one; the text
            // is written in code page 850 like the input.
            using (StreamWriter sw = new StreamWriter(file.Create(), CodePagesEncodingProvider.Instance.GetEncoding(850)))
            {
                sw.Write(transaction);
            }
            ICDLibrary.Log.LogInformation("Output file created ", LogEventIDs.GeneralMethod, "General");
        }

        /// <summary>
        /// Routes one transaction: parse it, choose the network by the decision tree, then either
        /// answer from the restricted list, hand the claim to the network folder in folder mode, or
        /// send it through the CCDWS API; the last two also mask and queue the claim. Afterwards it
        /// retries anything in UnprocessedITSFiles. Returns the final status as text, '3001' when
        /// the network has no folder configured and '3002' for a message without B01 or B02.
        /// </summary>
        public static string DeIdentifyAndProcess(string transaction, string newInputFilename, ref WebStatus webStatus)
        {
            StatusCodes statusCode = new StatusCodes();
            statusCode.SetStatusCode("0");
            // If parsing does throw, the exception goes to the caller: ProcessInputFile's catch or
            // the web caller.
            CDAnetMessage.CDAnetMessage cdamsg = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(transaction);//No exception expected from here
            if (IsValid(cdamsg))
            {
                string sequence = cdamsg.A02.ToString();
                string providerId = cdamsg.B01, officeId = cdamsg.B02;
                // For a web request (empty newInputFilename) the extension becomes '.' plus A02,
                // e.g. '.12'; a file request keeps the extension ProcessInputFile took from the
                // file.
                _fileExtension = newInputFilename == "" ? "." + sequence : _fileExtension;

                //Analyse Carrier Bin and value of A05 to determine which network (Decison Tree)
                string networkToUse = "";
                int carrierIdValue = 0;

                string pathName = "";

                string errCode = "0000";

                //7.2.1 Decision Tree Processes
                bool shouldNotReRoute = false;

                // Version 02 type 04 messages always go to the network configured under the fixed
                // key 'V2ROT', without carrier lookup.
                if (cdamsg.A03 == "02" && cdamsg.A04 == "04")
                {
                    shouldNotReRoute = true;
                    networkToUse = "V2ROT";
                    try
                    {
                        pathName = ICDConfigurationManager.GetValueFromSection("Networks", networkToUse);
                    } catch (Exception e)
                    {
                        ICDLibrary.Log.LogError("V2ROT read error. ", LogEventIDs.GeneralError, "General");
                        WriteExceptionFile(new ExceptionFormat()
                        {
                            TimeStamp = DateTime.UtcNow,
                            ErrorCode = statusCode.Status.ToString(),
                            Exception = e.Message,
                            StackTrace = e.StackTrace,
                            Log = ZENLELIX.Common.Log.LastLines
                        });
                    }
                } else if (providerId.StartsWith("8") || providerId.StartsWith("20"))
                {
                    // Provider ids starting with '8' or '20' look in NonDentalNetworks first and
                    // fall back to Networks. Type 07 messages route on E01 of the
                    // CoordinationOfBenefit form instead of A05.
                    carrierIdValue = cdamsg.A04 == "07" ? ((CDAnetMessage.Version4.CoordinationOfBenefit)cdamsg).E01 : cdamsg.A05;
                    networkToUse = GetNetworkName(carrierIdValue, out errCode);
                    pathName = ICDConfigurationManager.GetValueFromSection("NonDentalNetworks", networkToUse);
                    //if not found under non-dental networks, then check network section
                    if (string.IsNullOrWhiteSpace(pathName)) {
                        pathName = ICDConfigurationManager.GetValueFromSection("Networks", networkToUse);
                    }
                }
                else
                {
                    // All other providers use the Networks section only.
                    carrierIdValue = cdamsg.A04 == "07" ? ((CDAnetMessage.Version4.CoordinationOfBenefit)cdamsg).E01 : cdamsg.A05;
                    networkToUse = GetNetworkName(carrierIdValue, out errCode);
                    pathName = ICDConfigurationManager.GetValueFromSection("Networks", networkToUse);
                }

                // An empty network with a code other than 0000 means the carrier lookup failed;
                // the claims side then gets an output file with that status and nothing is sent.
                // On the V2ROT path networkToUse is never empty, so a missing folder there reaches
                // the 3001 branch instead.
                if (string.IsNullOrWhiteSpace(networkToUse) && errCode != "0000")
                {
                    string carrierIdInUse = shouldNotReRoute ? "V2ROT" : carrierIdValue.ToString();
                    ICDLibrary.Log.LogInformation("NCPL error. Possible missing values for Carrier ID(" + carrierIdInUse + "). Error code -" + errCode, LogEventIDs.GeneralError, "General");
                    statusCode.SetStatusCode(errCode);
                    ICDLibrary.Log.LogInformation("Network folder to copy claim to unknown. ", LogEventIDs.GeneralError, "General");
                    //Write to Output File
                    CreateOutputFile(sequence, statusCode.Status.ToString(), "");
                    //Write to exception file
                    WriteExceptionFile(new ExceptionFormat()
                    {
                        TimeStamp = DateTime.UtcNow,
                        ErrorCode = statusCode.Status.ToString(),
                        Exception = "Unknown carrier id (Carrier does not exist in NCPL) " + carrierIdValue,
                        StackTrace = null,
                        Log = ZENLELIX.Common.Log.LastLines
                    });
                }
                else
                {
                    // A network without a configured folder ends the request with 3001 and an
                    // output file, before any copy is attempted.
                    if (string.IsNullOrWhiteSpace(pathName))//If there is a bad path in the config file, could cause ICD to go into endless loop.
                    {
                        ICDLibrary.Log.LogInformation("Could not move file/route to Agent. Network " + networkToUse + " not defined in ICD.ini", LogEventIDs.GeneralMethod, "General");
                        statusCode.SetStatusCode("3001");
                        //Write to Output File
                        CreateOutputFile(sequence, statusCode.Status.ToString(), "");
                        //Write to exception file
                        WriteExceptionFile(new ExceptionFormat()
                        {
                            TimeStamp = DateTime.UtcNow,
                            ErrorCode = "3001",
                            Exception = "ICD cannot access one of the NetworkFolders (" + networkToUse + ")",
                            StackTrace = null,
                            Log = ZENLELIX.Common.Log.LastLines
                        });
                        return "3001";
                    }
                    else
                    {
                        // For web requests WebStatus gets the extension and folder now, so the
                        // caller has them even if sending fails later.
                        if (newInputFilename == "")
                        {
                            _itsState = "not processed";
                            webStatus.FileExtension = _fileExtension;
                            webStatus.NetworkDirectory = pathName;
                        }
                        //HandleRestrictedListResult
                        string restrictedResult = Cache.Instance.HandleRestrictedListResult(transaction);
                        // A non-null result from the restricted-list check is used as the reply in
                        // place of sending: it is wrapped as 'sequence,0,extension,result' so
                        // VerifyAgentResponse can split it, then answered through
                        // ProcessAgentOutput. The claim itself is neither sent nor queued as a
                        // claim on this path.
                        if (restrictedResult != null)
                        {
                            statusCode.Status = 0;
                            OutputTransaction settings;
                            // Here the extension keeps its dot, e.g. '12,0,.12,result'; everything
                            // after the third comma becomes the payload.
                            if (!VerifyAgentResponse(sequence + "," + statusCode.Status.ToString() + "," + _fileExtension + "," + restrictedResult, out settings, statusCode))
                            {
                                statusCode.SetStatusCode(settings.Status);
                                // The parsed status becomes both the status code and the error
                                // code written into the output file.
                                ProcessAgentOutput(settings.Payload, settings.Status, sequence, networkToUse);
                            }
                            else
                            {
                                ICDLibrary.Log.LogInformation("Error Detected " + statusCode.Code, LogEventIDs.GeneralMethod, "General");
                                WriteExceptionFile(new ExceptionFormat()
                                {
                                    TimeStamp = DateTime.UtcNow,
                                    ErrorCode = statusCode.Status.ToString(),
                                    Exception = "Error in response from HandleRestrictedListResult method responseTransaction=" + restrictedResult,
                                    StackTrace = null,
                                    Log = ZENLELIX.Common.Log.LastLines
                                });
                            }
                            //Webservice status
                            webStatus.FileExtension = _fileExtension;
                            webStatus.NetworkDirectory = pathName;
                            webStatus.PayloadResponse = restrictedResult;
                            webStatus.RestrictionFailed = true;
                            webStatus.StatusCode = statusCode.Status.ToString();
                        }
                        else if (!_usingCCDWSApi)
                        {
                            // Folder mode: web requests write the transaction text into the
                            // network folder, file requests copy the tracking file; the reply
                            // arrives later through the network folder watcher. Masking and
                            // queuing follow the hand-off.
                            if (newInputFilename == "")
                            {
                                _itsState = "not processed";
                                //Webservice status (i.e. write to input file and send to network file)
                                webStatus.FileExtension = _fileExtension;
                                webStatus.NetworkDirectory = pathName;
                                SendToNetwork(transaction, pathName, statusCode);
                            }
                            else
                            {
                                //Move input file to Network folder 
                                CopyToNetwork(newInputFilename, pathName, statusCode);
                            }

                            //Insert code calling all De-Identification + Queue
                            DeIdentifyAndLog(networkToUse, cdamsg, sequence, statusCode);
                        }
                        else
                        {
                            //Call agent, if error is returned, write output, else just de-ident and write to queue.
                            string ccdwsNetworkFolder = "";
                            if (!string.IsNullOrWhiteSpace(networkToUse))
                            {
                                // A network key missing from the map leaves ccdwsNetworkFolder
                                // null.
                                _availableNetworksList.TryGetValue(networkToUse, out ccdwsNetworkFolder);
                            }

                            ICDLibrary.Log.LogInformation("Routing " + networkToUse + " destination " + ccdwsNetworkFolder, LogEventIDs.GeneralMethod, "General");

                            //Insert code calling all De-Identification + Queue
                            DeIdentifyAndLog(networkToUse, cdamsg, sequence, statusCode);

                            string transactionResponseFromCCDWS = "";
                            // In API mode the claim is queued before the call. Only when
                            // SendViaCCDWSJsonFormat returns false is its response parsed and
                            // answered here; a true result skips the reply handling.
                            if (!Agent.SendViaCCDWSJsonFormat(transaction, ccdwsNetworkFolder, out transactionResponseFromCCDWS, statusCode))
                            {
                                OutputTransaction settings2;
                                if (!VerifyAgentResponse(transactionResponseFromCCDWS, out settings2, statusCode))
                                {
                                    // The web caller receives the parsed payload, the reply
                                    // without its three leading fields.
                                    webStatus.PayloadResponse = settings2.Payload;
                                    statusCode.SetStatusCode(settings2.Status);
                                    ProcessAgentOutput(settings2.Payload, settings2.Status, sequence, networkToUse);
                                }
                                else
                                {
                                    ICDLibrary.Log.LogInformation("Error Detected " + statusCode.Code, LogEventIDs.GeneralMethod, "General");
                                    WriteExceptionFile(new ExceptionFormat()
                                    {
                                        TimeStamp = DateTime.UtcNow,
                                        ErrorCode = statusCode.Status.ToString(),
                                        Exception = "Error in response from CCDWS Agent responseTransaction=" + transactionResponseFromCCDWS,
                                        StackTrace = null,
                                        Log = ZENLELIX.Common.Log.LastLines
                                    });
                                }
                            }
                            webStatus.StatusCode = statusCode.Status.ToString();
                        }
                    }
                }

                // Each routed transaction also retries files left by earlier failed uploads;
                // errors there are only logged.
                if (Directory.Exists(_unprocessedDirectory))
                {
                    try
                    {
                        SendUnprocessedExceptionAndClaim(_unprocessedDirectory);
                    }
                    catch (Exception e)
                    {
                        ICDLibrary.Log.LogInformation("Error sending unprocessed ITS files if any. " + e, LogEventIDs.GeneralMethod, "General");
                    }
                }
            }
            else
            {
                // Messages without B01 or B02 are reported with 3002 and not routed; no output
                // file is written for them.
                statusCode.SetStatusCode("3002");
                ICDLibrary.Log.LogError( statusCode.Code + ". Invalid Version: " + cdamsg.A03 + ", Invalid Type: " + cdamsg.A04, LogEventIDs.GeneralError, "General");
            }
            // The status set to '0' at the start stays unless a later SetStatusCode call or
            // assignment changed it.
            return statusCode.Status.ToString();
        }

        //Change some values for files with no exceptions to send to restricted list
        public static void DeIdentifyAndLog(string networkFolder, CDAnetMessage.CDAnetMessage cdamsg, string sequenceNumber, StatusCodes statusCode)
        {
            //Calculate Sequence number hash & Transation Reference Hash
            CalculateA02G01HashValues(sequenceNumber, cdamsg, statusCode);

            //Insert code calling all DeID here
            string newClaim = "";
            // Hashes the sequence and G01, masks the claim and appends a 'claim' record to the
            // queue for the chosen network. A masking failure is recorded as 3007 and the record
            // is still written, with an empty Claim.
            try
            {
                ICDLibrary.Log.LogInformation("Start Claim De-Identification ", LogEventIDs.GeneralMethod, "General");
                // 'input' makes DeIdentifyClaim write a 3002 output file when the version is
                // neither 02 nor 04. The message is passed as text and parsed again inside.
                newClaim = EncodeNewClaim(DeIdentifyClaim("input", cdamsg.ToString(), sequenceNumber));
                ICDLibrary.Log.LogInformation("Completed Claim De-Identification ", LogEventIDs.GeneralMethod, "General");
            }
            catch (Exception e2)
            {
                if (statusCode.SetStatusCode(e2.Message))
                {
                    ICDLibrary.Log.LogInformation(statusCode.Code + " - " + statusCode.Status, LogEventIDs.GeneralError, "General");
                }
                else
                {
                    ICDLibrary.Log.LogInformation(e2.Message + " error code - 3007", LogEventIDs.GeneralError, "General");
                }
                WriteExceptionFile(new ExceptionFormat()
                {
                    TimeStamp = DateTime.UtcNow,
                    ErrorCode = "3007",
                    Exception = "Unable to successfully de-identify payload / Error occurred when de-identifying payload.",
                    StackTrace = e2.StackTrace,
                    Log = ZENLELIX.Common.Log.LastLines
                });
            }

            ICDLibrary.Log.LogInformation("Writing payload " + _sequenceNumberHash + " to queue ", LogEventIDs.GeneralMethod, "General");
            // Same carrier choice as routing: E01 for type 07, otherwise A05, padded to six
            // digits.
            int carrierId = cdamsg.A04 == "07" ? ((CDAnetMessage.Version4.CoordinationOfBenefit)cdamsg).E01 : cdamsg.A05;
            PayloadQueueFormat payload = new PayloadQueueFormat()
            {
                TimeStamp = DateTime.UtcNow,
                Network = networkFolder,
                VendorCode = cdamsg.GetFirstFieldValue("A06")?.ToString() ?? "",
                Version = (cdamsg.A03.ToString().Length < 2) ? cdamsg.A03.ToString().PadLeft(2, '0') : cdamsg.A03.ToString(),
                Type = (cdamsg.A04.ToString().Length < 2) ? cdamsg.A04.ToString().PadLeft(2, '0') : cdamsg.A04.ToString(),
                ProviderID = cdamsg.B01,
                OfficeID = cdamsg.B02,
                Carrier = carrierId.ToString().PadLeft(6, '0'),
                Claim = newClaim,
                SequenceNumberHash = _sequenceNumberHash,
                TransactionReferenceHash = _transactionRefHash
            };
            // Unlike the reply records, this one carries VendorCode from A06 and pads Type to two
            // digits.
            WritePayloadToQueue("claim", payload, newClaim, networkFolder);
            ICDLibrary.Log.LogInformation("Queue write completed ", LogEventIDs.GeneralMethod, "General");
        }

        /// <summary>
        /// Appends the serialized record to a new queue file; QueueWatcherEventHandler sees the
        /// file and uploads it. newClaim and networkFolder are already inside queuePayload.
        /// </summary>
        private static void WritePayloadToQueue(string type, PayloadQueueFormat queuePayload, string newClaim, string networkFolder)
        {
            var json = JsonConvert.SerializeObject(queuePayload, Formatting.Indented);
            // Writes "<type><extension>_<time>" in the queue folder, for example
            // "claim.123_20240101120000000", so claims that share an extension keep a file each.
            File.AppendAllText(Path.GetFullPath(ICDLibrary.GetCombinedPath(_queueFolder, type) + _fileExtension + "_" + GetNewExtension()), json + "\r\n");
        }

        #region Utilities
        /// <summary>
        /// Round-trips the masked text: written with StreamWriter's default UTF-8 and read back as
        /// code page 850, so each non-ASCII character turns into one 850 character per UTF-8 byte,
        /// e.g. 'é' (two bytes) becomes two characters. ASCII text comes back unchanged.
        /// </summary>
        private static string EncodeNewClaim(string newClaim)
        {
            //This is to validate the values of the encoded characters on the new claim
            //Notably, we encode utf-8 but save the file in ASCII. Thus, some characters cannot be encoded properly. The default "character" for the encoder is '?' (63)
            //See issue 51
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(newClaim);
            writer.Flush();
            stream.Position = 0;
            // Disposing the reader also closes the MemoryStream.
            using (StreamReader sr = new StreamReader(stream, CodePagesEncodingProvider.Instance.GetEncoding(850)))
            {
                // Only the first line comes back; an empty claim gives null, which then goes into
                // the queue record.
                newClaim = sr.ReadLine();
            }
            return newClaim;
        }

        /// <summary>
        /// Shared helper: when logRequired is set, logs the exception with its mapped status or
        /// with errCode, then always writes an exception file carrying errCode.
        /// </summary>
        public static void LogAndWriteException(Exception ex, StatusCodes statuscode, string errCode, bool logRequired = false)
        {
            if (logRequired)
            {
                if (statuscode.SetStatusCode(ex.Message))
                {
                    ICDLibrary.Log.LogError(statuscode.Code + " - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                }
                else
                {
                    ICDLibrary.Log.LogError(ex.Message + " error code - " + errCode, LogEventIDs.GeneralError, "General");
                }
            }
            //Write to exception file
            WriteExceptionFile(new ExceptionFormat()
            {
                TimeStamp = DateTime.UtcNow,
                ErrorCode = errCode,
                Exception = ex.Message,
                StackTrace = ex.StackTrace,
                Log = ZENLELIX.Common.Log.LastLines
            });
        }
        /// <summary>
        /// Local-time stamp of 17 digits: four-digit year, month, day, 24-hour hour, minute, second
        /// and millisecond, used to keep queue and exception file names distinct and ordered.
        /// </summary>
        public static string GetNewExtension()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmssfff");
        }

        /// <summary>
        /// Uploads one exception file to ITS at api/StoreException with a client certificate. It
        /// renames the file so scans skip it, reads its JSON, posts it with the metadata, deletes
        /// it on 200 OK (kept at debug log level), and otherwise moves it to UnprocessedITSFiles
        /// through ReverseRename. filePath is removed from QueueFilesInProcess on every path out.
        /// </summary>
        public static async void SendException(string filePath, Metadata metadatas)
        {
            StatusCodes statuscode = new StatusCodes();
            string fileName = Path.GetFileName(filePath);
            string newFileName = "";

            X509Certificate2 cert;
            try
            {
                if (fileName != null)
                {
                    FileInfo exceptionFile = new FileInfo(filePath);
                    // 'exceptions_12.x' becomes '_xceptions_12.x' in the same folder; copy and
                    // delete replace a leftover of that name, since MoveTo fails on an existing
                    // target.
                    newFileName = ICDLibrary.GetCombinedPath(Path.GetDirectoryName(filePath), "_") + fileName.Remove(0, 1);
                    if (File.Exists(newFileName))
                    {
                        File.Copy(filePath, newFileName, true);//Overwrite if already exists
                        File.Delete(filePath);
                    }
                    else
                        exceptionFile.MoveTo(newFileName);
                }

                //Get certificate details
                var tempResult = ICDConfigurationManager.GetValueFromSection("Authentication", "ProviderCertIssuedBy");
                // ProviderCertIssuedBy is a comma-separated list of issuer names; a missing
                // setting makes Split throw and the catch below gives up on this file.
                var certIssuedBy = tempResult.Split(',').ToList();

                cert = CertificateUtils.GetCertificate(certIssuedBy);
            }
            catch (Exception e)
            {
                // async void: an exception here would end the process, and the path must be
                // released so that a later scan tries the file again.
                ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralError, "General");
                lock (QueueFilesInProcess)
                {
                    QueueFilesInProcess.Remove(filePath);
                }
                return;
            }

            // Without a certificate nothing is posted and the file keeps its '_' name, so scans
            // that match 'exception' don't pick it up again.
            if (cert == null)
            {
                //Log
                if (statuscode.SetStatusCode("3006"))
                {
                    ICDLibrary.Log.LogInformation("" + statuscode.Code + " - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                }
                else
                {
                    ICDLibrary.Log.LogInformation("Error code - 3006", LogEventIDs.GeneralError, "General");
                    statuscode.SetStatusCode("3006");
                }
            }
            else
            {
                ExceptionData exception = new ExceptionData();
                try
                {
                    // A file holding several appended records doesn't parse as one object; the
                    // error is logged and the empty ExceptionData is sent.
                    exception = JsonConvert.DeserializeObject<ExceptionData>(File.ReadAllText(newFileName).Trim());
                }
                catch (Exception e)
                {
                    ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralError, "General");
                }


                // Convert.ToDateTime turns a null timestamp into DateTime.MinValue instead of
                // throwing. The format writes 'T' and 'Z' as literal letters; the time is not
                // converted to UTC here.
                var stringContent = new StringContent(JsonConvert.SerializeObject(new JsonValues()
                {
                    Exception = new ExceptionData()
                    {
                        Timestamp = Convert.ToDateTime(exception.Timestamp).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        ErrorCode = exception.ErrorCode,
                        Exception = exception.Exception,
                        StackTrace = exception.StackTrace,
                        Log = exception.Log
                    },
                    Metadata = new Metadata()
                    {
                        OS = metadatas.OS,
                        ICDVersion = metadatas.ICDVersion,
                        InternalIP = metadatas.InternalIP,
                        CCDWSVersion = metadatas.CCDWSVersion,
                        InstallationID = metadatas.InstallationID
                    }
                }), Encoding.UTF8, "application/json");

                var _handler = new HttpClientHandler();
                _handler.ClientCertificates.Add(cert);
                // The callback accepts the server only when SslPolicyErrors is None, the same
                // outcome as default validation.
                _handler.ServerCertificateCustomValidationCallback = (httpRequestMessage, x509Certificate2, x509Chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
                // Requests go directly, bypassing any system proxy.
                _handler.UseProxy = false;

                // Without ITSBaseUrl nothing is sent and the file keeps its '_' name.
                var ITSBaseUrl = ICDConfigurationManager.GetValueFromSection("ICD", "ITSBaseUrl");
                if (string.IsNullOrWhiteSpace(ITSBaseUrl))
                {
                    ICDLibrary.Log.LogInformation("ITS URL not found in ini. Cannot send exception file(s) to ITS. ", LogEventIDs.GeneralMethod, "General");
                }
                else
                {
                    using (var httpClient = new HttpClient(_handler))
                    {
                        string timeout = ICDConfigurationManager.GetValueFromSection("ICD", "ITSTimeout");
                        // ITSTimeout is in milliseconds, default 60000 (one minute); a non-numeric
                        // value makes double.Parse throw inside the try below, which handles it
                        // like an unreachable server.
                        if (string.IsNullOrWhiteSpace(timeout))
                        {
                            timeout = "60000";
                            ICDLibrary.Log.LogInformation("Client timeout value not set. Using default value " + timeout, LogEventIDs.GeneralMethod, "General");
                        }
                        try
                        {
                            ICDLibrary.Log.LogInformation("Sending Exception " + Path.GetFileName(newFileName) + " to ITS", LogEventIDs.GeneralMethod, "General");
                            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            httpClient.BaseAddress = new Uri(ITSBaseUrl);
                            httpClient.Timeout = TimeSpan.FromMilliseconds(double.Parse(timeout));
                            // Under Uri rules the relative path replaces the base address's last
                            // segment unless the base ends with '/', so a base URL with a path
                            // needs the trailing slash.
                            HttpResponseMessage ackResponse = await httpClient.PostAsync("api/StoreException", stringContent);

                            // Network errors and timeouts throw into the catch at the end instead;
                            // this branch covers a reply without content.
                            if (ackResponse?.Content != null)
                            {
                                var jsonResponse = ackResponse.Content.ReadAsStringAsync().Result;
                                var statusCode = ackResponse.StatusCode;

                                string temp3;
                                if (statusCode == HttpStatusCode.OK)
                                {
                                    // On 200 OK the reply must be JSON holding 'n-cpl_hash'; a
                                    // parse error falls to the outer catch below.
                                    temp3 = JObject.Parse(jsonResponse).SelectToken("n-cpl_hash").Value<string>();
                                    //Check NCPL Hash
                                    if (!temp3.ToLower().Trim().Equals(ICDLibrary.JsonHash.ToLower().Trim())) 
                                    {
                                        ICDLibrary.Log.LogInformation("NCPL hash value is different. Getting new NCPL file. ", LogEventIDs.GeneralMethod, "General");
                                        // A differing hash runs GetNCPL(true) on this upload
                                        // thread before the file is dealt with.
                                        icdLibrary.GetNCPL(true);
                                    }
                                }
                                else
                                    temp3 = jsonResponse;

                                // 403 moves the file back for a later retry and records 3009; the
                                // non-OK branch below then calls ReverseRename again, which
                                // returns because the file is already gone.
                                if (statusCode == HttpStatusCode.Forbidden)
                                {
                                    try
                                    {
                                        if (filePath != null)
                                        {
                                            ReverseRename(newFileName, "exception", Path.GetExtension(newFileName));
                                        }
                                        ICDLibrary.Log.LogInformation("File " + Path.GetFileName(filePath) + " not sent. ", LogEventIDs.GeneralMethod, "General");
                                    }
                                    catch (Exception e)
                                    {
                                        ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralMethod, "General");
                                    }
                                    if (statuscode.SetStatusCode("3009"))
                                    {
                                        ICDLibrary.Log.LogInformation("Response from ITS for Exception " + Path.GetFileName(newFileName) + " : " + statuscode.Status + " - " + temp3, LogEventIDs.GeneralMethod, "General");
                                    }
                                    else
                                    {
                                        ICDLibrary.Log.LogInformation("Response from ITS for Exception " + Path.GetFileName(newFileName) + " : Error code - 3009 - " + temp3, LogEventIDs.GeneralMethod, "General");
                                        statuscode.SetStatusCode("3009");
                                    }
                                }
                                // Success deletes the renamed file; at debug log level it is kept,
                                // and its '_' name keeps it out of later scans.
                                if (statusCode == HttpStatusCode.OK)
                                {
                                    try
                                    {
                                        ICDLibrary.Log.LogInformation("Response from ITS for Exception " + Path.GetFileName(newFileName) + " : " + temp3 + " Status code - " + statusCode, LogEventIDs.GeneralMethod, "General");
                                        // _logLevel was read once in the constructor, whereas
                                        // SendPayload rereads LogLevel from configuration.
                                        if (_logLevel.ToLower().Equals("debug"))
                                        {
                                            ICDLibrary.Log.LogInformation("File " + Path.GetFileName(newFileName) + " not deleted.", LogEventIDs.GeneralMethod, "General");
                                        }
                                        else
                                        {
                                            ICDLibrary.Log.LogInformation("Deleting processed file " + Path.GetFileName(newFileName), LogEventIDs.GeneralMethod, "General");
                                            //Delete json file after successful send to 
                                            File.Delete(newFileName);
                                            ICDLibrary.Log.LogInformation(Path.GetFileName(newFileName) + " file deleted ", LogEventIDs.GeneralMethod, "General");
                                        }
                                    }
                                    catch (Exception e2)
                                    {
                                        ICDLibrary.Log.LogError(e2.ToString(), LogEventIDs.GeneralError, "General");
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // Any other status moves the file to UnprocessedITSFiles
                                        // with its 'e' restored, to be retried by
                                        // SendUnprocessedExceptionAndClaim.
                                        ReverseRename(newFileName, "exception", Path.GetExtension(newFileName));

                                        ICDLibrary.Log.LogInformation("File " + Path.GetFileName(filePath) + " not sent. ", LogEventIDs.GeneralMethod, "General");
                                    }
                                    catch (Exception e2)
                                    {
                                        ICDLibrary.Log.LogError(e2.ToString(), LogEventIDs.GeneralMethod, "General");
                                    }
                                    ICDLibrary.Log.LogInformation("Response from ITS for Exception " + Path.GetFileName(newFileName) + " : Status code - " + statusCode + " - " + temp3, LogEventIDs.GeneralMethod, "General");
                                }
                            }
                            else
                            {
                                try
                                {
                                    ReverseRename(newFileName, "exception", Path.GetExtension(newFileName));
                                    ICDLibrary.Log.LogInformation("File " + Path.GetFileName(filePath) + " not sent. ", LogEventIDs.GeneralMethod, "General");
                                }
                                catch (Exception e)
                                {
                                    ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralMethod, "General");
                                }
                                if (ackResponse != null)
                                {
                                    ICDLibrary.Log.LogInformation("Response from ITS for Exception " + Path.GetFileName(newFileName) + " : Error Status code - " + ackResponse.StatusCode + " - " + ackResponse.Content, LogEventIDs.GeneralMethod, "General");
                                }
                                else
                                {
                                    ICDLibrary.Log.LogInformation("Response from ITS for Exception " + Path.GetFileName(newFileName) + " : Error Status code - UNKNOWN", LogEventIDs.GeneralMethod, "General");
                                }
                            }
                            ICDLibrary.Log.LogInformation("Completed sending Exception " + Path.GetFileName(newFileName) + " to ITS", LogEventIDs.GeneralMethod, "General");
                        }
                        catch (Exception)
                        {
                            // Timeouts, connection failures, a bad timeout setting and reply parse
                            // errors all end here; the file is moved back for a retry.
                            try
                            {
                                ReverseRename(newFileName, "exception", Path.GetExtension(newFileName));
                                ICDLibrary.Log.LogInformation("File " + Path.GetFileName(filePath) + " not sent. ", LogEventIDs.GeneralMethod, "General");
                                ICDLibrary.Log.LogInformation("ITS Server is Unreachable ", LogEventIDs.GeneralMethod, "General");
                            }
                            catch (Exception e2)
                            {
                                ICDLibrary.Log.LogError(e2.ToString(), LogEventIDs.GeneralMethod, "General");
                            }
                        }
                    }
                }
            }
            // Released last so the path can be dispatched again; the early-return catch near the
            // top does the same.
            lock (QueueFilesInProcess)
            {
                QueueFilesInProcess.Remove(filePath);
            }
        }

        /// <summary>
        /// Same upload cycle as SendException for claim and response queue files, posting to
        /// api/StorePayload. The certificate is chosen by issuer plus the payload's ProviderID and
        /// OfficeID, so the file is read before the certificate lookup, and a failed send is moved
        /// back as a 'c' file.
        /// </summary>
        public static async void SendPayload(string filePath, Metadata metadatas)
        {
            StatusCodes statuscode = new StatusCodes();
            string fileName = Path.GetFileName(filePath);
            PayloadData payload = new PayloadData();
            string newFileName = "";

            X509Certificate2 cert;
            try
            {
                if (fileName != null)
                {
                    FileInfo payloadFile = new FileInfo(filePath);
                    // 'claim.12_x' becomes '_laim.12_x' and 'response.12_x' becomes
                    // '_esponse.12_x'.
                    newFileName = ICDLibrary.GetCombinedPath(Path.GetDirectoryName(filePath), "_") + fileName.Remove(0, 1);//Start with "_" e.g "_laim...."
                    if (File.Exists(newFileName))
                    {
                        File.Copy(filePath, newFileName, true);//Overwrite if already exists
                        File.Delete(filePath);
                    }
                    else
                        payloadFile.MoveTo(newFileName);
                }

                try
                {
                    // A parse failure leaves the empty PayloadData, so the certificate lookup
                    // below runs with null ProviderID and OfficeID.
                    payload = JsonConvert.DeserializeObject<PayloadData>(File.ReadAllText(newFileName).Trim());
                }
                catch (Exception e)
                {
                    ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralError, "General");
                }

                //Get certificate details
                List<string> certIssuedBy = ICDConfigurationManager.GetValueFromSection("Authentication", "ProviderCertIssuedBy").Split(',').ToList();

                // Errors reading the setting or finding the certificate end the upload through the
                // catch below, leaving the file under its '_' name.
                cert = CertificateUtils.GetCertificate(certIssuedBy, payload.ProviderID, payload.OfficeID);//Plus provider id and office id
            }
            catch (Exception e)
            {
                // async void: an exception here would end the process, and the path must be
                // released so that a later scan tries the file again.
                ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralError, "General");
                lock (QueueFilesInProcess)
                {
                    QueueFilesInProcess.Remove(filePath);
                }
                return;
            }

            // No certificate for this provider and office pair means nothing is posted; 3006 is
            // logged and the file keeps its '_' name.
            if (cert == null)
            {
                //Log
                if (statuscode.SetStatusCode("3006"))
                {
                    ICDLibrary.Log.LogInformation("" + statuscode.Code + " Provider pair (" + payload.ProviderID + " - " + payload.OfficeID + ") Status Code - " + statuscode.Status, LogEventIDs.GeneralError, "General");
                }
                else
                {
                    ICDLibrary.Log.LogInformation("Error code - 3006", LogEventIDs.GeneralError, "General");
                    statuscode.SetStatusCode("3006");
                }
            }
            else
            {
                var stringContent = new StringContent(JsonConvert.SerializeObject(new JsonValues()
                {
                    Payload = new PayloadData()
                    {
                        Timestamp = Convert.ToDateTime(payload.Timestamp).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        Network = payload.Network,
                        Carrier = payload.Carrier,
                        VendorCode = payload.VendorCode,
                        Version = payload.Version,
                        Type = payload.Type,
                        ProviderID = payload.ProviderID,
                        OfficeID = payload.OfficeID,
                        SequenceNumberHash = payload.SequenceNumberHash,
                        TransactionReferenceHash = payload.TransactionReferenceHash,
                        Claim = payload.Claim
                    },
                    Metadata = new Metadata()
                    {
                        OS = metadatas.OS,
                        ICDVersion = metadatas.ICDVersion,
                        InternalIP = metadatas.InternalIP,
                        CCDWSVersion = metadatas.CCDWSVersion,
                        InstallationID = metadatas.InstallationID
                    }
                }), Encoding.UTF8, "application/json");

                var _handler = new HttpClientHandler();
                _handler.ClientCertificates.Add(cert);
                _handler.ServerCertificateCustomValidationCallback = (httpRequestMessage, x509Certificate2, x509Chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
                _handler.UseProxy = false;


                var ITSBaseUrl = ICDConfigurationManager.GetValueFromSection("ICD", "ITSBaseUrl");
                if (string.IsNullOrWhiteSpace(ITSBaseUrl))
                {
                    ICDLibrary.Log.LogInformation("ITS URL not found in ini. Cannot send exception file(s) to ITS. ", LogEventIDs.GeneralMethod, "General");
                }
                else
                {
                    using (var httpClient = new HttpClient(_handler))
                    {
                        string timeout = ICDConfigurationManager.GetValueFromSection("ICD", "ITSTimeout");
                        if (string.IsNullOrWhiteSpace(timeout))
                        {
                            timeout = "60000";
                            ICDLibrary.Log.LogInformation("Client timeout value not set. Using default value " + timeout, LogEventIDs.GeneralMethod, "General");
                        }
                        try
                        {
                            ICDLibrary.Log.LogInformation("Sending Payload " + Path.GetFileName(newFileName) + " to ITS", LogEventIDs.GeneralMethod, "General");
                            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            httpClient.BaseAddress = new Uri(ITSBaseUrl);
                            httpClient.Timeout = TimeSpan.FromMilliseconds(double.Parse(timeout));
                            HttpResponseMessage ackResponse = await httpClient.PostAsync("api/StorePayload", stringContent);

                            // PostAsync returns a response or throws, and a throw lands in the
                            // catch below.
                            if (ackResponse.Content != null)
                            {
                                var jsonResponse = ackResponse.Content.ReadAsStringAsync().Result;
                                var statusCode = ackResponse.StatusCode;

                                string temp3;
                                if (statusCode == HttpStatusCode.OK)
                                {
                                    temp3 = JObject.Parse(jsonResponse).SelectToken("n-cpl_hash").Value<string>();
                                    //Check NCPL Hash
                                    if (!temp3.ToLower().Trim().Equals(ICDLibrary.JsonHash.ToLower().Trim()))
                                    {
                                        ICDLibrary.Log.LogInformation("NCPL hash value is different. Getting new NCPL file. ", LogEventIDs.GeneralMethod, "General");
                                        icdLibrary.GetNCPL(true);
                                    }
                                }
                                else
                                    temp3 = jsonResponse;

                                // 403 is handled as in SendException: moved back, logged as 3009,
                                // and the second ReverseRename below finds no file and returns.
                                if (statusCode == HttpStatusCode.Forbidden)
                                {
                                    try
                                    {
                                        ReverseRename(newFileName, "claim", Path.GetExtension(newFileName));
                                        ICDLibrary.Log.LogInformation("File " + Path.GetFileName(filePath) + " not sent. ", LogEventIDs.GeneralMethod, "General");
                                    }
                                    catch (Exception e)
                                    {
                                        ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralMethod, "General");
                                    }
                                    if (statuscode.SetStatusCode("3009"))
                                    {
                                        ICDLibrary.Log.LogInformation("Response from ITS for Payload " + Path.GetFileName(newFileName) + " : " + statuscode.Status + " - " + temp3, LogEventIDs.GeneralMethod, "General");
                                    }
                                    else
                                    {
                                        ICDLibrary.Log.LogInformation("Response from ITS for Payload " + Path.GetFileName(newFileName) + " : Error code - 3009 - " + temp3, LogEventIDs.GeneralMethod, "General");
                                        statuscode.SetStatusCode("3009");
                                    }
                                }
                                if (statusCode == HttpStatusCode.OK)
                                {
                                    try
                                    {
                                        ICDLibrary.Log.LogInformation("Response from ITS for Payload " + Path.GetFileName(newFileName) + " : " + temp3 + " Status code - " + statusCode, LogEventIDs.GeneralMethod, "General");
                                        // LogLevel is reread from configuration on each success
                                        // rather than taken from _logLevel.
                                        if (ICDConfigurationManager.GetValueFromSection("ICD", "LogLevel").ToLower().Equals("debug"))
                                        {
                                            ICDLibrary.Log.LogInformation("File " + Path.GetFileName(newFileName) + " not deleted.", LogEventIDs.GeneralMethod, "General");
                                        }
                                        else
                                        {
                                            ICDLibrary.Log.LogInformation("Deleting processed file " + Path.GetFileName(newFileName), LogEventIDs.GeneralMethod, "General");
                                            //Delete json file after successful send to 
                                            File.Delete(newFileName);
                                            ICDLibrary.Log.LogInformation(Path.GetFileName(newFileName) + " file deleted ", LogEventIDs.GeneralMethod, "General");
                                        }
                                    }
                                    catch (Exception e2)
                                    {
                                        ICDLibrary.Log.LogError(e2.ToString(), LogEventIDs.GeneralError, "General");
                                    }
                                }
                                else
                                {
                                    //File not sent to ITS.Move to error folder.
                                    try
                                    {
                                        // The type 'claim' makes ReverseRename put 'c' back, so a
                                        // response file returns as 'cesponse...', which
                                        // SendUnprocessedExceptionAndClaim scans for.
                                        ReverseRename(newFileName, "claim", Path.GetExtension(newFileName));
                                        ICDLibrary.Log.LogInformation("File " + Path.GetFileName(filePath) + " not sent. ", LogEventIDs.GeneralMethod, "General");
                                    }
                                    catch (Exception e2)
                                    {
                                        ICDLibrary.Log.LogError(e2.ToString(), LogEventIDs.GeneralMethod, "General");
                                    }
                                    ICDLibrary.Log.LogInformation("Response from ITS for Payload " + Path.GetFileName(newFileName) + " : Status code - " + statusCode + " - " + temp3, LogEventIDs.GeneralMethod, "General");
                                }
                            }
                            else
                            {
                                //File not sent to ITS.Move to error folder.
                                try
                                {
                                    ReverseRename(newFileName, "claim", Path.GetExtension(newFileName));
                                    ICDLibrary.Log.LogInformation("File " + Path.GetFileName(filePath) + " not sent. ", LogEventIDs.GeneralMethod, "General");
                                }
                                catch (Exception e)
                                {
                                    ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralMethod, "General");
                                }
                                ICDLibrary.Log.LogInformation("Response from ITS for Payload " + Path.GetFileName(newFileName) + " : Error Status code - " + ackResponse.StatusCode + " - " + ackResponse.Content, LogEventIDs.GeneralMethod, "General");
                            }
                            ICDLibrary.Log.LogInformation("Completed sending Payload " + Path.GetFileName(newFileName) + " to ITS", LogEventIDs.GeneralMethod, "General");
                        }
                        catch (Exception)
                        {
                            //File not sent to ITS.Move to error folder.
                            try
                            {
                                ReverseRename(newFileName, "claim", Path.GetExtension(newFileName));
                                ICDLibrary.Log.LogInformation("File " + Path.GetFileName(filePath) + " not sent. ", LogEventIDs.GeneralMethod, "General");
                                ICDLibrary.Log.LogInformation("ITS Server is Unreachable ", LogEventIDs.GeneralMethod, "General");
                            }
                            catch (Exception e2)
                            {
                                ICDLibrary.Log.LogError(e2.ToString(), LogEventIDs.GeneralMethod, "General");
                            }
                        }
                    }
                }


            }

            lock (QueueFilesInProcess)
            {
                QueueFilesInProcess.Remove(filePath);
            }
            // Set after every attempt, whether or not the send succeeded.
            _itsState = "processed";
        }


        /// <summary>
        /// Gathers the metadata sent with every upload: entry assembly version, CCDWS version,
        /// installation id, first IPv4 address and OS description. Any failure returns null after
        /// logging.
        /// </summary>
        public static Metadata GetMetadataInformation()
        {
            Metadata metadataInstance = null;

            try
            {
                metadataInstance = new Metadata()
                {
                    ICDVersion = Assembly.GetEntryAssembly()?.GetName().Version.ToString(),
                    CCDWSVersion = GetCCDWSVersion(),
                    InstallationID = InstallationId,
                    InternalIP = InternalIp,
                    OS = RuntimeInformation.OSDescription,
                };
            }
            catch (Exception e)
            {
                ICDLibrary.Log.LogError(e.ToString(), LogEventIDs.GeneralError, "General");
            }
            return metadataInstance;
        }

        /// <summary>
        /// Reads the file version of the CCDWS program: from CCDWSLocation when that file exists,
        /// otherwise from ccdws.exe in the parent of the first configured network folder. Returns
        /// null when nothing is found or on any error.
        /// </summary>
        public static string GetCCDWSVersion()
        {
            try
            {
                //Configuration is optional so this might fail
                var legacyAgentPath = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSLocation");
                // The setting is optional, so a blank value falls through to the network-folder
                // search.
                if (!string.IsNullOrWhiteSpace(legacyAgentPath) && File.Exists(legacyAgentPath))
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(legacyAgentPath);
                    return fileVersionInfo.FileVersion;
                }
                
                else
                {
                    var networks = ICDConfigurationManager.GetSection("Networks");

                    var firstNetwork = networks.GetChildren().FirstOrDefault();
                    if (firstNetwork == null)
                        return null;

                    // A network folder C:\Agent\NetA\ is trimmed to C:\Agent\NetA, whose parent
                    // C:\Agent is searched for ccdws.exe.
                    var ccdwsDirectory = Directory.GetParent(firstNetwork.Value.TrimEnd('\\')).FullName;//New CCDWS files are one level deep
                    var ccdwsPath = Path.Combine(ccdwsDirectory, "ccdws.exe");
                    if (File.Exists(ccdwsPath))
                    {
                        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(ccdwsPath);
                        return fileVersionInfo.FileVersion;
                    }
                    else
                    {
                        ICDLibrary.Log.LogWarning("ccdws.exe does not exist in the parent directory of Network folder at: " + ccdwsPath, LogEventIDs.GeneralMethod, "General");
                        return null;
                    }

                }

            }
            catch (Exception e)
            {
                ICDLibrary.Log.LogError($"Exception occurred retriving CCDWS Version." + e.Message, LogEventIDs.GeneralError, "Urgent");
            }
            return null;
        }

        /// <summary>
        /// On macOS the configured IPAddressForMac is returned as is; elsewhere the first
        /// DNS-eligible IPv4 unicast address of any interface, or an empty string when there is
        /// none or the lookup fails.
        /// </summary>
        public static string InternalIp
        {
            get
            {
                try
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))//IPv6 Issue for mac //Issue 44
                    {
                        return _ipAddressForMac;
                    }
                    // Interfaces are taken in the order the OS lists them, so with several
                    // adapters the first qualifying address wins.
                    return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Where(x => { return x.IsDnsEligible; })
                    .Select(a => a.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .ToList()
                    .FirstOrDefault()?.ToString() ?? "";
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Moves a failed upload file from the queue into UnprocessedITSFiles, restoring its first
        /// character: 'c' for type claim, 'e' for type exception, so '_laim.12_x' returns as
        /// 'claim.12_x'. An existing target is overwritten, and a file already gone is ignored.
        /// </summary>
        public static void ReverseRename(string file, string type, string extension)
        {
            lock (TryLock)
            {
                if (!IsRunning)
                {
                    // Recomputed on every call, under the claims folder when it exists and under
                    // the application directory otherwise, and created when missing.
                    _unprocessedDirectory = ICDLibrary.GetCombinedPath(!Directory.Exists(_getIcdDirectory) ? AppContext.BaseDirectory : _getIcdDirectory, "UnprocessedITSFiles");
                    if (!Directory.Exists(_unprocessedDirectory))
                    {
                        Directory.CreateDirectory(_unprocessedDirectory);
                    }
                    string fileName = Path.GetFileName(file);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        // The type decides the letter, not the file's old name, which is why
                        // responses return as 'cesponse...'.
                        if (type.ToLower().Equals("claim"))
                        {
                            fileName = "c" + fileName.Remove(0, 1);
                        }
                        if (type.ToLower().Equals("exception"))
                        {
                            fileName = "e" + fileName.Remove(0, 1);
                        }
                    }
                    string newFileName = ICDLibrary.GetCombinedPath(_unprocessedDirectory, fileName);

                    if (fileName == null)
                        return;

                    if (!File.Exists(file))
                        return;
                    // Copy and delete instead of a move, so an existing file of the same name in
                    // the unprocessed folder is replaced.
                    File.Copy(file, newFileName, true);//Overwrite if already exists
                    File.Delete(file);
                }
            }
        }
        #endregion
    }
}
