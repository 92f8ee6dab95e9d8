/*
 * GenerateStoreException builds the whole report in one static call, filling ExceptionData from
 * its arguments and the logger, then attaching metadata.
 */
using ZENLELIX.Common.Logging;
using ALLALIX.Core.ICD.ITS;
using System;
using System.Net.Http;

namespace ALLALIX.Core.ICD
{
    public class ExceptionData
    {
        /// <summary>
        /// UTC text to whole seconds, ending in a literal Z, with no milliseconds.
        /// </summary>
        public string Timestamp { get; set; }
        public string ErrorCode { get; set; }
        public string Exception { get; set; }
        /// <summary>
        /// Null when no exception was passed, or when the exception was never thrown.
        /// </summary>
        public string StackTrace { get; set; }
        public string Log { get; set; }
    }
    /// <summary>
    /// Error report combining exception details, the tail of the current log and the metadata from
    /// ITSCommonHelper.
    /// </summary>
    public class StoreException
    {
        public Metadata Metadata { get; set; }
        public ExceptionData Exception { get; set; }

        /// <summary>
        /// Only the stack trace of exception is used; the message comes from exceptionMessage, not
        /// exception.Message.
        /// </summary>
        public static StoreException GenerateStoreException(string exceptionMessage, string errorCode, Exception exception = null)
        {
            return new StoreException
            {
                Exception = new ExceptionData
                {
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ErrorCode = errorCode,
                    Exception = exceptionMessage,
                    StackTrace = exception != null ? exception.StackTrace : null,
                    Log = ZENLELIXLoggerManager.Logger.LastLines
                },
                Metadata = ITSCommonHelper.GetMetadata()
            };

        }
    }
}
