/*
 * Runs a backup job against each of its enabled destinations in list order, producing one
 * RunRecord per destination and adding each to the history store as soon as it is built.
 * RunJobAsync resolves rsync and ssh once and checks the source once. Then, for each destination,
 * it opens a per-run log file, preflights it, and either syncs through the Google Drive engine or
 * builds an RsyncRequest and drives RsyncRunner, retrying failed attempts. Both paths end in the
 * local RecordOutcome function, which writes the record, updates the destination's last-status
 * fields, logs the result and reports a finished progress step. A cancelled outcome stops the
 * loop; a failed one moves on to the next destination.
 */
using SyncRescue.Core.Google;
using SyncRescue.Core.Models;
using SyncRescue.Core.Rsync;
using SyncRescue.Core.Storage;

namespace SyncRescue.Core.Jobs;

/// <summary>
/// Sequences every enabled destination of a job through the rsync runner or Google Drive.
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// Receives every record as soon as it is built, so history fills in even if a later
    /// destination throws.
    /// </summary>
    private readonly HistoryStore _history;
    private readonly AppPaths _paths;
    /// <summary>
    /// Optional; when null, Google Drive destinations that pass preflight are recorded as failed
    /// instead of synced.
    /// </summary>
    private readonly GoogleDriveEngine? _drive;

    /// <summary>
    /// Asked afresh at preflight for each Google Drive destination; the default always answers
    /// false, so without a callback those destinations are preflighted as not signed in.
    /// </summary>
    private readonly Func<bool> _googleSignedIn;

    public BackupService(HistoryStore history, AppPaths paths, GoogleDriveEngine? drive = null,
        Func<bool>? googleSignedIn = null)
    {
        _history = history;
        _paths = paths;
        _drive = drive;
        _googleSignedIn = googleSignedIn ?? (() => false);
    }

    /// <summary>
    /// Runs one job through every enabled destination, one after the other. A failure on one
    /// destination does not stop the next; each gets its own run record.
    /// </summary>
    public async Task<IReadOnlyList<RunRecord>> RunJobAsync(
        BackupJob job,
        AppSettings settings,
        RunTrigger trigger = RunTrigger.Manual,
        IProgress<JobProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var results = new List<RunRecord>();
        // Disabled destinations are dropped here, so the progress index and count below refer to
        // this filtered list, not to job.Destinations.
        var destinations = job.Destinations.Where(destination => destination.Enabled).ToList();
        if (destinations.Count == 0)
        {
            // Thrown before any record or log is written, so an empty job leaves no history.
            throw new InvalidOperationException("This job has no enabled destinations.");
        }

        // Resolved once per job. A missing rsync throws even when every enabled destination is
        // Google Drive.
        var rsyncPath = RsyncLocator.Find(settings)
            ?? throw new InvalidOperationException(
                "rsync.exe was not found. Install cwRsync, or set the rsync path in Settings.");
        // The detected flavour decides how ToRsyncPath rewrites the source, the local target and
        // the link-dest below.
        var flavour = RsyncPath.Detect(rsyncPath);
        // Falls back to the bare name ssh.exe when no ssh is located.
        var sshPath = RsyncLocator.FindSsh(settings) ?? "ssh.exe";

        // Check the source once. If it is missing there is no point preflighting every
        // destination, and a single failed run is recorded.
        var sourceCheck = Preflight.CheckSource(job.SourcePath);
        if (!sourceCheck.Ok)
        {
            // This record is attributed to the first enabled destination and has zero figures and
            // no log path. No destination's last-status fields change and no progress is reported.
            var blocked = BuildRecord(job, destinations[0], job.Mode, trigger, DateTimeOffset.Now,
                DateTimeOffset.Now, RunResult.Failed, 0, 0, sourceCheck.Error, null);
            _history.Add(blocked);
            return new[] { blocked };
        }

        for (var index = 0; index < destinations.Count; index++)
        {
            // Checked only between destinations; a cancel seen here throws out of the method, so
            // the remaining destinations get no records and UpdatedAt is not set.
            cancellationToken.ThrowIfCancellationRequested();
            var destination = destinations[index];
            // A per-destination override wins over the job mode; this mode is what the preflight,
            // the rsync request and the record all use.
            var mode = destination.ModeOverride ?? job.Mode;
            var started = DateTimeOffset.Now;
            var logPath = BuildLogPath(job, destination);
            // Called for every destination before the log file is opened; it does nothing when the
            // folder already exists.
            Directory.CreateDirectory(_paths.LogsDirectory);

            // AutoFlush pushes each line to disk as it is written. await using closes the file
            // when this iteration ends, whether by continue, break or exception.
            await using var log = new StreamWriter(logPath, append: false, System.Text.Encoding.UTF8) { AutoFlush = true };
            log.WriteLine($"SyncRescue {started:O}");
            log.WriteLine("Job: " + job.Name);
            log.WriteLine("Source: " + job.SourcePath);
            log.WriteLine("Destination: " + destination.DisplayTarget);
            log.WriteLine($"Mode: {mode}");
            log.WriteLine();

            // Destination preflight.
            var destinationCheck = destination.Kind == DestinationKind.Ssh
                ? Preflight.CheckSsh(destination)
                : destination.Kind == DestinationKind.GoogleDrive
                    ? Preflight.CheckGoogleDrive(destination, _googleSignedIn())
                    : Preflight.CheckDestination(destination.Path, mode, job.SourcePath);
            // A failed preflight writes its record directly rather than through RecordOutcome, so
            // the log gets no Result line and the loop always continues.
            if (!destinationCheck.Ok)
            {
                log.WriteLine("Preflight failed: " + destinationCheck.Error);
                var failed = BuildRecord(job, destination, mode, trigger, started, DateTimeOffset.Now,
                    RunResult.Failed, 0, 0, destinationCheck.Error, logPath);
                _history.Add(failed);
                results.Add(failed);
                destination.LastStatus = "failed";
                destination.LastRunAt = DateTimeOffset.Now;
                destination.LastError = destinationCheck.Error;
                progress?.Report(new JobProgress("finished", job.Name, destination.Name,
                    index, destinations.Count, null, RunResult.Failed));
                continue;
            }

            if (destination.Kind == DestinationKind.GoogleDrive)
            {
                if (_drive is null)
                {
                    if (RecordOutcome(RunResult.Failed, 0, 0,
                        "Google Drive is not available in this build.")) break;
                    continue;
                }

                // Sync the source folder into the Drive destination folder, retrying on failure.
                var driveAttempts = Math.Max(0, destination.RetryCount) + 1;
                DriveSyncResult? drive = null;
                // RetryCount is floored at zero and one is added: a RetryCount of 2 gives three
                // attempts, and a negative value gives one.
                for (var attempt = 1; attempt <= driveAttempts; attempt++)
                {
                    progress?.Report(new JobProgress("running", job.Name, destination.Name,
                        index, destinations.Count, null, null));

                    drive = await _drive.SyncAsync(
                        job.SourcePath,
                        destination.GoogleFolder,
                        mode,
                        job.Excludes,
                        new Progress<DriveProgress>(update =>
                        {
                            // Integer percent capped at 100: 250 of 1000 bytes gives 25. A total
                            // of zero reports 0 rather than dividing by zero.
                            var percent = update.BytesTotal > 0
                                ? (int)Math.Min(100, update.BytesDone * 100 / update.BytesTotal)
                                : 0;
                            // Drive figures are repacked as RsyncProgress so the UI sees one
                            // shape; the third field is passed as 0 and the last as null.
                            progress?.Report(new JobProgress("running", job.Name, destination.Name,
                                index, destinations.Count,
                                new RsyncProgress(update.BytesDone, percent, 0, null), null));
                        }),
                        line => log.WriteLine(line),
                        cancellationToken).ConfigureAwait(false);

                    // A clean result or a cancellation ends the retries; only an error without
                    // cancellation goes around again.
                    if (drive.Error is null || drive.Cancelled)
                    {
                        break;
                    }
                    if (attempt < driveAttempts)
                    {
                        log.WriteLine($"Attempt {attempt} failed: {drive.Error}. " +
                            $"Retrying in {destination.RetryDelaySeconds}s.");
                        // The wait is at least one second even when RetryDelaySeconds is 0 or
                        // negative, though the log line shows the configured value. Cancelling
                        // during the wait throws.
                        await Task.Delay(
                            TimeSpan.FromSeconds(Math.Max(1, destination.RetryDelaySeconds)),
                            cancellationToken).ConfigureAwait(false);
                    }
                }

                // Keeps the summary line and the record below from reading a null result.
                drive ??= new DriveSyncResult(0, 0, 0, 0, false, "Not started.");
                log.WriteLine($"Uploaded {drive.FilesUploaded}, skipped {drive.FilesSkipped}, " +
                    $"deleted {drive.FilesDeleted}.");
                // Cancelled takes precedence over Error when both are set.
                if (RecordOutcome(
                    drive.Cancelled ? RunResult.Cancelled
                        : drive.Error is null ? RunResult.Success : RunResult.Failed,
                    drive.BytesUploaded, drive.FilesUploaded, drive.Error)) break;
                continue;
            }

            // Only Local and Ssh destinations reach here, so this rejects versioned SSH runs
            // before any snapshot folder is made.
            if (mode == SyncMode.Versioned && destination.Kind != DestinationKind.Local)
            {
                log.WriteLine("Versioned mode needs a local or network folder destination.");
                if (RecordOutcome(RunResult.Failed, 0, 0,
                    "Versioned mode needs a local or network folder destination.")) break;
                continue;
            }

            // Versioned mode: write into a fresh timestamped folder, linking unchanged files.
            var transferDestination = destination.Path;
            var linkDest = string.Empty;
            if (mode == SyncMode.Versioned)
            {
                // The latest snapshot is read before the new one is created, so link-dest names
                // the previous run's folder. On a first run it stays empty.
                var previous = Snapshots.Latest(destination.Path);
                transferDestination = Snapshots.Create(destination.Path, DateTimeOffset.Now);
                if (previous is not null)
                {
                    linkDest = RsyncPath.ToRsyncPath(previous, flavour);
                }
                log.WriteLine("Snapshot: " + transferDestination);
            }

            // For SSH the destination path is left empty and the target travels in the Ssh fields.
            // For Local it is the new snapshot folder in versioned mode, otherwise
            // destination.Path.
            var request = new RsyncRequest
            {
                SourcePath = RsyncPath.ToRsyncPath(job.SourcePath, flavour),
                DestinationPath = destination.Kind == DestinationKind.Local
                    ? RsyncPath.ToRsyncPath(transferDestination, flavour)
                    : string.Empty,
                LinkDest = linkDest,
                Mode = mode,
                Excludes = job.Excludes,
                BandwidthLimitKbps = settings.BandwidthLimitKbps,
                Ssh = destination.Kind == DestinationKind.Ssh,
                SshUser = destination.SshUser,
                SshHost = destination.SshHost,
                SshPort = destination.SshPort,
                SshKeyPath = destination.SshKeyPath,
                SshRemotePath = destination.SshRemotePath,
                SshExecutable = sshPath
            };

            // Logs the argument list that RsyncArguments builds from this request.
            log.WriteLine("rsync " + string.Join(' ', RsyncArguments.Build(request)));
            log.WriteLine();

            var runner = new RsyncRunner();
            // Placeholder with exit code -1; attempts is at least one, so it is always replaced
            // before it is read.
            var runResult = new RsyncRunResult(-1, false, new RsyncStats(0, 0), "Not started", Array.Empty<string>());
            var attempts = Math.Max(0, destination.RetryCount) + 1;
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                // Mark the destination as running again for the new attempt.
                progress?.Report(new JobProgress("running", job.Name, destination.Name,
                    index, destinations.Count, null, null));

                runResult = await runner.RunAsync(
                    request,
                    rsyncPath,
                    new Progress<RsyncProgress>(transfer =>
                    {
                        progress?.Report(new JobProgress("running", job.Name, destination.Name,
                            index, destinations.Count, transfer, null));
                    }),
                    line => log.WriteLine(line),
                    cancellationToken).ConfigureAwait(false);

                if (runResult.Success || runResult.Cancelled)
                {
                    break;
                }
                // No delay follows the final attempt, so the last failure is recorded at once.
                if (attempt < attempts)
                {
                    log.WriteLine($"Attempt {attempt} failed. Retrying in {destination.RetryDelaySeconds}s.");
                    await Task.Delay(
                        TimeSpan.FromSeconds(Math.Max(1, destination.RetryDelaySeconds)),
                        cancellationToken).ConfigureAwait(false);
                }
            }

            // Cancelled outranks Success, so a run reporting both is recorded as cancelled.
            var result = runResult.Cancelled
                ? RunResult.Cancelled
                : runResult.Success ? RunResult.Success : RunResult.Failed;

            // Old snapshots are pruned only after a successful versioned run, passing
            // HistoryRetentionDays and the current time.
            if (result == RunResult.Success && mode == SyncMode.Versioned)
            {
                foreach (var pruned in Snapshots.Prune(
                    destination.Path, settings.HistoryRetentionDays, DateTimeOffset.Now))
                {
                    log.WriteLine("Pruned snapshot: " + pruned);
                }
            }

            if (RecordOutcome(result, runResult.Stats.BytesTransferred,
                runResult.Stats.FilesTransferred, runResult.Error)) break;

            // Writes a run record for one destination and reports it finished; true when it was
            // cancelled, which ends the job.
            bool RecordOutcome(RunResult outcome, long bytes, int files, string? error)
            {
                // EndedAt is stamped here and LastRunAt reuses it, so the two agree.
                var record = BuildRecord(job, destination, mode, trigger, started, DateTimeOffset.Now,
                    outcome, bytes, files, error, logPath);
                _history.Add(record);
                results.Add(record);
                destination.LastStatus = outcome switch
                {
                    RunResult.Success => "success",
                    RunResult.Cancelled => "cancelled",
                    _ => "failed"
                };
                destination.LastRunAt = record.EndedAt;
                // A success clears LastError; failed and cancelled outcomes store the error passed
                // in, which may be null.
                destination.LastError = outcome == RunResult.Success ? null : error;

                log.WriteLine();
                log.WriteLine($"Result: {outcome}. {record.FilesTransferred} files, {record.BytesTransferred} bytes.");
                progress?.Report(new JobProgress("finished", job.Name, destination.Name,
                    index, destinations.Count, null, outcome));
                // Only a cancelled outcome returns true, which makes every caller break out of the
                // destination loop.
                return outcome == RunResult.Cancelled;
            }
        }

        // Reached after a normal finish and after a cancellation breaks the loop. It is not
        // reached on the early source-failure return or when an exception propagates.
        job.UpdatedAt = DateTimeOffset.UtcNow;
        return results;
    }

    private static RunRecord BuildRecord(BackupJob job, DestinationSettings destination,
        SyncMode mode, RunTrigger trigger, DateTimeOffset started, DateTimeOffset ended,
        RunResult result, long bytes, int files, string? error, string? logPath)
    {
        // Plain field mapping; logPath is null only for the source-check failure record.
        return new RunRecord
        {
            JobId = job.Id,
            JobName = job.Name,
            DestinationId = destination.Id,
            DestinationName = destination.Name,
            Mode = mode,
            Trigger = trigger,
            Result = result,
            StartedAt = started,
            EndedAt = ended,
            BytesTransferred = bytes,
            FilesTransferred = files,
            Error = error,
            LogPath = logPath
        };
    }

    private string BuildLogPath(BackupJob job, DestinationSettings destination)
    {
        // The timestamp has one-second resolution and sorts chronologically within the same job
        // and destination prefix.
        var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        // For example, job "Photos/Raw" and destination "NAS" give "Photos-Raw-NAS-" followed by
        // the timestamp and ".log", because '/' is an invalid file-name character.
        var name = $"{Sanitise(job.Name)}-{Sanitise(destination.Name)}-{timestamp}.log";
        return Path.Combine(_paths.LogsDirectory, name);
    }

    private static string Sanitise(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(value.Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        // An empty or whitespace-only result becomes "run"; otherwise surrounding spaces are
        // trimmed. A name made only of invalid characters becomes dashes, not "run".
        return string.IsNullOrWhiteSpace(clean) ? "run" : clean.Trim();
    }
}
