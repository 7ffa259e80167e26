/*
 * Runs the built analyzer program with command-line arguments and checks its exit code, its
 * console output, the files it leaves in the data and temp folders and the values it writes under
 * the registry key. Each test first sets up traces, saved auto-wakes, event logs or registry
 * values through the base class helpers, then runs one or two commands and compares the results
 * with values worked out from those inputs.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AutonomicMgr;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// UserPresenceAnalyzer's commands, run as stubs/run starts the built program.
/// </summary>
public class AnalyzerJobTests : Harness
{
    static readonly string Analyzer = Exe("UserPresenceAnalyzer.exe");
    /// <summary>
    /// Two days before today at 09:00, so traces dated Taken, one day earlier and five days earlier
    /// all lie in the past and sort by date.
    /// </summary>
    static readonly DateTime Taken = DateTime.Today.AddDays(-2).AddHours(9);

    /// <summary>
    /// Two wakes that affect presence, in the Monday 09:00 slot of the last two weeks, raise its
    /// presence confidence 25 twice, to 75.
    /// </summary>
    static void SaveTwoMondayWakes()
    {
        // GetBaseTime gives this week's Sunday 00:00, so this is this week's Monday 09:05; for
        // Sunday 2026-12-13 it is 12-14 09:05, and the wakes fall on 11-30 and 12-07.
        DateTime monday = TimeTools.GetBaseTime(DateTime.Today).AddDays(1).AddHours(9).AddMinutes(5);
        SaveAutoWakes(Wake(monday.AddDays(-14), true), Wake(monday.AddDays(-7), true));
    }

    /// <summary>
    /// No arguments gives exit code 1 with the usage text, and an unrecognised command gives 2.
    /// </summary>
    [Theory]
    [InlineData(new string[0], 1, "Usage: UserPresenceAnalyzer.exe")]
    [InlineData(new[] { "unknown" }, 2, "Unknown option.")]
    public void HelpAndUnknownCommand(string[] args, int code, string text)
    {
        var run = Run(Analyzer, args);
        Assert.Equal(code, run.Code);
        Assert.Contains(text, run.Output);
    }

    [Fact]
    public void ExtractKeepsTheLastPresenceEventOfTheGivenOrNewestTrace()
    {
        // The given trace is five days older than both TempFolder traces, so if it is saved, the
        // path argument was used rather than the newest trace.
        string given = WriteTrace(Root, UserTrace, Taken.AddDays(-5));
        WriteTrace(TempFolder, UserTrace, Taken.AddDays(-1));
        WriteTrace(TempFolder, UserTrace, Taken);

        Assert.Equal(0, Run(Analyzer, "extract", given).Code);
        // Without a path, the newest TempFolder trace (Taken) must be chosen over the one a day
        // older.
        Assert.Equal(0, Run(Analyzer, "extract").Code);

        var saved = Directory.GetFiles(DataFolder).Select(Path.GetFileName).OrderBy(n => n);
        // Each run adds exactly one Away file, named by the trace's time, so the folder holds two
        // files.
        Assert.Equal(new[] { TraceName(Taken.AddDays(-5), Away), TraceName(Taken, Away) }, saved);
        var events = XDocument.Load(Path.Combine(DataFolder, TraceName(Taken, Away))).Root.Elements();
        // Exactly one event survives extraction, and its Task value must be 24.
        Assert.Equal("24", events.Single().Descendants(XName.Get("Task", Ns)).Single().Value);
    }

    [Fact]
    public void PrintIntervalsOfTheNewestFileAndWithAutoWakes()
    {
        // The older file holds an extra span from 33 to 42 hours at 50, which is Monday 09:00 to
        // 18:00 (24 + 9 = 33), so printing 25 there proves that the newest file was read.
        WriteTrace(DataFolder, Away, Taken.AddDays(-1), (33, 42, 50));
        string newest = WriteTrace(DataFolder, Away, Taken);
        SaveTwoMondayWakes();

        var plain = Run(Analyzer, "printIntervals");
        Assert.Equal(0, plain.Code);
        Assert.Contains(Path.GetFileName(newest), plain.Output);
        Assert.Contains("Mon 09:00-Mon 18:00: 25", plain.Output);

        var adjusted = Run(Analyzer, "-w", "printIntervals", newest);
        // With -w, the Monday 09:05 wakes raise 08:00–09:15 to 75 and split the 09:00 interval at
        // 09:15, while the rest of it stays at 25.
        Assert.Contains("Mon 08:00-Mon 09:15: 75" + Environment.NewLine + "Mon 09:15-Mon 18:00: 25", adjusted.Output);
    }

    [Fact]
    public void PrintAnalysisPredictsActiveHoursAndWithAutoWakes()
    {
        string path = WriteTrace(DataFolder, Away, Taken);

        var plain = Run(Analyzer, "printAnalysis", path);
        Assert.Equal(0, plain.Code);
        // The Monday row of the printed chart for the default trace must match this pattern
        // exactly.
        Assert.Contains("  Mon: ********************************--------------------------------------------********************", plain.Output);
        Assert.Contains("Presence data is sufficient.", plain.Output);
        Assert.Contains("Mon 08:15-Mon 18:15" + Environment.NewLine + "Tue 08:15-Tue 18:15", plain.Output);

        SaveTwoMondayWakes();
        var adjusted = Run(Analyzer, "-w", "printAnalysis");
        // Only Monday's prediction changes, its start moving from 08:15 to 08:30, because both
        // wakes fall on Mondays.
        Assert.Contains("Mon 08:30-Mon 18:15" + Environment.NewLine + "Tue 08:15-Tue 18:15", adjusted.Output);
    }

    [Fact]
    public void PrintAdjustedXmlReadsTheSavedPresenceInfo()
    {
        // Monday 09:00–10:00 at confidence 0 is saved to the presence file in DataFolder, which
        // printAdjustedXml reads when given no path.
        Presence(Week((33, 34, 0))).GenerateXml();
        var saved = Run(Analyzer, "printAdjustedXml");
        Assert.Equal(0, saved.Code);
        Assert.Contains("Mon 09:00-Mon 10:00: 0" + Environment.NewLine + "Mon 10:00-Mon 18:00: 25", saved.Output);

        string copy = Path.Combine(Root, "copy.xml");
        File.Copy(Path.Combine(DataFolder, Constants.PresenceInfoXml), copy, true);
        // A copy outside DataFolder gives the same output when its path is passed.
        Assert.Contains("Mon 09:00-Mon 10:00: 0", Run(Analyzer, "printAdjustedXml", copy).Output);
    }

    [Fact]
    public void ExportConvertsTheNewestOrTheGivenTrace()
    {
        string older = WriteTrace(SleepStudy, UserTrace, Taken.AddDays(-1));
        // The last write times are set explicitly, so export's choice of the newest trace follows
        // these times and not the order in which the files were written.
        File.SetLastWriteTime(older, Taken.AddDays(-1));
        string newest = WriteTrace(SleepStudy, UserTrace, Taken);
        File.SetLastWriteTime(newest, Taken);

        Assert.Equal(0, Run(Analyzer, "export").Code);
        Assert.True(XNode.DeepEquals(XDocument.Load(newest), XDocument.Load(Path.Combine(TempFolder, TraceName(Taken, UserTrace)))));
        Assert.Equal(0, Run(Analyzer, "export", older).Code);
        Assert.True(File.Exists(Path.Combine(TempFolder, TraceName(Taken.AddDays(-1), UserTrace))));

        var missing = Run(Analyzer, "export", "/nowhere.etl");
        // A missing input gives exit code 3 and names the path.
        Assert.Equal(3, missing.Code);
        Assert.Contains("File /nowhere.etl does not exist.", missing.Output);
    }

    [Fact]
    public void DailyAnalysisExtractsJudgesWakesAndSavesActiveHours()
    {
        // With no traces, the first run records insufficient data and writes no active hours.
        Assert.Equal(0, Run(Analyzer, "dailyAnalysis").Code);
        using (var key = Registry.LocalMachine.OpenSubKey(Constants.AutonomicRegKey))
        {
            Assert.Equal(0, key.GetValue("IsPresenceDataSufficient"));
            Assert.Null(key.GetValue("SmartActiveHours"));
        }

        DateTime wake = DateTime.Today.AddDays(-10).AddHours(22).AddMinutes(5);
        // This is the wake's offset in whole hours within its week; a Wednesday 22:05 wake gives 3
        // × 24 + 22 = 94.
        int hour = (int)wake.GetOffset().TotalHours;
        WriteTrace(SleepStudy, UserTrace, wake.AddDays(-2));
        // This trace is taken three days after the wake and holds the wake's hour at 25. The next
        // trace, one hour earlier on the same day, is not extracted, because only each day's last
        // trace is taken.
        WriteTrace(SleepStudy, UserTrace, wake.AddDays(3), (hour, hour + 1, 25));
        WriteTrace(SleepStudy, UserTrace, wake.AddDays(3).AddHours(-1));
        WriteAutoWakeLog(wake);
        // A trace 91 days old must be gone after the run, so the expected file list has only the
        // two extracted traces plus the wake and presence files.
        string expired = WriteTrace(DataFolder, Away, DateTime.Now.AddDays(-91));

        var run = Run(Analyzer, "dailyAnalysis");
        Assert.Equal(0, run.Code);
        var files = Directory.GetFiles(DataFolder).Select(Path.GetFileName).OrderBy(n => n);
        Assert.Equal(new[] { Constants.AutoWakesXml, TraceName(wake.AddDays(-2), Away), TraceName(wake.AddDays(3), Away), Constants.PresenceInfoXml }, files);
        Assert.True(AutoWakeXml.ReadFromXml().Single().AffectsPresence);
        Assert.Contains("Confidence: 25 -> 50", run.Output);
        int day = (int)wake.DayOfWeek;
        // This is the expected active hours: Monday to Friday from 08:15 to 18:15, written as
        // "day.HH:mm-day.HH:mm", plus the wake's hour on its weekday, all sorted by start hour.
        // For a Wednesday wake, 3.22:00-3.23:00 (start 94) sorts between 3.08:15 (start 80) and
        // 4.08:15 (start 104).
        var expected = Enumerable.Range(1, 5).Select(d => (Start: d * 24 + 8, Text: $"{d}.08:15-{d}.18:15"))
            .Append((Start: hour, Text: $"{day}.22:00-{day}.23:00"))
            .OrderBy(h => h.Start).Select(h => h.Text);
        using (var key = Registry.LocalMachine.OpenSubKey(Constants.AutonomicRegKey))
        {
            Assert.Equal(expected, (string[])key.GetValue("SmartActiveHours"));
            Assert.Equal(1, key.GetValue("IsPresenceDataSufficient"));
            Assert.Equal(60, key.GetValue("HibernateIdleOvertime"));
            Assert.Equal(60, key.GetValue("PromoteHibernateLength"));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), (string)key.GetValue("LastUpdate"));
        }
    }

    [Fact]
    public void PrintTimezoneHistoryFromTheLiveLogAndAFile()
    {
        using (var key = Registry.LocalMachine.CreateSubKey(TimeZoneKey))
        {
            // The standard name that the first uptime event reports is registered here, so it
            // resolves to a time zone id; the GMT name is not registered and is printed as given.
            key.SetValue("Std", "Tokyo Standard Time");
            key.SetValue("Dlt", "Tokyo Daylight Time");
        }
        DateTime day = DateTime.Today.AddDays(-3);
        // The events are out of time order so that the output proves sorting. The Reason=2 change
        // is expected to be skipped and only Reason=3 printed. The uptime event from 100 days ago
        // falls outside the reporter's window.
        string log = EventXml(
            $"EventLog|6013|{day:o}|Uptime.|Uptime=60|Zone=-540 Tokyo Standard Time",
            $"Microsoft-Windows-Kernel-General|1|{day.AddHours(2):o}|Time changed.|NewTime=a|OldTime=b|Reason=3",
            $"Microsoft-Windows-Kernel-General|1|{day.AddHours(3):o}|Time changed.|NewTime=a|OldTime=b|Reason=2",
            $"EventLog|6013|{day.AddHours(1):o}|Uptime.|Uptime=60|Zone=0 GMT Standard Time",
            $"EventLog|6013|{day.AddDays(-100):o}|Uptime.|Uptime=60|Zone=0 UTC");
        // The same XML serves as the live System log, which the reader looks up as System.evtx in
        // the logs folder, and as a file passed by path.
        File.WriteAllText(Path.Combine(Logs, "System.evtx"), log);
        string file = Path.Combine(Root, "system.xml");
        File.WriteAllText(file, log);

        string expected = string.Join(Environment.NewLine,
            $"{day:yyyy-MM-dd HH:mm:ss} Time zone: tokyo standard time",
            $"{day.AddHours(1):yyyy-MM-dd HH:mm:ss} Time zone: GMT Standard Time",
            $"{day.AddHours(2):yyyy-MM-dd HH:mm:ss} Time zone changed.", "");
        var live = Run(Analyzer, "printTimezoneHistory");
        Assert.Equal(0, live.Code);
        Assert.Equal(expected, live.Output);
        Assert.Equal(expected, Run(Analyzer, "printTimezoneHistory", file).Output);
    }
}
