/*
 * Wraps a named log4net logger and configures the shared root hierarchy with a date-rolling log
 * file and an in-memory buffer of the newest entries. The constructor stores the retention, folder
 * and buffer size, then calls Setup, which replaces any earlier appenders of the same names, so
 * the most recently built Logger sets the output of every logger in the repository. LastLines
 * returns the buffer as JSON, and DeleteLogFiles prunes old rolled files. Most overloads that take
 * an exception log its details only when debug logging is on; Error(Exception) and the Fatal
 * overloads always do.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.IO;
using System.Linq;

namespace ZENLELIX.Common.Logging
{
    public class Logger
    {
        private readonly ILog logger;
        /// <summary>
        /// Age in days past which DeleteLogFiles removes a file.
        /// </summary>
        private readonly int LogRetentionDays;
        private readonly string LogFolder;
        private readonly int LogEntryLimitForITS;
        /// <summary>
        /// Rebuilt on each Setup; LastLines reads from it.
        /// </summary>
        private MemoryAppenderWithEvents MemoryAppender;

        /// <summary>
        /// logEntryLimitForITS is how many entries the memory buffer keeps for ITS error reports.
        /// </summary>
        public Logger(string loggerName, string logFolder, int logRetentionDays = 7, bool enableDebug = false, int logEntryLimitForITS = 10)
        {
            LogRetentionDays = logRetentionDays;

            LogFolder = logFolder;

            LogEntryLimitForITS = logEntryLimitForITS;

            logger = LogManager.GetLogger(loggerName);

            // Must run after LogEntryLimitForITS is assigned, since Setup sizes the memory buffer
            // from it.
            Setup(loggerName, logFolder, enableDebug);
        }

        private void Setup(string loggerName, string logFolder, bool debugLogEnabled)
        {
            // Appenders go on the root of the default repository, so they receive events from
            // every logger in it, not just this name.
            var hierarchy = (Hierarchy)LogManager.GetRepository();

            // Removing by name first stops a second construction from adding duplicate appenders
            // that would write each line twice; closing them releases the log file.
            hierarchy.Root.RemoveAppender("RollingFileAppender")?.Close();
            hierarchy.Root.RemoveAppender("MemoryAppender")?.Close();

            // hh with tt gives 12-hour time followed by AM or PM.
            PatternLayout patternLayout = new PatternLayout
            {
                ConversionPattern = "%date{yyyy-MM-dd hh:mm:ss tt} - %-5level - %message%newline"
            };
            patternLayout.ActivateOptions();

            var roller = new RollingFileAppender
            {
                Name = "RollingFileAppender"
            };

            roller.File = Path.Combine(logFolder, $"{loggerName}_Log.log");
            roller.AppendToFile = true;
            roller.DatePattern = "yyyyMMdd'.log'";
            // The file stays open for writing until the appender is closed.
            roller.LockingModel = new FileAppender.ExclusiveLock();
            roller.RollingStyle = RollingFileAppender.RollingMode.Date;
            roller.Layout = patternLayout;
            roller.PreserveLogFileNameExtension = true;
            // log4net applies the properties set above only on ActivateOptions, so this must
            // follow them and precede AddAppender.
            roller.ActivateOptions();

            hierarchy.Root.AddAppender(roller);

            MemoryAppender = new MemoryAppenderWithEvents(LogEntryLimitForITS)
            {
                Name = "MemoryAppender",
                Layout = patternLayout
            };
            MemoryAppender.ActivateOptions();

            hierarchy.Root.AddAppender(MemoryAppender);

            // The root threshold decides both which calls are written and what IsDebugEnabled
            // reports in the overloads below.
            hierarchy.Root.Level = debugLogEnabled ? log4net.Core.Level.Debug : log4net.Core.Level.Info;

            // Marks the repository as configured so log4net treats this programmatic setup as
            // complete.
            hierarchy.Configured = true;
        }

        /// <summary>
        /// JSON array, newest first, of at most LogEntryLimitForITS entries.
        /// </summary>
        public string LastLines => MemoryAppender.GetLastLogEntries();

        public void DeleteLogFiles()
        {
            logger.Info("Purging log files.");

            // Looks only in the top folder and matches two fixed name prefixes, whatever
            // loggerName was used.
            var filesInLogDirectory = Directory.EnumerateFiles(LogFolder, "*.log.*", SearchOption.TopDirectoryOnly)
                .Where(filename => Path.GetFileName(filename).StartsWith("ICD_Log") || 
                                                    Path.GetFileName(filename).StartsWith("QUATAVIOPracticeSupport_Log"));
            int count = 0;
            foreach (var filename in filesInLogDirectory)
            {
                FileInfo file = new FileInfo(filename);

                // Uses creation date: with 7 days and today the 10th, the cutoff is the 3rd, so
                // files created on the 3rd or earlier go.
                if (file.CreationTime.Date <= DateTime.Today.AddDays(-LogRetentionDays))
                {
                    // A failing delete throws out of the loop; count holds only files already
                    // removed.
                    file.Delete();
                    count++;
                }
            }

            logger.Info($"Total of {count} log file(s) deleted.");
        }

        public void Debug(object msg)
        {
            logger.Debug(msg);
        }

        /// <summary>
        /// When debug is off the else call is filtered out too, so nothing is written.
        /// </summary>
        public void Debug(object msg, Exception ex)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug(msg, ex);
            }
            else
            {
                logger.Debug(msg);
            }
        }

        public void Info(object msg)
        {
            logger.Info(msg);
        }

        /// <summary>
        /// The stack trace is attached only at debug level; otherwise just the message is written.
        /// </summary>
        public void Info(object msg, Exception ex)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Info(msg, ex);
            }
            else
            {
                logger.Info(msg);
            }
        }

        public void Warn(object msg)
        {
            logger.Warn(msg);
        }

        public void Warn(object msg, Exception ex)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Warn(msg, ex);
            }
            else
            {
                logger.Warn(msg);
            }
        }

        public void Error(object msg)
        {
            logger.Error(msg);
        }

        public void Error(object msg, Exception ex)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Error(msg, ex);
            }
            else
            {
                logger.Error(msg);
            }
        }

        /// <summary>
        /// Always attaches the exception, using its Message as the text.
        /// </summary>
        public void Error(Exception ex)
        {
            logger.Error(ex.Message, ex);
        }

        public void Fatal(object msg)
        {
            logger.Fatal(msg);
        }

        /// <summary>
        /// Always attaches the exception, whatever the level.
        /// </summary>
        public void Fatal(object msg, Exception ex)
        {
            logger.Fatal(msg, ex);
        }

        public void Fatal(Exception ex)
        {
            logger.Fatal(ex.Message, ex);
        }
    }
}
