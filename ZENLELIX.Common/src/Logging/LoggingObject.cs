/*
 * Time, level and message of one buffered log event.
 */
using System;

namespace ZENLELIX.Common.Logging
{
    class LoggingObject
    {
        public DateTime TimeStamp { get; set; }
        public string Level { get; set; }
        public object Message { get; set; }
    }
}
