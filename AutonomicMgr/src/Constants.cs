/*
 * Read-only settings shared across the program: folder paths expanded from environment variables
 * once at type initialization, a registry key path, file-name patterns, an event XML namespace,
 * and day and minute limits.
 */
using System;
using System.Xml.Linq;

namespace AutonomicMgr
{
    /// <summary>
    /// This app should be run with administrative privileges 
    /// since it access %ProgramData% and %SystemRoot%\SleepStudy under Windows' control.
    /// </summary>
    internal static class Constants
    {
        public static readonly string MyProgramDataFolder = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Lenovo\SmartStandby");
        public static readonly string MyTempFolder = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\Lenovo\SmartStandby");

        public static readonly string AutonomicRegKey = @"SOFTWARE\Evritra\SmartStandby\Autonomic";

        public static readonly string UserTraceSearchPattern = "user-not-present-trace-*";
        /// <summary>
        /// The fixed date-time layout lets these file names compare and sort chronologically as
        /// plain strings, which is how older interval files are filtered out.
        /// </summary>
        public static readonly string AwayIntervalsXmlSearchPattern = "AwayIntervals-????-??-??-??-??-??.xml";
        public static readonly string AutoWakesXml = "AutoWakes.xml";
        public static readonly string PresenceInfoXml = "PresenceInfo.xml";

        public static readonly XNamespace XmlNs = @"http://schemas.microsoft.com/win/2004/08/events/event";

        /// <summary>
        /// Both are days: an unconfirmed wake record older than the lifetime is dropped, and any
        /// record beyond the retention period is discarded.
        /// </summary>
        public static readonly int PresenceInfoLifetime = 30;
        public static readonly int DataRetentionDays = 90;

        public static readonly int PreActiveMarginMinutes = 45;
        public static readonly int PostActiveMarginMinutes = 15;

        public static readonly int HibernateIdleOvertime = 60;
        public static readonly int PromoteHibernateLength = 60;
    }
}
