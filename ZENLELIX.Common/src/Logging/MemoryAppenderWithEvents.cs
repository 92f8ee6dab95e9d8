using log4net.Appender;
using log4net.Core;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Linq;

namespace ZENLELIX.Common.Logging
{
    /// <summary>
    /// Keeps the newest Limit events as lightweight objects, in place of the base buffer, which
    /// would keep every event, so they can be returned as JSON.
    /// </summary>
    class MemoryAppenderWithEvents : MemoryAppender
    {
        private readonly int Limit;
        private ConcurrentQueue<LoggingObject> LastLogEntries = new ConcurrentQueue<LoggingObject>();

        public MemoryAppenderWithEvents(int limit)
        {
            this.Limit = limit;
        }

        internal string GetLastLogEntries()
        {
            // The queue enumerates oldest first, so Reverse puts the latest entry on top.
            return JsonConvert.SerializeObject(LastLogEntries.Reverse(), Formatting.Indented);
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            var logObject = new LoggingObject
            {
                TimeStamp = loggingEvent.TimeStamp,
                Level = loggingEvent.Level.Name,
                Message = loggingEvent.MessageObject
            };

            LastLogEntries.Enqueue(logObject);

            // Trims after enqueue; concurrent appends may briefly exceed Limit, but each loop
            // drains back to it.
            while (LastLogEntries.Count > Limit)
                LastLogEntries.TryDequeue(out _);
        }
    }
}
