using System.Text.Json.Serialization;

namespace SyncRescue.Core.Models;

/// <summary>One place a job copies to, with the outcome of its last run.</summary>
public sealed class DestinationSettings
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public DestinationKind Kind { get; set; } = DestinationKind.Local;

    /// <summary>The folder of a Local destination.</summary>
    public string Path { get; set; } = string.Empty;

    public string SshHost { get; set; } = string.Empty;

    public int SshPort { get; set; } = 22;

    public string SshUser { get; set; } = string.Empty;

    public string SshKeyPath { get; set; } = string.Empty;

    public string SshRemotePath { get; set; } = string.Empty;

    public string GoogleFolder { get; set; } = "SyncRescue";

    /// <summary>Null follows the job's mode.</summary>
    public SyncMode? ModeOverride { get; set; }

    public int RetryCount { get; set; } = 2;

    public int RetryDelaySeconds { get; set; } = 60;

    public bool Enabled { get; set; } = true;

    /// <summary>"success", "failed", "cancelled", or null before the first run.</summary>
    public string? LastStatus { get; set; }

    public DateTimeOffset? LastRunAt { get; set; }

    public string? LastError { get; set; }

    /// <summary>The one line that says where this destination's files go.</summary>
    [JsonIgnore]
    public string DisplayTarget => Kind switch
    {
        DestinationKind.Ssh => $"{SshUser}@{SshHost}:{SshRemotePath}",
        DestinationKind.GoogleDrive => "Google Drive: " + GoogleFolder,
        _ => Path,
    };
}
