using System;
using System.Collections.Generic;
using System.Linq;

namespace AutonomicMgr
{
    /// <summary>
    /// Reads the automatic wake-ups and the time zone history from the event log.
    /// </summary>
    internal static class AutoWakeBuilder
    {
        /// <summary>
        /// The times of the wake-ups that the feature initiated, oldest first, in local time.
        /// </summary>
        public static IEnumerable<DateTimeOffset> GetAutoWakeEventTimes()
        {
            var reporter = new SsEventReporter(Constants.DataRetentionDays, SsEventReporter.SsAutoWakeEventStr);
            return EventReporter.GetEventsTime(reporter.FindEvents())
                .OrderBy(t => t)
                .Select(t => new DateTimeOffset(t))
                .ToList();
        }

        /// <summary>
        /// Prints, oldest first, the time zone that each uptime event reports and each change of
        /// time zone, from the live System log (a null path) or from the given log file.
        /// </summary>
        public static void PrintTimeZoneHistory(string path)
        {
            var timeZones = new RegistryTimeZones();
            var history = new List<(DateTime Time, string Text)>();

            foreach (var uptime in OpenSystemLog(SystemEventReporter.EventLog_src, path).FindEvents(SystemEventReporter.UptimeId))
            {
                // The last value holds the bias in minutes and the standard name, as in
                // "-540 Tokyo Standard Time".
                string standardName = uptime.Properties.Last().Value.ToString().Split(new[] { ' ' }, 2)[1];
                history.Add((uptime.TimeCreated.Value, "Time zone: " + (timeZones.FindTimeZoneId(standardName) ?? standardName)));
            }

            foreach (var change in OpenSystemLog(SystemEventReporter.KernelGeneral, path).FindEvents(SystemEventReporter.TimeChangeEventId))
            {
                // The third value is the reason for the time change.
                if (Convert.ToInt32(change.Properties[2].Value) == SystemEventReporter.ReasonForTimeZoneChange)
                {
                    history.Add((change.TimeCreated.Value, "Time zone changed."));
                }
            }

            foreach (var entry in history.OrderBy(h => h.Time))
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}", entry.Time, entry.Text);
            }
        }

        private static SystemEventReporter OpenSystemLog(string provider, string path)
        {
            return path == null
                ? new SystemEventReporter(Constants.DataRetentionDays, provider)
                : new SystemEventReporter(Constants.DataRetentionDays, provider, path);
        }
    }
}
