namespace SyncRescue.Core.Models;

/// <summary>Everything the Settings page saves.</summary>
public sealed class AppSettings
{
    /// <summary>Empty uses the bundled rsync.</summary>
    public string RsyncPath { get; set; } = string.Empty;

    public string SshPath { get; set; } = "ssh.exe";

    /// <summary>Zero means no limit.</summary>
    public int BandwidthLimitKbps { get; set; }

    /// <summary>The retries a new destination starts with.</summary>
    public int DefaultRetries { get; set; } = 2;

    /// <summary>How long Versioned snapshots are kept.</summary>
    public int HistoryRetentionDays { get; set; } = 90;

    public bool StartWithWindows { get; set; }

    public bool CloseToTray { get; set; } = true;

    public bool NotifyOnFailure { get; set; } = true;

    public bool NotifyOnSuccess { get; set; }

    public bool AutoCheckUpdates { get; set; } = true;

    /// <summary>The update feed; empty until the maker's feed address is set.</summary>
    public string UpdateFeedUrl { get; set; } = string.Empty;

    public DateTimeOffset? LastUpdateCheck { get; set; }

    /// <summary>System, Light or Dark.</summary>
    public string Theme { get; set; } = "System";

    public string LicenceKey { get; set; } = string.Empty;

    /// <summary>The licence server; empty until the maker's address is set.</summary>
    public string LicenceServerUrl { get; set; } = string.Empty;

    /// <summary>The OAuth client of an installed app; empty until the maker's client is set.</summary>
    public string GoogleClientId { get; set; } = string.Empty;

    public string GoogleClientSecret { get; set; } = string.Empty;

    public string GoogleAuthUrl { get; set; } = "https://accounts.google.com/o/oauth2/v2/auth";

    public string GoogleTokenUrl { get; set; } = "https://oauth2.googleapis.com/token";

    public string GoogleRevokeUrl { get; set; } = "https://oauth2.googleapis.com/revoke";

    /// <summary>The base address of the Drive API.</summary>
    public string GoogleApiUrl { get; set; } = "https://www.googleapis.com/";
}
