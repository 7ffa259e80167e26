/*
 * Shared base for tests that run the built programs. Each test gets a fresh instance, so the
 * constructor empties the program-data, temp, SleepStudy, event log, System log and WindowsApps
 * folders under the WINROOT root and removes the registry keys before every test. Dispose removes
 * those keys again afterwards. The static helpers write input files in the forms the programs
 * read: presence traces built from a synthetic week of hourly confidences, event XML, serialized
 * auto-wake lists and an auto-wake event log. Run launches a built executable through stubs/run
 * and captures everything it prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// The tests share the root that stubs/run lays out, and the machine's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from empty Windows folders and leaves no registry key behind.
/// </summary>
public abstract class Harness : IDisposable
{
    /// <summary>
    /// Every folder path below is built from this root, so WINROOT must be set; otherwise
    /// Path.Combine fails on a null root while these fields are initialized.
    /// </summary>
    public static readonly string Root = Environment.GetEnvironmentVariable("WINROOT");
    public static readonly string DataFolder = AutonomicMgr.Constants.MyProgramDataFolder;
    public static readonly string TempFolder = AutonomicMgr.Constants.MyTempFolder;
    public static readonly string SleepStudy = Path.Combine(Root, "Windows/System32/SleepStudy");
    public static readonly string Logs = Path.Combine(Root, "Windows/System32/winevt/Logs");
    public static readonly string SystemLog = Path.Combine(Root, "EventLog/System");
    public static readonly string WindowsApps = Path.Combine(Root, "Program Files/WindowsApps");
    /// <summary>
    /// SsCmdKey and TimeZoneKey are constants, so they already hold their values when this array is
    /// built, even though they are declared after it.
    /// </summary>
    public static readonly string[] RegistryKeys = { AutonomicMgr.Constants.AutonomicRegKey, SsCmdKey, TimeZoneKey };
    public const string SsCmdKey = @"SOFTWARE\SsCmd";
    public const string TimeZoneKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones\Tokyo Standard Time";
    public static readonly string Ns = AutonomicMgr.Constants.XmlNs.NamespaceName;
    public static readonly string AutoWakeMessage = AutonomicMgr.SsEventReporter.SsAutoWakeEventStr;

    protected Harness()
    {
        foreach (var folder in new[] { DataFolder, TempFolder, SleepStudy, Logs, SystemLog, WindowsApps })
        {
            if (Directory.Exists(folder)) { Directory.Delete(folder, true); }
            Directory.CreateDirectory(folder);
        }
        // Calling Dispose here also removes keys left over from an earlier run, so they are gone
        // before the test body starts, not only after it.
        Dispose();
    }

    public void Dispose()
    {
        // Passing false turns a missing key into a no-op, which the constructor relies on when
        // nothing was left behind.
        foreach (var key in RegistryKeys) { Registry.LocalMachine.DeleteSubKeyTree(key, false); }
    }

    /// <summary>
    /// Runs a built program as stubs/run starts it; returns its exit code and its standard output
    /// followed by its standard error.
    /// </summary>
    public static (int Code, string Output) Run(string exe, params string[] args)
    {
        // stubs/run is found four directories above the test assembly's folder, so the build
        // output must keep that depth.
        string run = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/run"));
        // Every argument, including the executable, is wrapped in double quotes so that paths with
        // spaces stay one argument.
        var start = new ProcessStartInfo(run, string.Join(" ", new[] { exe }.Concat(args).Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using (var p = Process.Start(start))
        {
            // Standard error is drained on another task while standard output is read to the end,
            // so the child cannot block on a full, unread pipe.
            var error = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Error text comes after all of standard output, so tests that search the combined
            // text cannot tell which stream a message came from.
            return (p.ExitCode, output + error.Result);
        }
    }

    public static string Exe(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

    /// <summary>
    /// A working week: presence (25) Mon-Fri 9-18, occasional presence (75) 8-9 and 18-19,
    /// certain absence elsewhere; extra spans, in hours from Sunday 00:00, overwrite it. Returns
    /// raw intervals in microseconds with inclusive ends.
    /// </summary>
    public static List<(long Start, long End, int Confidence)> Week(params (int From, int To, int Confidence)[] extra)
    {
        // One confidence per hour of the week, where index 0 is Sunday 00:00 and 100 marks certain
        // absence.
        var hours = Enumerable.Repeat(100, 168).ToArray();
        for (int day = 1; day <= 5; day++)
        {
            // Days 1 to 5 are Monday to Friday. Hours 8 and 18 get 75, and hours 9 through 17 get
            // 25.
            hours[day * 24 + 8] = hours[day * 24 + 18] = 75;
            for (int h = 9; h < 18; h++) { hours[day * 24 + h] = 25; }
        }
        foreach (var (from, to, confidence) in extra)
        {
            // Spans are half-open, and later spans overwrite earlier ones. For example, (33, 35,
            // 50) sets hours 33 and 34, which is Monday 09:00 to 10:59.
            for (int h = from; h < to; h++) { hours[h] = confidence; }
        }
        const long hour = 3600L * 1000000;
        var raw = new List<(long, long, int)>();
        for (int h = 0; h < 168; h++)
        {
            // Runs of equal confidence merge into one interval by extending its end. With no
            // extras, the first interval covers hours 0 to 31 and ends at 32 * 3,600,000,000 - 1 =
            // 115,199,999,999.
            if (h > 0 && hours[h] == hours[h - 1]) { raw[raw.Count - 1] = (raw.Last().Item1, (h + 1) * hour - 1, hours[h]); }
            else { raw.Add((h * hour, (h + 1) * hour - 1, hours[h])); }
        }
        return raw;
    }

    /// <summary>
    /// The event XML that tracerpt makes of a presence trace taken at the given time.
    /// </summary>
    public static string Trace(DateTime taken, IEnumerable<(long Start, long End, int Confidence)> raw)
    {
        // Each interval becomes three consecutive Data elements: start, end, confidence.
        string data = string.Concat(raw.Select(r => $"<Data>{r.Start}</Data><Data>{r.End}</Data><Data>{r.Confidence}</Data>"));
        // The Task 7 event carries nothing. The Task 24 event carries the taken time in UTC
        // round-trip form and an IntervalCount equal to the number of triples.
        return $"<Events><Event xmlns='{Ns}'><System><Task>7</Task></System></Event>" +
               $"<Event xmlns='{Ns}'><System><Task>24</Task><TimeCreated SystemTime='{taken.ToUniversalTime():o}'/></System>" +
               $"<EventData><Data Name='IntervalCount'>{raw.Count()}</Data><ComplexData>{data}</ComplexData></EventData></Event></Events>";
    }

    internal static AutonomicMgr.PresenceInfo Presence(IEnumerable<(long Start, long End, int Confidence)> raw)
    {
        // Only the last event, the Task 24 one, is handed to PresenceInfo; the taken time here is
        // simply now.
        return new AutonomicMgr.PresenceInfo(XDocument.Parse(Trace(DateTime.Now, raw)).Root.Elements().Last());
    }

    /// <summary>
    /// Writes a trace of the week to the folder under the name that the given prefix starts.
    /// </summary>
    public static string WriteTrace(string folder, string prefix, DateTime taken, params (int From, int To, int Confidence)[] extra)
    {
        // Files in SleepStudy get an .etl extension and all others .xml, though the content is XML
        // either way.
        string path = Path.Combine(folder, TraceName(taken, prefix, folder == SleepStudy ? "etl" : "xml"));
        File.WriteAllText(path, Trace(taken, Week(extra)));
        return path;
    }

    public const string Away = "AwayIntervals", UserTrace = "user-not-present-trace";

    public static string TraceName(DateTime taken, string prefix, string extension = "xml")
    {
        // The local taken time is kept to the second, so two traces with the same prefix taken in
        // the same second share a name.
        return $"{prefix}-{taken:yyyy-MM-dd-HH-mm-ss}.{extension}";
    }

    /// <summary>
    /// An event as Event Viewer saves it: "provider|id|time|message|name=value|…".
    /// </summary>
    public static string EventXml(params string[] events)
    {
        return "<Events>" + string.Concat(events.Select(e =>
        {
            // Fields are split on every '|', so no field may contain one. The time goes through
            // DateTime.Parse and is stored in UTC.
            var f = e.Split('|');
            // Each name=value field after the message becomes a named Data element; the value is
            // cut at any second '='.
            string data = string.Concat(f.Skip(4).Select(d => $"<Data Name='{d.Split('=')[0]}'>{d.Split('=')[1]}</Data>"));
            return $"<Event xmlns='{Ns}'><System><Provider Name='{f[0]}'/><EventID>{f[1]}</EventID>" +
                   $"<TimeCreated SystemTime='{DateTime.Parse(f[2]).ToUniversalTime():o}'/></System>" +
                   $"<EventData>{data}</EventData><RenderingInfo><Message>{f[3]}</Message></RenderingInfo></Event>";
        })) + "</Events>";
    }

    internal static void SaveAutoWakes(params AutonomicMgr.AutoWake[] wakes)
    {
        // Writes the list to the AutoWakesXml file under DataFolder, replacing any earlier file.
        using (var writer = XmlWriter.Create(Path.Combine(DataFolder, AutonomicMgr.Constants.AutoWakesXml)))
        {
            new DataContractSerializer(typeof(AutonomicMgr.AutoWake[])).WriteObject(writer, wakes);
        }
    }

    internal static AutonomicMgr.AutoWake Wake(DateTime time, bool affects, bool confirmed = true)
    {
        // confirmed defaults to true, so callers pass it only for unconfirmed wakes.
        return new AutonomicMgr.AutoWake { EventTime = time, AffectsPresence = affects, HasConfirmed = confirmed };
    }

    public static string AutoWakeEvent(DateTime time) => $"Evritra-Power-SmartStandby|1|{time:o}|{AutoWakeMessage}|MessageString={AutoWakeMessage}";

    public static void WriteAutoWakeLog(params DateTime[] times)
    {
        // All given times go into a single XML file, and calling this again replaces that file
        // rather than adding to it.
        File.WriteAllText(Path.Combine(Logs, "Evritra-Power-SmartStandby%4Operational.evtx"), EventXml(times.Select(AutoWakeEvent).ToArray()));
    }
}
