/*
 * Hosts the app's main window: it sizes and clamps the window, switches pages in a frame, and
 * keeps the status bar and footer in step with licence, job and update state. Navigate and the
 * long-running actions all end in RefreshAll, which recomputes the status text and footer and then
 * refreshes whichever page is showing. Backups go through RunJobCoreAsync, which allows one run at
 * a time and reports progress and results in StatusText. The Loaded handler sets the start-up
 * order: chrome first, then the overview page, then status, then next-run times, then a background
 * update check.
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using SyncRescue.Core.Models;
using SyncRescue.Pages;
using SyncRescue.Services;

namespace SyncRescue;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Reads AppServices.Current on every access, so the window always sees whatever instance is
    /// current at that moment.
    /// </summary>
    public static AppServices Services => AppServices.Current;
    public Core.Updates.UpdateInfo? PendingUpdate { get; private set; }
    public bool IsBusy => _busy;

    /// <summary>
    /// Remembered so a theme change can re-render the page the user is on; unknown values still
    /// fall back to the overview page in Navigate.
    /// </summary>
    private string _section = "overview";
    private bool _busy;
    /// <summary>
    /// Keyed by the same section strings Navigate receives; a section with no entry here highlights
    /// no button.
    /// </summary>
    private readonly Dictionary<string, Button> _navButtons = new();

    // Default window size and minimum, in device-independent pixels.
    private const int DefaultWidth = 1040;
    private const int DefaultHeight = 700;
    /// <summary>
    /// Minimums are multiplied by Scale before being compared with physical AppWindow sizes; at
    /// 150% scaling they become 1320×900 pixels.
    /// </summary>
    private const int MinimumWidth = 880;
    private const int MinimumHeight = 600;
    /// <summary>
    /// Set on the first auto-check call, so each window instance auto-checks for updates at most
    /// once.
    /// </summary>
    private bool _checkedUpdates;

    public MainWindow()
    {
        InitializeComponent();

        Title = "SyncRescue";
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        // Pads the custom title bar by the system insets so its content does not sit under the
        // caption buttons.
        AppTitleBar.Padding = new Thickness(AppWindow.TitleBar.LeftInset, 0, AppWindow.TitleBar.RightInset, 0);

        _navButtons["overview"] = NavOverview;
        _navButtons["jobs"] = NavJobs;
        _navButtons["destinations"] = NavDestinations;
        _navButtons["activity"] = NavActivity;
        _navButtons["restore"] = NavRestore;
        _navButtons["support"] = NavSupport;
        _navButtons["settings"] = NavSettings;

        // Runs before the XAML tree loads, which is why sizing relies on Scale rather than
        // XamlRoot.
        FitToWorkArea();

        // Close-to-tray (Settings): hide instead of quitting while backups run.
        AppWindow.Closing += OnClosing;
        AppWindow.Changed += OnAppWindowChanged;

        // Loaded order matters: brushes are applied before the first page is shown, and the update
        // check is fire-and-forget so start-up is not held up by the network.
        RootGrid.Loaded += (_, _) =>
        {
            ThemeService.ApplyChrome();
            Navigate("overview");
            RefreshAll();
            ScheduleNextRuns();
            _ = AutoCheckUpdatesAsync();
        };

        // TryEnqueue moves the re-render onto this window's dispatcher thread, whichever thread
        // raised the event.
        ThemeService.Changed += (_, _) =>
        {
            // Re-render the current page with theme-appropriate colours.
            DispatcherQueue.TryEnqueue(() =>
            {
                Navigate(_section);
                RefreshAll();
            });
        };
    }

    /// <summary>
    /// The display's DPI scale (AppWindow sizes are physical pixels), read from the window itself,
    /// since the XamlRoot is still null while the constructor runs.
    /// </summary>
    private double Scale => GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;

    /// <summary>
    /// GetDpiForWindow returns 96 at 100% scaling, so a DPI of 144 gives a Scale of 1.5.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    private void FitToWorkArea()
    {
        try
        {
            // WorkArea excludes the taskbar; if the window is on no display, the primary display
            // is used.
            var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            double scale = Scale;
            // Scaled defaults are capped by the work area: at 1.5 scaling, 1040 becomes 1560, and
            // on a work area 1536 wide the width is 1536 and the left offset is 0.
            int width = Math.Min((int)Math.Round(DefaultWidth * scale), work.Width);
            int height = Math.Min((int)Math.Round(DefaultHeight * scale), work.Height);
            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                work.X + (work.Width - width) / 2,
                work.Y + (work.Height - height) / 2,
                width,
                height));
        }
        catch
        {
            // Any failure above falls back to the unscaled default size, with no centring.
            AppWindow.Resize(new Windows.Graphics.SizeInt32(DefaultWidth, DefaultHeight));
        }
    }

    /// <summary>
    /// True only while OnAppWindowChanged calls Resize, because that Resize raises Changed again.
    /// </summary>
    private bool _clamping;

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Enforce the 880×600 minimum: grow (never shrink) when the
        // user drags smaller. Re-entrancy guarded.
        if (!args.DidSizeChange || _clamping)
        {
            return;
        }

        double scale = Scale;
        var size = sender.Size;
        // Only grows: at 1.25 scaling the minimum width is 1100, so a drag to 900 is pushed back
        // to 1100, while a drag to 1200 is left alone.
        int width = Math.Max(size.Width, (int)Math.Round(MinimumWidth * scale));
        int height = Math.Max(size.Height, (int)Math.Round(MinimumHeight * scale));
        // Returning when nothing needs to grow is what ends the Changed → Resize cycle.
        if (width == size.Width && height == size.Height)
        {
            return;
        }

        _clamping = true;
        try
        {
            sender.Resize(new Windows.Graphics.SizeInt32(width, height));
        }
        finally
        {
            _clamping = false;
        }
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // The close goes ahead normally when the app is exiting or close-to-tray is off.
        if (App.IsExiting || !Services.Settings.CloseToTray)
        {
            return;
        }

        // Keep running in the tray; the tray menu's Quit ends the app.
        args.Cancel = true;
        AppWindow.Hide();
        Services.RaiseNotification(
            "SyncRescue is still running",
            "Backups continue in the notification area. Use Quit there to close the app.");
    }

    public void ShowAndActivate()
    {
        // Any exception from Show is swallowed so that Activate still runs.
        try
        {
            AppWindow.Show();
        }
        catch
        {
            // Already visible.
        }

        Activate();
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Buttons whose Tag is not a string are ignored.
        if (sender is Button button && button.Tag is string section)
        {
            Navigate(section);
        }
    }

    public void Navigate(string section)
    {
        _section = section;
        // An unknown section shows OverviewPage, but _section keeps the unknown string and no nav
        // button is highlighted.
        Type page = section switch
        {
            "jobs" => typeof(JobsPage),
            "destinations" => typeof(DestinationsPage),
            "activity" => typeof(ActivityPage),
            "restore" => typeof(RestorePage),
            "support" => typeof(SupportPage),
            "settings" => typeof(SettingsPage),
            _ => typeof(OverviewPage),
        };

        foreach ((string key, Button button) in _navButtons)
        {
            ApplyNavState(button, key == section);
        }

        // When the same page type is already showing, it is refreshed in place rather than
        // navigated to again.
        if (ContentFrame.CurrentSourcePageType == page)
        {
            RefreshCurrentPage();
        }
        else
        {
            // After this call ContentFrame.Content is the new page, so the RefreshAll below
            // refreshes it.
            ContentFrame.Navigate(page);
        }

        RefreshAll();
    }

    private void ApplyNavState(Button button, bool selected)
    {
        // Brushes are resolved on every call, so re-running Navigate after a theme change picks up
        // the new colours.
        Brush accent = Tokens.Resolve("ButtonAccentBrush");
        Brush text = Tokens.Label;
        button.Background = selected ? accent : new SolidColorBrush(Colors.Transparent);
        button.Foreground = selected ? new SolidColorBrush(Colors.White) : text;

        // Only TextBlocks that are direct children of a StackPanel content get the foreground;
        // deeper nesting is not visited.
        if (button.Content is StackPanel panel)
        {
            foreach (UIElement child in panel.Children)
            {
                if (child is TextBlock block)
                {
                    block.Foreground = selected ? new SolidColorBrush(Colors.White) : text;
                }
            }
        }
    }

    public void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    public void RefreshAll()
    {
        Core.Licensing.LicenceState licence = Services.LicenceState;
        (_, _, _, string stateStroke) = LicenceTone(licence);

        // Busy takes precedence over licence state: during a run the text reads "Working…" even
        // without a licence.
        StatusText.Text = _busy ? "Working…" : licence.PermitsWork ? "Ready" : "Licence required";
        StatusText.Foreground = Tokens.Resolve(licence.PermitsWork
            ? "TextFillColorSecondaryBrush"
            : "WarningBrush");
        StatusDot.Fill = Tokens.Resolve(stateStroke);

        // Latest LastRunAt among destinations whose status is exactly "success", across all jobs.
        // DefaultIfEmpty makes Max return default(DateTimeOffset) when there are none, and the
        // check below treats that as no backup.
        DateTimeOffset lastSuccess = Services.Jobs
            .SelectMany(job => job.Destinations)
            .Where(destination => destination.LastRunAt.HasValue && destination.LastStatus == "success")
            .Select(destination => destination.LastRunAt!.Value)
            .DefaultIfEmpty()
            .Max();

        FooterDetail.Text = lastSuccess == default
            ? "No successful backup yet"
            : "Last backup " + Relative(lastSuccess);

        // A pending update overwrites the status text set above, including "Working…".
        if (PendingUpdate is not null)
        {
            SetStatus("Update " + PendingUpdate.DisplayVersion + " available");
        }

        RefreshCurrentPage();
    }

    private static string Relative(DateTimeOffset when)
    {
        // Future times give a negative span and so read "just now"; a span of 90 minutes reads "1
        // hr ago" and 3.5 days reads "3 days ago".
        TimeSpan span = DateTimeOffset.Now - when.ToLocalTime();
        if (span.TotalMinutes < 1)
        {
            return "just now";
        }

        if (span.TotalMinutes < 60)
        {
            return $"{(int)span.TotalMinutes} min ago";
        }

        if (span.TotalHours < 24)
        {
            return $"{(int)span.TotalHours} hr ago";
        }

        if (span.TotalDays < 7)
        {
            return $"{(int)span.TotalDays} days ago";
        }

        // Seven days or more shows day and abbreviated month in the current culture.
        return when.ToLocalTime().ToString("dd MMM");
    }

    private void RefreshCurrentPage()
    {
        // Only pages that implement IRefreshable are refreshed; other pages are left as they are.
        if (ContentFrame.Content is IRefreshable refreshable)
        {
            refreshable.Refresh();
        }
    }

    public void OnPendingUpdateChanged(Core.Updates.UpdateInfo? update)
    {
        // Passing null clears the pending update, and the status bar stops announcing it on the
        // next refresh.
        PendingUpdate = update;
        RefreshAll();
    }

    public async Task ShowMessageAsync(string title, string message)
    {
        // ContentDialog needs a XamlRoot to show; RequestedTheme keeps it in step with the app's
        // chosen theme.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = ThemeService.CurrentElementTheme,
        };
        await dialog.ShowAsync();
    }

    public async Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = confirmText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = ThemeService.CurrentElementTheme,
        };
        // Only the primary button counts as confirmation; Escape or Cancel gives false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    // -------------------------------------------------------------------
    // Running
    // -------------------------------------------------------------------

    /// <summary>
    /// Entry point for the tray menu's "Run All Now": run every enabled job
    /// without message dialogs.
    /// </summary>
    public async Task RunAllFromTrayAsync()
    {
        await RunAllAsync(silent: true);
    }

    public async Task RunAllAsync(bool silent)
    {
        // The list is copied up front so awaiting each run never enumerates Services.Jobs live.
        // Jobs run one after another, and each run still passes RunJobCoreAsync's licence and
        // single-run checks.
        var jobs = Services.Jobs.Where(job => job.Enabled).ToList();
        foreach (BackupJob job in jobs)
        {
            await RunJobCoreAsync(job, RunTrigger.Manual, silent);
        }
    }

    /// <summary>
    /// While the app is running, start any enabled job whose schedule is due,
    /// unless a backup is already running.
    /// </summary>
    public async Task RunDueJobsAsync()
    {
        // Nothing is advanced or saved while a run is in progress or running is not allowed, so
        // due jobs are picked up on a later call.
        if (Services.IsRunning || !Services.CanRun)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.Now;
        bool changed = false;
        foreach (BackupJob job in Services.Jobs.Where(job => job.Enabled).ToList())
        {
            // Manual and Turbo schedules are never started from here.
            if (job.Schedule.Kind is ScheduleKind.Manual or ScheduleKind.Turbo)
            {
                continue;
            }

            // A missing NextRunAt is computed on demand; if the calculator gives null, the job is
            // skipped.
            job.Schedule.NextRunAt ??= Core.Scheduling.ScheduleCalculator.NextOccurrence(job.Schedule, now);
            if (job.Schedule.NextRunAt is not { } due || now < due)
            {
                continue;
            }

            DateTimeOffset scheduled = due;
            // The next occurrence is computed from now, not from the due time, so missed
            // occurrences are not replayed. Example: daily at 02:00 with a check at 02:05 runs now
            // and moves to the next day's 02:00.
            job.Schedule.NextRunAt = Core.Scheduling.ScheduleCalculator.NextOccurrence(job.Schedule, now);
            changed = true;

            // Past six hours late the run is dropped, but NextRunAt has already moved on and is
            // saved below; 8 hours late skips, 5 hours late runs.
            if (now - scheduled > TimeSpan.FromHours(6))
            {
                // Missed by a lot (laptop slept / app shut down): don't burst a
                // run; resume at the next occurrence instead.
                continue;
            }

            await RunJobCoreAsync(job, RunTrigger.Schedule, silent: true);
        }

        // Saved once after the loop, so skipped late runs still persist their new NextRunAt.
        if (changed)
        {
            Services.SaveJobs();
        }
    }

    /// <summary>Fill in NextRunAt for newly saved schedules without running.</summary>
    public void ScheduleNextRuns()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        bool changed = false;
        foreach (BackupJob job in Services.Jobs.Where(job => job.Schedule.NextRunAt is null))
        {
            job.Schedule.NextRunAt = Core.Scheduling.ScheduleCalculator.NextOccurrence(job.Schedule, now);
            // The save is needed only if at least one job actually received a time.
            changed |= job.Schedule.NextRunAt is not null;
        }

        if (changed)
        {
            Services.SaveJobs();
        }
    }

    public async Task RunJobCoreAsync(BackupJob job, RunTrigger trigger, bool silent)
    {
        // The licence is checked before the running state, so an unlicensed user sees the licence
        // message even while a run is in progress.
        if (!Services.CanRun)
        {
            if (!silent)
            {
                await ShowMessageAsync("SyncRescue", "Activate a licence in Settings before running a backup.");
            }
            return;
        }

        // One backup at a time.
        if (Services.IsRunning)
        {
            if (!silent)
            {
                await ShowMessageAsync("SyncRescue", "A backup is already running. Wait for it to finish.");
            }
            return;
        }

        SetBusy(true);
        try
        {
            // Progress<T> posts each report to the synchronization context captured when it is
            // constructed, which is how the handler can set StatusText.
            var progress = new Progress<Core.Jobs.JobProgress>(update =>
            {
                StatusText.Text = update.Transfer is not null
                    ? $"{update.JobName}: {update.Transfer.Percent}%"
                    : $"{update.Phase}: {update.JobName}";
            });

            IReadOnlyList<RunRecord> results = await Services.RunJobAsync(
                job,
                trigger,
                progress,
                CancellationToken.None);

            // Any result other than Success counts as a failure; with 3 destinations and 1
            // failing, the text reads "1 of 3 destinations failed". An empty result list reads as
            // a successful copy of zero bytes.
            int failures = results.Count(result => result.Result != RunResult.Success);
            long bytes = results.Sum(result => result.BytesTransferred);
            StatusText.Text = failures == 0
                ? $"{job.Name}: {ViewModels.RunRow.FormatBytes(bytes)} copied"
                : $"{job.Name}: {failures} of {results.Count} destinations failed";

            if (failures > 0 && Services.Settings.NotifyOnFailure)
            {
                Services.RaiseNotification("Backup failed", $"{job.Name}: {failures} destination(s) failed.", urgent: true);
            }
            else if (failures == 0 && Services.Settings.NotifyOnSuccess)
            {
                Services.RaiseNotification("Backup finished", $"{job.Name}: {ViewModels.RunRow.FormatBytes(bytes)} copied.");
            }
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "The backup was cancelled.";
        }
        catch (Exception exception)
        {
            StatusText.Text = "Backup failed: " + exception.Message;
            // An unexpected exception always raises an urgent notification, whatever
            // NotifyOnFailure or silent say.
            Services.RaiseNotification("Backup failed", exception.Message, urgent: true);
            if (!silent)
            {
                await ShowMessageAsync("Backup failed", exception.Message);
            }
        }
        finally
        {
            // RefreshAll runs after busy is cleared and recomputes the status, so the summary text
            // set above is put back after it.
            SetBusy(false);
            string outcome = StatusText.Text;
            RefreshAll();
            SetStatus(outcome);
        }
    }

    /// <summary>
    /// Clearing busy leaves the text alone; RefreshAll recomputes it afterwards.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        if (busy)
        {
            StatusText.Text = "Working…";
        }
    }

    // -------------------------------------------------------------------
    // Updates
    // -------------------------------------------------------------------

    /// <summary>Startup auto check, at most once per 12 hours (Settings).</summary>
    public async Task AutoCheckUpdatesAsync()
    {
        if (_checkedUpdates)
        {
            return;
        }

        // The flag is set before the settings checks, so a disabled or recent check still counts
        // as this window's one attempt.
        _checkedUpdates = true;

        var settings = Services.Settings;
        if (!settings.AutoCheckUpdates)
        {
            return;
        }

        // Compared in UTC: a check 11 hours ago skips, 13 hours ago proceeds.
        if (settings.LastUpdateCheck is { } last
            && DateTimeOffset.UtcNow - last < TimeSpan.FromHours(12))
        {
            return;
        }

        await CheckForUpdatesAsync(manual: false);
    }

    public async Task CheckForUpdatesAsync(bool manual)
    {
        try
        {
            // A malformed AppVersion throws here and lands in the general catch, which is silent
            // unless the check is manual.
            var current = Version.Parse(Services.AppVersion);
            Core.Updates.UpdateInfo? update = await Services.Updates.CheckAsync(
                current,
                Services.Settings.UpdateFeedUrl,
                CancellationToken.None);

            // Recorded only after CheckAsync returns, so a failed check leaves the old time and
            // start-up will try again.
            Services.Settings.LastUpdateCheck = DateTimeOffset.UtcNow;
            Services.SaveSettings();

            OnPendingUpdateChanged(update);
            // Raised only after a successful check; the bool tells listeners whether the user
            // asked for it.
            UpdateChecked?.Invoke(this, manual);
        }
        catch (Core.Updates.UpdateException exception)
        {
            if (manual)
            {
                await ShowMessageAsync("Updates", exception.Message);
            }
        }
        catch (Exception exception)
        {
            if (manual)
            {
                await ShowMessageAsync("Updates", "Update check failed. " + exception.Message);
            }
        }
    }

    public event EventHandler<bool>? UpdateChecked;

    /// <summary>
    /// Badge per licence state: label, soft and pill brush keys, and the
    /// indicator (stroke) brush key.
    /// </summary>
    private static (string Label, string SoftKey, string PillKey, string StrokeKey) LicenceTone(
        Core.Licensing.LicenceState licence)
    {
        // Any licence kind not listed falls through to "Not activated" with danger brushes.
        return licence.Kind switch
        {
            Core.Licensing.LicenceStateKind.Active =>
                ("Activated", "SuccessSoftBrush", "SuccessBrush", "SuccessBrush"),
            Core.Licensing.LicenceStateKind.GracePeriod =>
                ("Grace period", "WarningSoftBrush", "WarningBrush", "WarningBrush"),
            Core.Licensing.LicenceStateKind.Expired =>
                ("Expired", "DangerSoftBrush", "DangerBrush", "DangerBrush"),
            Core.Licensing.LicenceStateKind.Revoked =>
                ("Revoked", "DangerSoftBrush", "DangerBrush", "DangerBrush"),
            Core.Licensing.LicenceStateKind.Invalid =>
                ("Invalid key", "DangerSoftBrush", "DangerBrush", "DangerBrush"),
            _ => ("Not activated", "DangerSoftBrush", "DangerBrush", "DangerBrush"),
        };
    }

    /// <summary>Badge label and brush keys for the licence state.</summary>
    public static (string Label, string Soft, string Pill) LicenceBadge(Core.Licensing.LicenceState licence)
    {
        (string stateLabel, string stateSoft, string statePill, _) = LicenceTone(licence);
        // The stroke key is dropped here; only RefreshAll uses it, for StatusDot.
        return (stateLabel, stateSoft, statePill);
    }
}
