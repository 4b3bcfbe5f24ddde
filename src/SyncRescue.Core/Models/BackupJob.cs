namespace SyncRescue.Core.Models;

/// <summary>One folder to protect and every place it is copied to.</summary>
public sealed class BackupJob
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public string SourcePath { get; set; } = string.Empty;

    /// <summary>The mode of every destination that has no ModeOverride.</summary>
    public SyncMode Mode { get; set; } = SyncMode.Sync;

    public bool Enabled { get; set; } = true;

    public List<DestinationSettings> Destinations { get; set; } = new();

    public ScheduleSettings Schedule { get; set; } = new();

    /// <summary>rsync exclude patterns, one per entry.</summary>
    public List<string> Excludes { get; set; } = new();

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
