using SyncRescue.Core.Models;
using SyncRescue.Core.Rsync;

namespace SyncRescue.Core.Jobs;

/// <summary>One step of work for the UI to show.</summary>
/// <param name="Phase">running or finished.</param>
/// <param name="JobName">The job being run.</param>
/// <param name="DestinationName">The destination currently being processed.</param>
/// <param name="DestinationIndex">Zero-based position in the job's destination list.</param>
/// <param name="DestinationCount">How many enabled destinations the job has.</param>
/// <param name="Transfer">Live transfer figures while Phase is running.</param>
/// <param name="Result">The outcome once Phase is finished.</param>
public sealed record JobProgress(
    string Phase,
    string JobName,
    string DestinationName,
    int DestinationIndex,
    int DestinationCount,
    RsyncProgress? Transfer,
    RunResult? Result);
