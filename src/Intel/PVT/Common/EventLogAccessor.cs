using System;
using System.Diagnostics.Eventing.Reader;
using Intel.PVT.Common.Exceptions;

// The Windows event log exists only on Windows; elsewhere reading it fails with a DetectionException.
#pragma warning disable CA1416

namespace Intel.PVT.Common
{
    /// <summary>
    /// Reads facts about the machine's past from an event log.
    /// </summary>
    public interface IEventLogAccessor
    {
        DateTime GetWindowsShutdownTime(DateTime after);
    }

    public class EventLogAccessor : IEventLogAccessor
    {
        /// <summary>
        /// "The Event log service was stopped": written at every orderly shutdown.
        /// </summary>
        private const int SHUTDOWN_EVENT_ID = 6006;

        private readonly string _logName;

        public EventLogAccessor(string logName)
        {
            _logName = logName;
        }

        /// <summary>
        /// The time of the first shutdown event after the given time.
        /// </summary>
        public DateTime GetWindowsShutdownTime(DateTime after)
        {
            string query = string.Format("*[System[(EventID={0}) and TimeCreated[@SystemTime>='{1:o}']]]",
                                         SHUTDOWN_EVENT_ID, after.ToUniversalTime());
            try
            {
                using (var reader = new EventLogReader(new EventLogQuery(_logName, PathType.LogName, query)))
                using (EventRecord shutdown = reader.ReadEvent())
                {
                    if (shutdown != null && shutdown.TimeCreated.HasValue)
                    {
                        return shutdown.TimeCreated.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DetectionException(string.Format("Unable to read the {0} event log: {1}", _logName, ex.Message));
            }
            throw new DetectionException(string.Format("No shutdown event after {0} in the {1} event log", after, _logName));
        }
    }
}
