namespace SyncRescue.Core.Models;

/// <summary>The outcome of one job on one destination.</summary>
public sealed class RunRecord
{
    public string JobId { get; set; } = string.Empty;

    public string JobName { get; set; } = string.Empty;

    public string DestinationId { get; set; } = string.Empty;

    public string DestinationName { get; set; } = string.Empty;

    public SyncMode Mode { get; set; }

    public RunTrigger Trigger { get; set; }

    public RunResult Result { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset EndedAt { get; set; }

    public long BytesTransferred { get; set; }

    public int FilesTransferred { get; set; }

    public string? Error { get; set; }

    public string? LogPath { get; set; }
}
