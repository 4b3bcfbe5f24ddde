using SyncRescue.Core.Google;
using SyncRescue.Core.Jobs;
using SyncRescue.Core.Licensing;
using SyncRescue.Core.Models;
using SyncRescue.Core.Storage;
using SyncRescue.Core.Updates;

namespace SyncRescue.Services;

/// <summary>The app's one set of services and state: settings, jobs, history and the Core's services.</summary>
public sealed class AppServices
{
    private BackupService? _backup;

    public static AppServices Current { get; } = new();

    /// <summary>Null until Load has run.</summary>
    public AppPaths Paths { get; private set; } = null!;

    public AppSettings Settings { get; private set; } = new();

    public List<BackupJob> Jobs { get; private set; } = new();

    public HistoryStore History { get; private set; } = null!;

    public LicenceClient Licence { get; private set; } = null!;

    public LicenceState LicenceState => Licence.State;

    public GoogleAccount Google { get; private set; } = null!;

    public UpdateService Updates { get; } = new();

    /// <summary>The app's version, in the form Version.Parse reads.</summary>
    public string AppVersion { get; } = (typeof(AppServices).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>True while a backup runs; one runs at a time.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>Backups run only while the licence permits work.</summary>
    public bool CanRun => LicenceState.PermitsWork;

    /// <summary>A notice for the tray: title, message, and whether it tells of a failure.</summary>
    public event Action<string, string, bool>? Notify;

    /// <summary>Reads settings, jobs and history from the data folder and creates the Core's services.</summary>
    public void Load()
    {
        Paths = new AppPaths();
        Directory.CreateDirectory(Paths.Root);
        Settings = JsonStore.Load<AppSettings>(Paths.SettingsFile);
        Jobs = JsonStore.Load<List<BackupJob>>(Paths.JobsFile);
        History = new HistoryStore(Paths.HistoryFile);
        Licence = new LicenceClient(Paths, Settings);
        Google = new GoogleAccount(Paths, Settings);
        _backup = new BackupService(History, Paths,
            new GoogleDriveEngine(new Uri(Settings.GoogleApiUrl), Google.GetAccessTokenAsync), () => Google.IsSignedIn);
    }

    public void RaiseNotification(string title, string message, bool urgent = false) => Notify?.Invoke(title, message, urgent);

    /// <summary>Runs one job, then saves the jobs with each destination's last status.</summary>
    public async Task<IReadOnlyList<RunRecord>> RunJobAsync(BackupJob job, RunTrigger trigger,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        IsRunning = true;
        try
        {
            return await _backup!.RunJobAsync(job, Settings, trigger, progress, cancellationToken);
        }
        finally
        {
            IsRunning = false;
            SaveJobs();
        }
    }

    public void SaveJobs() => JsonStore.Save(Paths.JobsFile, Jobs);

    public void SaveSettings() => JsonStore.Save(Paths.SettingsFile, Settings);
}
