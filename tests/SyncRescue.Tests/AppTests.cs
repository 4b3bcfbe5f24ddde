/*
 * Exercises the app layer without any WinUI type: AppServices loading, saving and running a job
 * end to end, RestoreService.CopyDirectory's skip-or-overwrite counts, and JobRow.Describe's
 * schedule text. Each test owns a TempFolder that Dispose deletes.
 */
using SyncRescue.Core.Models;
using SyncRescue.Services;
using SyncRescue.ViewModels;

namespace SyncRescue.Tests;

/// <summary>The app's services and view models that use no WinUI type.</summary>
public sealed class AppTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task AJobRunThroughTheAppIsRecordedAndSavedAndLoadReadsItBack()
    {
        // On Linux the roaming AppData folder is XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _temp.Combine("appdata"));
        _temp.Write("source/a.txt", "alpha");
        // Load runs after XDG_CONFIG_HOME is set, so the paths it resolves fall under the temp
        // folder, as the Paths.Root assert checks.
        var services = AppServices.Current;
        services.Load();
        Assert.Equal(_temp.Combine("appdata", "SyncRescue"), services.Paths.Root);
        // CanRun is false right after Load on a fresh app data folder.
        Assert.False(services.CanRun);

        var job = new BackupJob
        {
            Name = "Docs",
            SourcePath = _temp.Combine("source"),
            Destinations = [new DestinationSettings { Name = "Disk", Path = _temp.Combine("target"), RetryCount = 0 }],
        };
        services.Jobs.Add(job);
        services.Settings.HistoryRetentionDays = 30;
        // Settings are saved before the run so the later Load can show that SaveSettings stored
        // the retention value.
        services.SaveSettings();

        // The job has one destination, so a single record is expected, and IsRunning is false
        // again once the await completes.
        var record = Assert.Single(await services.RunJobAsync(job, RunTrigger.Schedule, null, default));
        Assert.Equal(RunResult.Success, record.Result);
        Assert.False(services.IsRunning);

        // Loading again reads everything back from disk: the LastStatus and LastRunAt the run set
        // on the destination, and the history entry with its trigger and job name.
        services.Load();
        Assert.Equal(30, services.Settings.HistoryRetentionDays);
        var saved = Assert.Single(services.Jobs).Destinations[0];
        Assert.Equal("success", saved.LastStatus);
        Assert.NotNull(saved.LastRunAt);
        var run = Assert.Single(services.History.List(10));
        Assert.Equal(RunTrigger.Schedule, run.Trigger);
        Assert.Equal("Docs", run.JobName);
    }

    [Fact]
    public void RestoreCopiesAndSkipsOrOverwritesExistingFiles()
    {
        var backup = _temp.Combine("backup");
        _temp.Write("backup/a.txt", "from backup");
        _temp.Write("backup/sub/b.txt", "from backup");
        _temp.Write("restore/a.txt", "kept");
        var target = _temp.Combine("restore");

        // The first copy leaves the existing a.txt alone and counts only sub/b.txt, so it returns
        // 1; with overwrite, the second copies both files and returns 2.
        Assert.Equal(1, RestoreService.CopyDirectory(backup, target, overwrite: false, null));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal("from backup", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));

        Assert.Equal(2, RestoreService.CopyDirectory(backup, target, overwrite: true, null));
        Assert.Equal("from backup", File.ReadAllText(Path.Combine(target, "a.txt")));
    }

    [Fact]
    public void TheScheduleChipDescribesEachKind()
    {
        // Hour 7, minute 5 and Friday are set for every kind, so each assert shows which fields
        // that kind's text uses; the interval shows in minutes for 15 and in hours for 120.
        ScheduleSettings Schedule(ScheduleKind kind, int minutes = 60) =>
            new() { Kind = kind, IntervalMinutes = minutes, Hour = 7, Minute = 5, DayOfWeek = DayOfWeek.Friday };

        Assert.Equal("Manual", JobRow.Describe(Schedule(ScheduleKind.Manual)));
        Assert.Equal("Every 15 min", JobRow.Describe(Schedule(ScheduleKind.Interval, 15)));
        Assert.Equal("Every 2 h", JobRow.Describe(Schedule(ScheduleKind.Interval, 120)));
        Assert.Equal("Daily at 07:05", JobRow.Describe(Schedule(ScheduleKind.DailyAt)));
        Assert.Equal("Fridays at 07:05", JobRow.Describe(Schedule(ScheduleKind.Weekly)));
        Assert.Equal("After startup", JobRow.Describe(Schedule(ScheduleKind.AfterStartup)));
        Assert.Equal("Turbo", JobRow.Describe(Schedule(ScheduleKind.Turbo)));
    }
}
