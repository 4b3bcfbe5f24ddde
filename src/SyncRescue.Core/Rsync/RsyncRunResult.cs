namespace SyncRescue.Core.Rsync;

/// <summary>Outcome of a single rsync invocation.</summary>
public sealed record RsyncRunResult(
    int ExitCode,
    bool Cancelled,
    RsyncStats Stats,
    string? Error,
    IReadOnlyList<string> OutputLines)
{
    /// <summary>
    /// A cancelled run never counts as a success, even with exit code 0.
    /// </summary>
    public bool Success => !Cancelled && ExitCode == 0;
}
