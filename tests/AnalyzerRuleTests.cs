/*
 * Calls TimeTools, the presence and auto-wake classes, the trace enumeration, the cleanup and the
 * event reporter directly in the test process, with intervals given in hours from Sunday 00:00.
 * Most tests compare the results as "start-end" strings of TotalHours, so fractional hours such as
 * 8.5 or -0.75 show the exact minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AutonomicMgr;
using Xunit;

/// <summary>
/// The rules that UserPresenceAnalyzer's commands rest on, called in this process.
/// </summary>
public class AnalyzerRuleTests : Harness
{
    static SimpleInterval Span(double fromHours, double toHours)
    {
        return new SimpleInterval { Start = TimeSpan.FromHours(fromHours), End = TimeSpan.FromHours(toHours) };
    }

    static IEnumerable<string> Hours(IEnumerable<SimpleInterval> intervals)
    {
        // For example, Span(8.5, 18.25) is written as "8.5-18.25".
        return intervals.Select(i => $"{i.Start.TotalHours}-{i.End.TotalHours}");
    }

    [Fact]
    public void OffsetsCountFromSundayMidnight()
    {
        // 2026-12-13 is a Sunday, so its base is itself; Wednesday 16 Dec at 10:30 is 3 days 10:30
        // in, and Saturday 23:59 is the last minute of the week.
        Assert.Equal(new DateTime(2026, 12, 13), TimeTools.GetBaseTime(new DateTime(2026, 12, 13, 0, 0, 0)));
        Assert.Equal(new TimeSpan(3, 10, 30, 0), new DateTime(2026, 12, 16, 10, 30, 0).GetOffset());
        Assert.Equal(new TimeSpan(6, 23, 59, 0), new DateTime(2026, 12, 19, 23, 59, 0).GetOffset());
    }

    [Fact]
    public void GroupingMergesTouchingIntervalsOnly()
    {
        var intervals = new[] { Span(5, 6), Span(2, 3), Span(1, 2) };
        // Sorted, 1-2 and 2-3 touch (2 ≤ 2) and merge into 1-3, while 5-6 stays apart.
        Assert.Equal(new[] { "1-3", "5-6" }, Hours(TimeTools.GroupExtendedIntervals(intervals)));
        // The input is left unchanged, because JoinAhs stretches its own copies and not the
        // intervals passed in.
        Assert.Equal("2-3", Hours(intervals).ElementAt(1));
    }

    [Fact]
    public void GroupsMeetingAtTheWeeksEdgeAreConnectedInBothLists()
    {
        var frequent = new List<SimpleInterval> { Span(0, 2), Span(24, 25), Span(164, 168) };
        var occasional = new List<SimpleInterval> { Span(0, 1), Span(144, 168) };
        var whole = new List<SimpleInterval> { Span(0, 168) };

        // Frequent 164-168 absorbs 0-2, becoming 164-170 (168 + 2), and 0-2 is removed.
        Assert.Equal(new[] { "24-25", "164-170" }, Hours(TimeTools.ConnectAdjacentAhs(frequent, occasional)));
        // Occasional 144-168 absorbs 0-1, becoming 144-169.
        Assert.Equal(new[] { "144-169" }, Hours(occasional));
        // A single group that both starts at 0 and ends at 168 is both last and first, so it is
        // left alone.
        Assert.Equal(new[] { "0-168" }, Hours(TimeTools.ConnectAdjacentAhs(whole, new List<SimpleInterval>())));
    }

    [Fact]
    public void MarginsExpandOnlyIntoTouchingOccasionalGroups()
    {
        var occasional = new List<SimpleInterval> { Span(8.5, 9), Span(18, 20), Span(167, 168) };
        var ahs = new List<SimpleInterval> { Span(9, 18), Span(33, 42), Span(0, 2) };

        // With 45 minutes: 9-18 meets 8.5-9, whose 0.5 h room caps it at 8.5; 33-42 has no
        // occasional group ending at 33; and 0-2 meets 167-168 across the week edge (168 mod 168 =
        // 0), whose 1 h room allows the full 0.75 h, giving -0.75.
        var pre = TimeTools.ExpandAhsWithMargin(ahs, occasional, 45, true);
        Assert.Equal(new[] { "8.5-18", "33-42", "-0.75-2" }, Hours(pre));
        // With 15 minutes after the end: 8.5-18 meets 18-20, with room 2 h, so only 0.25 h is
        // added; no group starts at 2 or 42.
        Assert.Equal(new[] { "8.5-18.25", "33-42", "-0.75-2" }, Hours(TimeTools.ExpandAhsWithMargin(pre, occasional, 15, false)));
    }

    [Fact]
    public void ActiveHoursAreJoinedAndShiftedIntoTheWeek()
    {
        var joined = TimeTools.JoinAhs(new[] { Span(7, 8), Span(2, 4), Span(1, 3), Span(4, 5), Span(168.5, 169) });
        // 1-3 and 2-4 overlap into 1-4, and 4-5 touches it, giving 1-5. 168.5 is not wrapped,
        // because joining does no week arithmetic.
        Assert.Equal(new[] { "1-5", "7-8", "168.5-169" }, Hours(joined));
        // -0.75 taken modulo 168 is 167.25, so that span moves a week later to 167.25-170, and
        // 168.5-169 moves back to 0.5-1; the results are then sorted by start.
        Assert.Equal(new[] { "0.5-1", "1-5", "167.25-170" }, Hours(TimeTools.TakeCurrentWeekAhs(new[] { Span(1, 5), Span(-0.75, 2), Span(168.5, 169) })));
    }

    public static IEnumerable<object[]> BrokenWeeks()
    {
        // The raw tuples count in microseconds with inclusive ends (a quarter hour is 900 × 10^6
        // below), so this is the week's last microsecond.
        const long end = 604799999999;
        // The first case has a confidence over 100, the second starts after 0, the third stops one
        // short of the end, and the last leaves a gap at 11.
        yield return new object[] { new[] { (0L, end, 101) } };
        yield return new object[] { new[] { (1L, end, 100) } };
        yield return new object[] { new[] { (0L, end - 1, 100) } };
        yield return new object[] { new[] { (0L, 10L, 100), (11L, 11L, 50), (12L, end, 100) } };
        yield return new object[] { new[] { (0L, 10L, 100), (12L, end, 100) } };
    }

    [Theory]
    [MemberData(nameof(BrokenWeeks))]
    public void RawIntervalsMustTileTheWeek((long, long, int)[] raw)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Presence(raw));
    }

    [Fact]
    public void DataIsSufficientFromTwoHoursAtFiftyOrBelow()
    {
        const long quarter = 900L * 1000000;
        // All 100 has no interval below 100 and is not sufficient, and GenerateXml then writes no
        // file.
        var allAway = Presence(Week((0, 168, 100)));
        Assert.False(allAway.HasNon100Interval);
        Assert.False(allAway.IsPresenceDataSufficient);
        allAway.GenerateXml();
        Assert.False(File.Exists(Path.Combine(DataFolder, Constants.PresenceInfoXml)));

        // All 75 has intervals below 100 but none at 50 or below, so it is still not sufficient.
        var occasionalOnly = Presence(Week((0, 168, 75)));
        Assert.True(occasionalOnly.HasNon100Interval);
        Assert.False(occasionalOnly.IsPresenceDataSufficient);

        // Seven quarters at 50 is 1 h 45, short of two hours.
        var shortOfTwoHours = new[] { (0L, 7 * quarter - 1, 50), (7 * quarter, 604799999999, 100) };
        Assert.False(Presence(shortOfTwoHours).IsPresenceDataSufficient);
        // Four quarters at 50 plus four at 0 make exactly two hours at 50 or below.
        var twoHours = new[] { (0L, 4 * quarter - 1, 50), (4 * quarter, 8 * quarter - 1, 0), (8 * quarter, 604799999999, 100) };
        Assert.True(Presence(twoHours).IsPresenceDataSufficient);
    }

    [Fact]
    public void OnlyRecentWakesThatAffectPresenceRaiseTheirSlot()
    {
        DateTime week = TimeTools.GetBaseTime(DateTime.Today).AddDays(-7);
        // Last Monday and Thursday at 10:05 affect presence, and so does Thursday at 10:10; the
        // Tuesday wake does not affect presence, and the one 32 days before last Sunday (a
        // Wednesday) is too old.
        SaveAutoWakes(
            Wake(week.AddDays(1).AddHours(10).AddMinutes(5), true),
            Wake(week.AddDays(2).AddHours(10).AddMinutes(5), false),
            Wake(week.AddDays(-32).AddHours(10).AddMinutes(5), true),
            Wake(week.AddDays(4).AddHours(10).AddMinutes(5), true),
            Wake(week.AddDays(4).AddHours(10).AddMinutes(10), true));
        var presence = Presence(Week());

        presence.ApplyAdjustmentByAutoWake();

        DateTime thisWeek = TimeTools.GetBaseTime(DateTime.Now);
        // Confidence is looked up by week offset, so this week's times stand for last week's
        // slots.
        int Confidence(double hours) => presence.GetConfidence(thisWeek.AddHours(hours));
        // Only the slot holding Monday 10:05 is raised (at 10:06); 09:54 and 10:18 keep the base
        // 25.
        Assert.Equal(new[] { 25, 50, 25 }, new[] { 33.9, 34.1, 34.3 }.Select(Confidence));
        // Tuesday and the old Wednesday keep 25, while both Thursday wakes fall into the 10:06
        // slot and add 25 each, giving 75.
        Assert.Equal(new[] { 25, 25, 75 }, new[] { 58.1, 82.1, 106.1 }.Select(Confidence));
    }

    [Fact]
    public void AutoWakesAreJudgedAgainstTheTracesAroundThem()
    {
        DateTime day = DateTime.Today;
        DateTime affectedByDrop = day.AddDays(-19).AddHours(12), affectedToZero = day.AddDays(-13).AddHours(12);
        DateTime unaffected = day.AddDays(-13).AddHours(15), pending = day.AddDays(-4).AddHours(12);
        int Hour(DateTime t) => (int)t.GetOffset().TotalHours;
        (int, int, int) At(DateTime t, int confidence) => (Hour(t), Hour(t) + 1, confidence);
        WriteTrace(DataFolder, Away, day.AddDays(-22).AddHours(9), At(affectedByDrop, 100));
        // Across affectedByDrop, the confidence falls from 100 in the trace before to 75 after;
        // affectedToZero reads 0 on both sides; unaffected reads 75 on both sides.
        WriteTrace(DataFolder, Away, day.AddDays(-16).AddHours(9), At(affectedByDrop, 75), At(affectedToZero, 0), At(unaffected, 75));
        WriteTrace(DataFolder, Away, day.AddDays(-10).AddHours(9), At(affectedToZero, 0), At(unaffected, 75));
        WriteTrace(DataFolder, Away, day.AddDays(-1).AddHours(9));
        WriteAutoWakeLog(affectedByDrop, affectedToZero, unaffected, pending, day.AddDays(-80));
        SaveAutoWakes(
            Wake(day.AddDays(-100), true),
            Wake(day.AddDays(-40), false, false),
            Wake(day.AddDays(-79), true));

        AutoWakeXml.BuildAndSave();

        var saved = AutoWakeXml.ReadFromXml().Select(a => (a.EventTime.LocalDateTime, a.AffectsPresence, a.HasConfirmed));
        // The old saved wake at -79 days is kept, the saved -100 and -40 wakes and the logged -80
        // wake are absent, and the wake four days ago stays unconfirmed.
        Assert.Equal(new[]
        {
            (day.AddDays(-79), true, true),
            (affectedByDrop, true, true),
            (affectedToZero, true, true),
            (unaffected, false, true),
            (pending, false, false)
        }, saved);
    }

    [Fact]
    public void OnlyEachDaysLastTraceIsTaken()
    {
        DateTime day = DateTime.Today.AddDays(-3);
        // The traces are written out of time order; of the two on the same day only the 20:00 one
        // is taken, and the next day's trace is listed after it.
        WriteTrace(SleepStudy, UserTrace, day.AddHours(20));
        WriteTrace(SleepStudy, UserTrace, day.AddHours(8));
        WriteTrace(SleepStudy, UserTrace, day.AddDays(1).AddHours(9));

        Assert.Equal(new[] { TraceName(day.AddHours(20), UserTrace, "etl"), TraceName(day.AddDays(1).AddHours(9), UserTrace, "etl") },
                     EtlConverter.EnumerateEtlsPerDate().Select(f => f.Name));
    }

    [Fact]
    public void CleanupDeletesAwayIntervalsPastTheRetention()
    {
        WriteTrace(DataFolder, Away, DateTime.Now.AddDays(-91));
        string kept = WriteTrace(DataFolder, Away, DateTime.Now.AddDays(-89));
        File.WriteAllText(Path.Combine(DataFolder, "AwayIntervals-old.xml"), "");

        // The cleanup method is private, so it is called through reflection with a retention of 90
        // days.
        typeof(Constants).Assembly.GetType("AutonomicMgr.Program")
            .GetMethod("CleanupAwayIntervalsXml", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { 90 });

        // The 91-day trace is deleted, the 89-day one is kept, and a file whose name holds no date
        // is left alone.
        Assert.Equal(new[] { Path.GetFileName(kept), "AwayIntervals-old.xml" }, Directory.GetFiles(DataFolder).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void EventsAreFoundByIdAndByMessage()
    {
        DateTime time = DateTime.Now.AddDays(-1);
        string file = Path.Combine(Root, "events.xml");
        File.WriteAllText(file, EventXml(
            $"EventLog|6013|{time:o}|Uptime.|Zone=0 UTC",
            $"EventLog|6005|{time:o}|Started.",
            $"EventLog|6013|{time:o}|Uptime.|Zone=0 UTC",
            $"Evritra-Power-SmartStandby|1|{time:o}|Prefix: {AutoWakeMessage}",
            $"Evritra-Power-SmartStandby|1|{time:o}|Another wake."));

        // The 6005 event is skipped, and both 6013 events are returned in file order.
        Assert.Equal(new[] { 6013, 6013 }, new SystemEventReporter(1, SystemEventReporter.EventLog_src, file).FindEvents(SystemEventReporter.UptimeId).Select(e => e.Id));
        // Matching by message finds the wake text even after a prefix, and skips the other message
        // from the same provider.
        Assert.Single(new SystemEventReporter(1, "Evritra-Power-SmartStandby", file).FindEvents(AutoWakeMessage));
    }
}
