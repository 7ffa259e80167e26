/*
 * Lays out the state that SsPromoter's checks read: an installed target app folder, SsCmd's
 * registry flags and System log entries for resumes. Most tests then run the program with one job
 * and check its exit code and printed text. The others call EventLogs and MessageDispatcher
 * directly. The Harness base clears these folders and keys around each test.
 */
using System;
using System.IO;
using Microsoft.Win32;
using SsPromoter;
using Xunit;

/// <summary>
/// SsPromoter's jobs and the branches of its Main, run as stubs/run starts the built program, and
/// the rules they rest on.
/// </summary>
public class PromoterTests : Harness
{
    static readonly string Promoter = Exe("SsPromoter.exe");
    /// <summary>
    /// Numbers the System log files 1.log, 2.log and so on. xUnit makes a new instance per test, so
    /// numbering restarts for each test.
    /// </summary>
    int entries;

    /// <summary>
    /// Installs the target app under its full name, Name_Version_Architecture_ResourceId_PublisherId.
    /// </summary>
    static void InstallTargetApp()
    {
        // The family name splits into Name and PublisherId. The folder inserts a version and
        // architecture and leaves ResourceId empty, hence the double underscore.
        string[] family = Constants.VantagePfn.Split('_');
        Directory.CreateDirectory(Path.Combine(WindowsApps, $"{family[0]}_1.0.0.0_x64__{family[1]}"));
    }

    /// <summary>
    /// Starts SsCmd's service with the given flags.
    /// </summary>
    static void Service(int enabled = 0, int enabledByAuto = 0, int lastWakeManual = 0)
    {
        // The int values are stored as DWORDs; with the defaults, all three flags are 0.
        using (var key = Registry.LocalMachine.CreateSubKey(SsCmdKey))
        {
            key.SetValue("Enabled", enabled);
            key.SetValue("EnabledByAuto", enabledByAuto);
            key.SetValue("LastWakeManual", lastWakeManual);
        }
    }

    /// <summary>
    /// Adds an entry to the System log in Mono's local event log form.
    /// </summary>
    void Entry(string source, int id, DateTime time)
    {
        // The prefix increment gives every entry its own file. TimeGenerated is local time to the
        // millisecond.
        File.WriteAllText(Path.Combine(SystemLog, $"{++entries}.log"),
            $"InstanceID: {id}\nEntryType: 4\nSource: {source}\nCategory: 0\nTimeGenerated: {time:yyyyMMddHHmmssfff}\nReplacementStrings: 0\n");
    }

    void ResumesOnDays(int days)
    {
        // Adds one resume at 09:00 on each of the last days, today included; for example, days = 5
        // writes today-4 through today.
        for (int day = days - 1; day >= 0; day--)
        {
            Entry("Microsoft-Windows-Kernel-Power", 507, DateTime.Today.AddDays(-day).AddHours(9));
        }
    }

    [Theory]
    [InlineData(new string[0], 1, "Usage: SsPromoter.exe <promoteenable|promptupdate>")]
    [InlineData(new[] { "promote" }, 1, "Wrong parameter.")]
    public void UsageAndWrongParameter(string[] args, int code, string text)
    {
        InstallTargetApp();
        var run = Run(Promoter, args);
        Assert.Equal(code, run.Code);
        Assert.Contains(text, run.Output);
    }

    [Fact]
    public void PromoteEnableQueuesTheMessageAndTurnsTheFeatureOn()
    {
        InstallTargetApp();
        Service();
        ResumesOnDays(5);

        // Five resume days is enough, whereas the four-day row below stops early. The job is also
        // expected to set Enabled and EnabledByAuto to 1.
        var run = Run(Promoter, "promoteenable");
        Assert.Equal(0, run.Code);
        Assert.Contains($"Message {Constants._ToastMessageEnableGuid} queued for {Constants.VantagePfn}.", run.Output);
        using (var key = Registry.LocalMachine.OpenSubKey(SsCmdKey))
        {
            Assert.Equal(1, key.GetValue("Enabled"));
            Assert.Equal(1, key.GetValue("EnabledByAuto"));
        }
    }

    [Fact]
    public void PromptUpdateQueuesTheMessageAfterAManualWake()
    {
        InstallTargetApp();
        // promptupdate needs both the feature on and a manual last wake; compare the last two rows
        // of the next theory.
        Service(enabled: 1, lastWakeManual: 1);

        var run = Run(Promoter, "promptupdate");
        Assert.Equal(0, run.Code);
        Assert.Contains($"Message {Constants._ToastMessageUpdateGuid} queued for {Constants.VantagePfn}.", run.Output);
    }

