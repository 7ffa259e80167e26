/*
 * Reads Windows event records through an XPath query that keeps one provider's events created
 * within a number of days before now, from either a named log or a saved log file. Derived classes
 * only pick the log, provider and optional event-data filter in their constructors, and the base
 * InitReader builds the query and reader. The FindEvents overloads then drain that shared reader,
 * filtering by description text or event ID. Because the reader is consumed, only the first
 * FindEvents call on an instance sees the events. GetEventsTime turns the results into timestamps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using EventLogger.Net;

namespace AutonomicMgr
{
    public abstract class EventReporter
    {
        protected EventLogReader elReader;
        /// <summary>
        /// Must run before any FindEvents call, because elReader stays null until it does. A file
        /// path is checked up front, so a missing file surfaces as FileNotFoundException, but a log
        /// name is not checked.
        /// </summary>
        protected void InitReader(PathType pathType, string path, string provider, int duration, string queryStringForEventData = "")
        {
            if (pathType == PathType.FilePath)
            {
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException();
                }
            }

            // {0} is the provider, {1} and {2} are the window bounds, and {3} is an extra
            // predicate placed inside the outer brackets. When {3} is used, it must start with "
            // and ".
            const string QUERY_XPATH_TEMPLATE = " *[System[Provider[@Name='{0}'] and TimeCreated[@SystemTime >= '{1}' and @SystemTime <= '{2}']]{3}]";
            // The bounds come from UtcNow in the sortable "s" format. For example, duration 30
            // gives a window from exactly 30 days before this call until the moment of the call,
            // so events logged afterwards fall outside it.
            var queryXpath = string.Format(QUERY_XPATH_TEMPLATE, provider, DateTime.UtcNow.AddDays(-1 * duration).ToString("s"), DateTime.UtcNow.ToString("s"), queryStringForEventData);

            var elQuery = new EventLogQuery(path, pathType, queryXpath);

            // Don't load the results into entire memory at once, since an Event Log can be too big.
            elReader = new EventLogReader(elQuery);
        }

        /// <summary>
        /// Finds the events that occurred in the target period.
        /// </summary>
        /// <returns>The list of events in the EventRecord format.</returns>
        public IEnumerable<EventRecord> FindEvents()
        {
            var events = new List<EventRecord>();

            // Read until the 'EventReader' returns null.
            EventRecord eventRecord = elReader.ReadEvent();
            while (eventRecord != null)
            {
                events.Add(eventRecord);
                eventRecord = elReader.ReadEvent();
            }

            return events;
        }

        /// <summary>
        /// The match uses string.Contains, so it is ordinal and case-sensitive. A record whose
        /// description cannot be formatted gives null and is skipped by the == true test.
        /// </summary>
        public IEnumerable<EventRecord> FindEvents(string eventStr)
        {
            var events = new List<EventRecord>();

            EventRecord eventRecord = elReader.ReadEvent();
            while (eventRecord != null)
            {
                if (eventRecord.FormatDescription()?.Contains(eventStr) == true)
                {
                    events.Add(eventRecord);
                }
                eventRecord = elReader.ReadEvent();
            }

            return events;
        }

        /// <summary>
        /// The ID is filtered here, on the client side, after the time and provider query has
        /// already run.
        /// </summary>
        public IEnumerable<EventRecord> FindEvents(int eventId)
        {
            var events = new List<EventRecord>();

            EventRecord eventRecord = elReader.ReadEvent();
            while (eventRecord != null)
            {
                if (eventRecord.Id == eventId)
                {
                    events.Add(eventRecord);
                }
                eventRecord = elReader.ReadEvent();
            }

            return events;
        }

        /// <summary>
        /// The sequence is lazy. Records with no creation time are skipped, so the output can be
        /// shorter than the input.
        /// </summary>
        public static IEnumerable<DateTime> GetEventsTime(IEnumerable<EventRecord> events)
        {
            foreach (var eventRecord in events)
            {
                if (eventRecord.TimeCreated != null)
                {
                    yield return eventRecord.TimeCreated.Value;
                }
            }
        }
    }

    public class SystemEventReporter : EventReporter
    {
        public static readonly string EventLog_src = "eventlog";

        public static readonly int UptimeId = 6013;
        public static readonly string KernelGeneral = "Microsoft-Windows-Kernel-General";

        public static readonly int TimeChangeEventId = 1;
        public static readonly int ReasonForTimeZoneChange = 3;

        /// <summary>
        /// duration is in days, as in InitReader. The first constructor queries the live System
        /// log, and the second queries a saved log file at filePath, which must exist.
        /// </summary>
        public SystemEventReporter(int duration, string provider)
        {
            InitReader(PathType.LogName, "System", provider, duration);
        }
        public SystemEventReporter(int duration, string provider, string filePath)
        {
            InitReader(PathType.FilePath, filePath, provider, duration);
        }
    }

    public class SsEventReporter : EventReporter
    {
        public static readonly string SsAutoWakeEventStr = @"The wake was initiated by Smart Standby.";

        /// <summary>
        /// Reads the Smart Standby events occurred in target period.
        /// </summary>
        /// <param name="duration">Acquiring duration in days. If set 30 for instance, 
        /// events in 30 days <b>BEFORE the current date and time</b> will be searched.</param>
        public SsEventReporter(int duration)
        {
            InitReader(PathType.LogName, "Evritra-Power-SmartStandby/Operational", "Evritra-Power-SmartStandby", duration);
        }

        public SsEventReporter(int duration, string message)
        {
            InitReader(PathType.LogName, "Evritra-Power-SmartStandby/Operational", "Evritra-Power-SmartStandby", duration, BuildEventDataQuery(message));
        }

        public SsEventReporter(int duration, string message, string filePath)
        {
            InitReader(PathType.FilePath, filePath, "Evritra-Power-SmartStandby", duration, BuildEventDataQuery(message));
        }

        /// <summary>
        /// This builds the {3} predicate of the query template, which keeps only events whose
        /// MessageString data field equals message exactly.
        /// </summary>
        private string BuildEventDataQuery(string message)
        {
            return $" and EventData[Data[@Name='MessageString'] = '{message}']";
        }
    }
}
