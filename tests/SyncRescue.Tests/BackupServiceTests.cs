/*
 * Runs whole jobs through BackupService against local folders with the real rsync. Each test
 * checks the run records, the files that land, the history store and each destination's
 * LastStatus. The constructor builds fresh AppPaths, HistoryStore and BackupService under a
 * TempFolder and writes the two source files, a.txt and sub/b.txt, that every test starts from;
 * Dispose removes it all.
 */
using SyncRescue.Core.Jobs;
using SyncRescue.Core.Models;
using SyncRescue.Core.Storage;

namespace SyncRescue.Tests;

/// <summary>Whole jobs through BackupService with the real rsync.</summary>
public sealed class BackupServiceTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly AppPaths _paths;
    private readonly HistoryStore _history;
    private readonly BackupService _service;
    /// <summary>
    /// Every run in a test shares _settings, so a change such as the cancel test's bandwidth limit
    /// applies to all later runs in that test.
    /// </summary>
    private readonly AppSettings _settings = new();

    public BackupServiceTests()
    {
        _paths = new AppPaths(_temp.Combine("data"));
        _history = new HistoryStore(_paths.HistoryFile);
        _service = new BackupService(_history, _paths);
        _temp.Write("source/a.txt", "alpha");
        _temp.Write("source/sub/b.txt", "bravo");
    }

    public void Dispose() => _temp.Dispose();

    private string Source => _temp.Combine("source");

    /// <summary>
    /// A null mode leaves the job default in force, which DestinationRow shows as the job default;
    /// RetryCount is set to 0 so no retries are configured.
    /// </summary>
    private static DestinationSettings Local(string path, SyncMode? mode = null) =>
        new() { Name = "Disk", Path = path, ModeOverride = mode, RetryCount = 0 };

    private BackupJob Job(params DestinationSettings[] destinations) =>
        new() { Name = "Docs", SourcePath = Source, Destinations = destinations.ToList() };

    private Task<IReadOnlyList<RunRecord>> Run(BackupJob job, CancellationToken token = default) =>
        _service.RunJobAsync(job, _settings, RunTrigger.Manual, null, token);

    [Fact]
    public async Task SyncCopiesThenSendsOnlyWhatChanged()
    {
        var target = _temp.Combine("target");
        var job = Job(Local(target));

        // The first run copies both source files, so FilesTransferred is 2.
        var first = Assert.Single(await Run(job));
        Assert.Equal(RunResult.Success, first.Result);
        Assert.Equal(2, first.FilesTransferred);
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        Assert.Equal("success", job.Destinations[0].LastStatus);

        _temp.Write("source/a.txt", "alpha, changed");
        // Only a.txt changed, so one file is sent and BytesTransferred equals its new length, 14.
        var second = Assert.Single(await Run(job));
        Assert.Equal(1, second.FilesTransferred);
        Assert.Equal("alpha, changed".Length, second.BytesTransferred);
        // Each run adds one history entry, so two runs give 2.
        Assert.Equal(2, _history.List(10).Count);
    }

    [Fact]
    public async Task MirrorRemovesExtrasAndSyncKeepsThem()
    {
        var target = _temp.Combine("target");
        _temp.Write("target/extra.txt", "old");

        // A run with no override leaves the extra file in the target; only the Mirror override
        // deletes it, while the copied source files stay.
        await Run(Job(Local(target)));
        Assert.True(File.Exists(Path.Combine(target, "extra.txt")));

        var record = Assert.Single(await Run(Job(Local(target, SyncMode.Mirror))));
        Assert.Equal(RunResult.Success, record.Result);
        Assert.False(File.Exists(Path.Combine(target, "extra.txt")));
        Assert.True(File.Exists(Path.Combine(target, "a.txt")));
    }

    [Fact]
    public async Task VersionedMakesSnapshotsLinksUnchangedFilesAndPrunes()
    {
        var target = _temp.Combine("target");
        // A snapshot folder with an old timestamp name is planted first, and the Versioned run is
        // expected to prune it.
        var old = Directory.CreateDirectory(Path.Combine(target, "2000-01-01_00-00-00")).FullName;
        var job = Job(Local(target, SyncMode.Versioned));

        Assert.Equal(RunResult.Success, Assert.Single(await Run(job)).Result);
        // Snapshots.Latest gives the newest snapshot folder; after the second run it differs from
        // the first, and the first snapshot keeps the old a.txt.
        var firstSnapshot = Snapshots.Latest(target)!;
        Assert.False(Directory.Exists(old));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(firstSnapshot, "a.txt")));

        _temp.Write("source/a.txt", "alpha 2");
        Assert.Equal(RunResult.Success, Assert.Single(await Run(job)).Result);
        var secondSnapshot = Snapshots.Latest(target)!;
        Assert.NotEqual(firstSnapshot, secondSnapshot);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(firstSnapshot, "a.txt")));
        Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(secondSnapshot, "a.txt")));

        // A hard link is one file under two names: writing through one shows in the other.
        File.WriteAllText(Path.Combine(firstSnapshot, "sub", "b.txt"), "linked");
        Assert.Equal("linked", File.ReadAllText(Path.Combine(secondSnapshot, "sub", "b.txt")));
    }

    [Fact]
    public async Task ExcludesAreHonoured()
    {
        _temp.Write("source/cache/big.tmp", "x");
        _temp.Write("source/notes.tmp", "x");
        var target = _temp.Combine("target");
        var job = Job(Local(target));
        // One pattern excludes by file name and one by folder, with a trailing slash; notes.tmp
        // and the whole cache folder must stay out of the target.
        job.Excludes = ["*.tmp", "cache/"];

        await Run(job);

        Assert.True(File.Exists(Path.Combine(target, "a.txt")));
        Assert.False(File.Exists(Path.Combine(target, "notes.tmp")));
        Assert.False(Directory.Exists(Path.Combine(target, "cache")));
    }

    [Fact]
    public async Task OneFailingDestinationDoesNotStopTheNext()
    {
        // A destination inside the source fails its check, yet the good destination after it still
        // runs, so two records and two history entries come back.
        var insideSource = Local(Path.Combine(Source, "backup"));
        insideSource.Name = "Inside";
        var good = Local(_temp.Combine("target"));
        var records = await Run(Job(insideSource, good));

        Assert.Equal(2, records.Count);
        Assert.Equal(RunResult.Failed, records[0].Result);
        Assert.Contains("inside the source", records[0].Error);
        // The failure reason is also written to the run's log file that the record points to.
        Assert.Contains("inside the source", File.ReadAllText(records[0].LogPath!));
        Assert.Equal("failed", insideSource.LastStatus);
        Assert.Equal(RunResult.Success, records[1].Result);
        Assert.Equal(2, _history.List(10).Count);
    }

    [Fact]
    public async Task AMissingSourceRecordsOneFailedRun()
    {
        // With the source missing the run stops before any destination, so two destinations still
        // give a single failed record.
        var job = Job(Local(_temp.Combine("target")), Local(_temp.Combine("second")));
        job.SourcePath = _temp.Combine("gone");

        var record = Assert.Single(await Run(job));
        Assert.Equal(RunResult.Failed, record.Result);
        Assert.Contains("missing", record.Error);
    }

    [Fact]
    public async Task ACancelDuringTheTransferIsRecordedAsCancelled()
    {
        // 4,000,000 bytes at BandwidthLimitKbps 100 take well over 2 seconds whether read as
        // kilobits or kilobytes per second (about 320 or 40 seconds), so the token cancels
        // mid-transfer.
        File.WriteAllBytes(_temp.Combine("source", "big.bin"), new byte[4_000_000]);
        _settings.BandwidthLimitKbps = 100;
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));

        var record = Assert.Single(await Run(Job(Local(_temp.Combine("target"))), cancel.Token));

        Assert.Equal(RunResult.Cancelled, record.Result);
        // The cancellation is stored in history too, not only returned.
        Assert.Equal(RunResult.Cancelled, _history.List(1)[0].Result);
    }
}
