namespace SyncRescue.Core.Storage;

/// <summary>Where the app keeps its settings, jobs, history and logs.</summary>
public sealed class AppPaths
{
    /// <param name="root">The data folder; by default SyncRescue in the roaming AppData folder.</param>
    public AppPaths(string? root = null)
    {
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "SyncRescue");
    }

    public string Root { get; }

    public string LogsDirectory => Path.Combine(Root, "logs");

    public string SettingsFile => Path.Combine(Root, "settings.json");

    public string JobsFile => Path.Combine(Root, "jobs.json");

    public string HistoryFile => Path.Combine(Root, "history.json");
}
