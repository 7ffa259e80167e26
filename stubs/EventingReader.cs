// Stand-in for System.Diagnostics.Eventing.Reader, which Mono lacks; compiled into the program off
// Windows, where its types win over the reference assembly's. It reads Windows' event XML as Event
// Viewer saves a log, and applies the query that EventReporter builds: the provider (ignoring
// case), the SystemTime window and, where present, the EventData condition.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        internal string File { get; }
        internal string Query { get; }

        /// <summary>
        /// A log name is read from %SystemRoot%\System32\winevt\Logs, with '/' written as %4 as
        /// Windows names its log files.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query)
        {
            File = pathType == PathType.FilePath ? path
                : Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\winevt\Logs\") + path.Replace("/", "%4") + ".evtx";
            Query = query;
        }
    }

    public class EventLogReader
    {
        private readonly IEnumerator<EventRecord> records;

        public EventLogReader(EventLogQuery eventQuery)
        {
            Match window = Regex.Match(eventQuery.Query, @"Provider\[@Name='(.*?)'\].*?@SystemTime >= '(.*?)' and @SystemTime <= '(.*?)'");
            Match data = Regex.Match(eventQuery.Query, @"Data\[@Name='(.*?)'\] = '(.*?)'");
            string provider = window.Groups[1].Value;
            DateTime from = ToUtc(window.Groups[2].Value);
            DateTime to = ToUtc(window.Groups[3].Value);

            records = XDocument.Load(eventQuery.File).Root.Elements(EventRecord.Ns + "Event")
                .Select(e => new EventRecord(e))
                .Where(r => string.Equals(r.ProviderName, provider, StringComparison.OrdinalIgnoreCase)
                            && from <= r.SystemTime && r.SystemTime <= to
                            && (!data.Success || r.HasData(data.Groups[1].Value, data.Groups[2].Value)))
                .GetEnumerator();
        }

        internal static DateTime ToUtc(string time)
        {
            return DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// Returns the next matching event in file order, then null.
        /// </summary>
        public EventRecord ReadEvent()
        {
            return records.MoveNext() ? records.Current : null;
        }
    }

    public class EventRecord
    {
        internal static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        private readonly XElement record;

        internal EventRecord(XElement record)
        {
            this.record = record;
            SystemTime = EventLogReader.ToUtc((string)SystemElement.Element(Ns + "TimeCreated").Attribute("SystemTime"));
        }

        private XElement SystemElement => record.Element(Ns + "System");
        private IEnumerable<XElement> Data => record.Element(Ns + "EventData")?.Elements(Ns + "Data") ?? Enumerable.Empty<XElement>();

        internal string ProviderName => (string)SystemElement.Element(Ns + "Provider")?.Attribute("Name");
        internal DateTime SystemTime { get; }

        internal bool HasData(string name, string value)
        {
            return Data.Any(d => (string)d.Attribute("Name") == name && d.Value == value);
        }

        public int Id => (int)SystemElement.Element(Ns + "EventID");

        /// <summary>
        /// In local time, as Windows gives it.
        /// </summary>
        public DateTime? TimeCreated => SystemTime.ToLocalTime();

        public IList<EventProperty> Properties => Data.Select(d => new EventProperty(d.Value)).ToList();

        public string FormatDescription()
        {
            return (string)record.Element(Ns + "RenderingInfo")?.Element(Ns + "Message");
        }
    }

    public class EventProperty
    {
        internal EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
