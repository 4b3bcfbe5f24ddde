/*
 * Unit checks of the rules jobs depend on: Preflight's source, destination, SSH and Drive checks
 * and their messages, ScheduleCalculator.NextOccurrence for each kind, HistoryStore ordering and
 * persistence under parallel writes, RsyncPath's drive-letter forms, and RsyncRunner's error text
 * when rsync fails or cannot start.
 */
using SyncRescue.Core.Jobs;
using SyncRescue.Core.Models;
using SyncRescue.Core.Rsync;
using SyncRescue.Core.Scheduling;
using SyncRescue.Core.Storage;

namespace SyncRescue.Tests;

/// <summary>The rules the jobs rest on: preflight, schedules, history and rsync failures.</summary>
public sealed class RuleTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void PreflightGivesPlainReasons()
    {
        var source = Directory.CreateDirectory(_temp.Combine("source")).FullName;
        Assert.Contains("missing", Preflight.CheckSource(_temp.Combine("gone")).Error);
        Assert.True(Preflight.CheckSource(source).Ok);

        // A destination under the source is refused on its path alone.
        Assert.Contains("inside the source", Preflight.CheckDestination(Path.Combine(source, "x"), SyncMode.Sync, source).Error);
        // A sibling whose name starts with the source's is outside it.
        var created = _temp.Combine("source2", "new");
        // When it passes, CheckDestination also creates the missing folder, as the next assert
        // shows.
        Assert.True(Preflight.CheckDestination(created, SyncMode.Sync, source).Ok);
        Assert.True(Directory.Exists(created));

        // Each missing SSH field gets its own message, and a key path that does not exist fails
        // even when host, user and remote folder are all set.
        var ssh = new DestinationSettings { Kind = DestinationKind.Ssh, SshHost = "h", SshUser = "u", SshRemotePath = "/r" };
        Assert.True(Preflight.CheckSsh(ssh).Ok);
        Assert.Contains("no host", Preflight.CheckSsh(new DestinationSettings { SshUser = "u", SshRemotePath = "/r" }).Error);
        Assert.Contains("no user", Preflight.CheckSsh(new DestinationSettings { SshHost = "h", SshRemotePath = "/r" }).Error);
        Assert.Contains("no remote folder", Preflight.CheckSsh(new DestinationSettings { SshHost = "h", SshUser = "u" }).Error);
        ssh.SshKeyPath = _temp.Combine("no-key");
        Assert.Contains("key file", Preflight.CheckSsh(ssh).Error);

        // The default Drive destination passes once signed in, but a folder of only whitespace is
        // refused.
        var drive = new DestinationSettings { Kind = DestinationKind.GoogleDrive };
        Assert.Contains("Not signed in", Preflight.CheckGoogleDrive(drive, signedIn: false).Error);
        Assert.True(Preflight.CheckGoogleDrive(drive, signedIn: true).Ok);
        drive.GoogleFolder = " ";
        Assert.Contains("no Drive folder", Preflight.CheckGoogleDrive(drive, signedIn: true).Error);
    }

    [Fact]
    public void ScheduleKindsGiveTheirNextTime()
    {
        // A Wednesday, 10:30 local time.
        var now = new DateTimeOffset(new DateTime(2026, 12, 16, 10, 30, 0));
        // Every call uses a 15 minute interval and the given hour, with the minute left at its
        // default.
        DateTimeOffset? Next(ScheduleKind kind, int hour = 0, DayOfWeek day = DayOfWeek.Monday) =>
            ScheduleCalculator.NextOccurrence(new ScheduleSettings { Kind = kind, IntervalMinutes = 15, Hour = hour, DayOfWeek = day }, now);

        Assert.Null(Next(ScheduleKind.Manual));
        Assert.Null(Next(ScheduleKind.Turbo));
        Assert.Equal(now.AddMinutes(15), Next(ScheduleKind.Interval));
        // At 10:30, 11:00 is still ahead today, but 9:00 has passed, so DailyAt 9 moves to the
        // next day.
        Assert.Equal(new DateTime(2026, 12, 16, 11, 0, 0), Next(ScheduleKind.DailyAt, 11)!.Value.DateTime);
        Assert.Equal(new DateTime(2026, 12, 17, 9, 0, 0), Next(ScheduleKind.DailyAt, 9)!.Value.DateTime);
        // From a Wednesday, Friday at 9:00 is two days on; Wednesday at 9:00 has already passed
        // today, so it moves a full week ahead.
        Assert.Equal(new DateTime(2026, 12, 18, 9, 0, 0), Next(ScheduleKind.Weekly, 9, DayOfWeek.Friday)!.Value.DateTime);
        Assert.Equal(new DateTime(2026, 12, 23, 9, 0, 0), Next(ScheduleKind.Weekly, 9, DayOfWeek.Wednesday)!.Value.DateTime);

        // After startup: one time shortly after the app started, then none.
        var startup = new ScheduleSettings { Kind = ScheduleKind.AfterStartup };
        // The first call gives a time within StartupDelay of now; asking again from that time
        // gives null, so this kind fires once.
        var due = ScheduleCalculator.NextOccurrence(startup, DateTimeOffset.Now);
        Assert.NotNull(due);
        Assert.True(due > DateTimeOffset.Now && due <= DateTimeOffset.Now + ScheduleCalculator.StartupDelay);
        Assert.Null(ScheduleCalculator.NextOccurrence(startup, due!.Value));
    }

    [Fact]
    public void HistoryListsNewestFirstAndSurvivesARestart()
    {
        var file = _temp.Combine("history.json");
        var history = new HistoryStore(file);
        var start = DateTimeOffset.Now;
        // Twenty records with start times a minute apart are added from parallel threads; a fresh
        // store on the same file must list them newest first, job19 leading, and keep all 20.
        Parallel.For(0, 20, index => history.Add(new RunRecord { JobName = "job" + index, StartedAt = start.AddMinutes(index) }));

        var reloaded = new HistoryStore(file).List(3);
        Assert.Equal(["job19", "job18", "job17"], reloaded.Select(run => run.JobName));
        Assert.Equal(20, new HistoryStore(file).List(100).Count);

        // Clear empties the file too, since a new store reading it finds nothing.
        history.Clear();
        Assert.Empty(new HistoryStore(file).List(100));
    }

    [Fact]
    public void DriveLetterPathsTakeTheFlavoursForm()
    {
        // Msys2 turns the drive letter into a root folder of the same lowercase letter, while
        // Cygwin puts it under /cygdrive.
        Assert.Equal("/c/data/docs", RsyncPath.ToRsyncPath(@"C:\data\docs", RsyncFlavour.Msys2));
        Assert.Equal("/cygdrive/c/data/docs", RsyncPath.ToRsyncPath(@"C:\data\docs", RsyncFlavour.Cygwin));
    }

    [Fact]
    public async Task ARunnerFailureSaysWhatHappenedInPlainEnglish()
    {
        var request = new RsyncRequest { SourcePath = _temp.Combine("gone"), DestinationPath = _temp.Combine("target") };
        var lines = new List<string>();

        // Syncing a missing source makes rsync exit with 23, which the runner turns into a plain
        // sentence followed by rsync's own message; each output line also reaches the callback.
        var result = await new RsyncRunner().RunAsync(request, RsyncLocator.Find(new AppSettings())!, null, lines.Add, default);

        Assert.False(result.Success);
        Assert.Equal(23, result.ExitCode);
        Assert.StartsWith("Some files could not be copied (rsync exit code 23).", result.Error);
        Assert.Contains("No such file or directory", result.Error);
        Assert.Contains(lines, line => line.Contains("change_dir"));

        // A path with no program behind it gives a start failure instead of an exit code.
        var missing = await new RsyncRunner().RunAsync(request, _temp.Combine("no-rsync"), null, null, default);
        Assert.StartsWith("rsync could not be started", missing.Error);
    }
}
