/*
 * Plain record of an error: time stamp, error code, exception text, stack trace and log text.
 */
using System;

namespace ALLALIX.Core.ICD
{
    public class ExceptionFormat
    {
        public DateTime TimeStamp { get; set; }
        public string ErrorCode { get; set; }
        public string Exception { get; set; }
        public string StackTrace { get; set; }
        public string Log { get; set; }
    }
}
