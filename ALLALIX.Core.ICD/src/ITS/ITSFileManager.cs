/*
 * Stores ITS content that could not be sent as JSON files in a queue folder, and reads them back
 * with their type and write time parsed from the file name. WriteToQueue logs and swallows
 * failures, so a caller cannot tell whether the file was written. GetQueuedFiles returns the files
 * in the order Directory.GetFiles gives them, without sorting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using QuariVio.Common;

namespace ALLALIX.Core.ICD.ITS
{
    /// <summary>
    /// The disk queue of what could not be sent: the "Queue" folder under ClaimsFolder. A file's
    /// name holds its QueuedFileType number and when it was written:
    /// "&lt;type&gt;_&lt;yyyyMMddHHmmssfff&gt;_&lt;guid&gt;.json".
    /// </summary>
    public class ITSFileManager
    {
        private const string TimestampFormat = "yyyyMMddHHmmssfff";

        /// <summary>
        /// This is read from configuration on each access, so a changed ClaimsFolder takes effect
        /// on the next call.
        /// </summary>
        private string QueueFolder => Path.Combine(ICDConfigurationManager.GetValueFromSection("ICD", "ClaimsFolder"), "Queue");

        public void WriteToQueue(string json, QueuedFileType type)
        {
            try
            {
                Directory.CreateDirectory(QueueFolder);
                // DateTime.Now is local time. The GUID keeps two writes of the same type in the
                // same millisecond from sharing a name, and its hyphens add no parts when the name
                // is split on '_'.
                var fileName = $"{(int)type}_{DateTime.Now.ToString(TimestampFormat, CultureInfo.InvariantCulture)}_{Guid.NewGuid()}.json";
                FileActions.WriteToFile(json, QueueFolder, fileName, Encoding.UTF8);
                ZENLELIXLoggerManager.Logger.Info($"{type} written to the queue: {fileName}");
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred writing {type} to the queue. Message: {ex.Message}", ex);
            }
        }

        public List<QueuedFileDetail> GetQueuedFiles()
        {
            var queuedFiles = new List<QueuedFileDetail>();
            if (!Directory.Exists(QueueFolder))
                return queuedFiles;

            foreach (var filePath in Directory.GetFiles(QueueFolder, "*.json"))
            {
                // A name with an extra underscore, a non-numeric type or a timestamp of another
                // length fails this check. That file stays on disk and is skipped on every call.
                var parts = Path.GetFileNameWithoutExtension(filePath).Split('_');
                if (parts.Length != 3 || !int.TryParse(parts[0], out var type) ||
                    !DateTime.TryParseExact(parts[1], TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var created))
                {
                    ZENLELIXLoggerManager.Logger.Warn($"Queued file: {filePath} is not named as the queue names its files. Skipping it.");
                    continue;
                }
                // ReadAllText is outside any try, so a file that cannot be read throws out of
                // GetQueuedFiles and no list is returned.
                queuedFiles.Add(new QueuedFileDetail
                {
                    ITSContentType = (QueuedFileType)type,
                    FilePath = filePath,
                    FileContent = File.ReadAllText(filePath, Encoding.UTF8),
                    Created = created
                });
            }
            return queuedFiles;
        }
    }
}
