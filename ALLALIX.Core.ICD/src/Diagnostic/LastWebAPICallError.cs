using System;

namespace ALLALIX.Core.ICD.Diagnostic
{
    /// <summary>
    /// Why a web API call gave no result: the HTTP status and text it answered, or the exception
    /// that stopped it.
    /// </summary>
    public class LastWebAPICallError
    {
        public int StatusCode { get; set; }
        public string ErrorText { get; set; }
        public Exception FrameworkException { get; set; }

        public bool IsException()
        {
            return FrameworkException != null;
        }
    }
}
