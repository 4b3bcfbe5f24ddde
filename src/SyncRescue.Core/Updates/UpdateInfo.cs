namespace SyncRescue.Core.Updates;

/// <summary>A newer version that the update feed offers.</summary>
public sealed record UpdateInfo(Version Version, string DownloadUrl, string Sha256, long Size, string Notes)
{
    public string DisplayVersion => Version.ToString();

    /// <summary>The download's size, such as "12.4 MB"; empty when the feed gives none.</summary>
    public string SizeLabel => Size <= 0 ? string.Empty : $"{Size / 1_000_000d:0.0} MB";
}

/// <summary>An update check or download that failed, with a plain message.</summary>
public sealed class UpdateException(string message) : Exception(message);