    [Theory]
    [InlineData(false, -1, 0, 0, 5, "promoteenable", 0, "Target app for toast message was not found.")]
    [InlineData(true, -1, 0, 0, 5, "promoteenable", 0, "service is not running.")]
    [InlineData(true, 1, 0, 0, 5, "promoteenable", 0, "is already On.")]
    [InlineData(true, 0, 1, 0, 5, "promoteenable", 0, "has been turned on automatically before.")]
    [InlineData(true, 0, 0, 0, 4, "promoteenable", 5, "in the past 7 days: 4")]
    [InlineData(true, 0, 0, 1, 5, "promptupdate", 0, "is NOT turned on.")]
    [InlineData(true, 1, 0, 0, 5, "promptupdate", 0, "The last hibernation wake was initiated by")]
    public void MainStopsEarlyWhereNothingIsToBeDone(bool installed, int enabled, int enabledByAuto, int lastWakeManual, int days, string job, int code, string text)
    {
        if (installed) { InstallTargetApp(); }
        // enabled = -1 leaves SsCmd's key absent, which the second row expects to be reported as
        // the service not running. Only the four-day row exits with a code other than 0.
        if (enabled >= 0) { Service(enabled, enabledByAuto, lastWakeManual); }
        ResumesOnDays(days);

        var run = Run(Promoter, job);
        Assert.Equal(code, run.Code);
        Assert.Contains(text, run.Output);
        // No early stop may queue a message.
        Assert.DoesNotContain("queued", run.Output);
    }

    [Fact]
    public void MissingSsCmdExitsWithSix()
    {
        InstallTargetApp();
        string alone = Path.Combine(Root, "alone");
        Directory.CreateDirectory(alone);
        // The copy sits alone in a folder under Root that the harness never clears, hence the
        // overwrite flag.
        File.Copy(Promoter, Path.Combine(alone, "SsPromoter.exe"), true);

        var run = Run(Path.Combine(alone, "SsPromoter.exe"), "promoteenable");
        Assert.Equal(6, run.Code);
        Assert.Contains("SsCmd.exe was not found", run.Output);
    }

    [Fact]
    public void ResumeDaysAreCountedOnceWithinTheWindow()
    {
        DateTime today = DateTime.Today;
        // The assertions expect only Kernel-Power 507, Power-Troubleshooter 1 and Kernel-General
        // 12 to count; the other source and id pairs must be ignored.
        Entry("Microsoft-Windows-Kernel-Power", 507, today.AddDays(-9));
        Entry("Microsoft-Windows-Kernel-Power", 507, today.AddDays(-8));
        Entry("Microsoft-Windows-Power-Troubleshooter", 1, today.AddDays(-7));
        Entry("Microsoft-Windows-Kernel-General", 12, today.AddDays(-6));
        Entry("Microsoft-Windows-Kernel-General", 12, today.AddDays(-5).AddHours(1));
        Entry("Microsoft-Windows-Kernel-Power", 507, today.AddDays(-5).AddHours(2));
        Entry("Microsoft-Windows-Kernel-Power", 42, today.AddDays(-4));
        Entry("Microsoft-Windows-Kernel-General", 1, today.AddDays(-3));
        Entry("Microsoft-Windows-Power-Troubleshooter", 12, today.AddDays(-2));
        Entry("Microsoft-Windows-Power-Troubleshooter", 1, today.AddHours(1));

        // With a window of 7, the matching dates are today-7, today-6, today-5 (two entries, one
        // date) and today, giving 4, while today-8 and today-9 fall outside. With 5, only today-5
        // and today remain.
        Assert.Equal(4, EventLogs.GetDatesPcInUse(7));
        Assert.Equal(2, EventLogs.GetDatesPcInUse(5));
        Assert.Equal(0, EventLogs.GetDatesPcInUse(-1));
    }

    [Fact]
    public void DispatcherReportsTheBrokersAnswer()
    {
        var dispatcher = new MessageDispatcher();
        // Result blocks until the send finishes, and a null message id is expected to give false.
        Assert.True(dispatcher.SendToastMessageAsync(Constants._ToastMessageEnableGuid, Constants.VantagePfn).Result);
        Assert.False(dispatcher.SendToastMessageAsync(null, Constants.VantagePfn).Result);
    }
}
