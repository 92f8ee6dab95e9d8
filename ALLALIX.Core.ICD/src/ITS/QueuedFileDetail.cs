/*
 * Describes one queued file: its kind, its path on disk, its stored JSON text, and the creation
 * time used for RLI expiry.
 */
using System;

namespace ALLALIX.Core.ICD.ITS
{
    public class QueuedFileDetail
    {
        public QueuedFileType ITSContentType { get; set; }
        public string FilePath { get; set; }
        public string FileContent { get; set; }

        public DateTime Created { get; set; }
    }
}
