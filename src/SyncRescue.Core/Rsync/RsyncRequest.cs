/*
 * Holds each value RsyncArguments.Build reads for one rsync command line, as an immutable record
 * with defaults.
 */
using SyncRescue.Core.Models;

namespace SyncRescue.Core.Rsync;

/// <summary>Everything needed to run one rsync, independent of any UI concept.</summary>
public sealed record RsyncRequest
{
    public required string SourcePath { get; init; }

    /// <summary>
    /// Ignored when Ssh is true; the target is then SshUser@SshHost:SshRemotePath.
    /// </summary>
    public string DestinationPath { get; init; } = string.Empty;

    public SyncMode Mode { get; init; } = SyncMode.Sync;

    public IReadOnlyList<string> Excludes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The default of 0 adds no --bwlimit.
    /// </summary>
    public int BandwidthLimitKbps { get; init; }

    public string LinkDest { get; init; } = string.Empty;

    public bool Ssh { get; init; }

    public string SshUser { get; init; } = string.Empty;

    public string SshHost { get; init; } = string.Empty;

    public int SshPort { get; init; } = 22;

    public string SshKeyPath { get; init; } = string.Empty;

    public string SshRemotePath { get; init; } = string.Empty;

    /// <summary>
    /// Placed first in the ssh command, and quoted if it contains a space.
    /// </summary>
    public string SshExecutable { get; init; } = "ssh";
}
