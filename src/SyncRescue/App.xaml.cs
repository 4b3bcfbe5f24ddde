/*
 * Runs a single-instance desktop app with a tray icon. OnLaunched takes a named mutex; a second
 * launch signals a named event and exits, while the first instance watches that event on a
 * background task and shows its window through the UI dispatcher. The first instance then loads
 * shared services, applies the theme, routes tray requests to the main window through the
 * dispatcher queue, and starts a 30-second timer that runs due jobs. RequestExit sets IsExiting,
 * then stops the timer, disposes the tray and closes the window before exiting.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using SyncRescue.Services;

namespace SyncRescue;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes this name, and the show event's, to the current Windows session.
    /// </summary>
    private const string MutexName = "Local\\SyncRescue.SingleInstance";

    private Mutex? _mutex;
    private Window? _window;
    private TrayService? _tray;
    private DispatcherQueueTimer? _timer;

    public static bool IsExiting { get; private set; }
    public static Window? MainWindow { get; private set; }
    public static FrameworkElement? Root { get; private set; }

    public App()
    {
        InitializeComponent();

        // Both handlers only report; neither marks the exception handled, so the crash still goes
        // ahead.
        UnhandledException += (_, args) =>
        {
            ReportCrash(args.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            ReportCrash(args.ExceptionObject as Exception);
    }

    private static void ReportCrash(Exception? error)
    {
        if (error is null)
        {
            return;
        }

        // Written first so the crash still reaches startup.log when Paths is unset and crash.log
        // cannot be written.
        Log("crash: " + error);
        try
        {
            var root = AppServices.Current.Paths?.Root;
            if (!string.IsNullOrEmpty(root))
            {
                File.AppendAllText(Path.Combine(root, "crash.log"),
                    $"{DateTimeOffset.Now:O}{Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // Logging must never itself be the cause of a crash.
        }
    }

    private static void Log(string message)
    {
        try
        {
            // Falls back to a SyncRescue folder in roaming application data while Paths is null.
            var root = AppServices.Current.Paths?.Root
                       ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyncRescue");
            Directory.CreateDirectory(root);
            File.AppendAllText(Path.Combine(root, "startup.log"),
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }

    private const string ShowEventName = "Local\\SyncRescue.ShowWindow";
    private EventWaitHandle? _showEvent;
    private CancellationTokenSource? _showWatcher;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Log("startup");
        // Kept in a field so the mutex stays held for the life of the process.
        _mutex = new Mutex(true, MutexName, out var createdNew);
        Log($"mutex created={createdNew}");
        if (!createdNew)
        {
            // Already running: signal the running instance to open its window.
            try
            {
                // The running instance creates the event only after taking the mutex, so
                // OpenExisting can throw early in its start; the signal is then dropped.
                EventWaitHandle.OpenExisting(ShowEventName).Set();
            }
            catch (Exception)
            {
            }
            Exit();
            return;
        }

        // AutoReset clears the event as each wait returns, so one Set gives one show.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        _showWatcher = new CancellationTokenSource();
        var token = _showWatcher.Token;
        _ = Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                // The half-second timeout lets the loop recheck the token instead of blocking
                // forever.
                if (_showEvent.WaitOne(500))
                {
                    try
                    {
                        // Root is null until the window is built, so a signal before then is
                        // ignored.
                        Root?.DispatcherQueue.TryEnqueue(() => (_window as MainWindow)?.ShowAndActivate());
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        });

        Log($"process={RuntimeInformation.ProcessArchitecture} 64bit={Environment.Is64BitProcess} dir={AppContext.BaseDirectory}");

        // Load must run before Jobs and Settings are read below.
        AppServices.Current.Load();
        Log($"services loaded, jobs={AppServices.Current.Jobs.Count}");
        ThemeService.Apply(AppServices.Current.Settings.Theme);
        Log($"theme {AppServices.Current.Settings.Theme} dark={ThemeService.IsDark}");

        // The tray does not exist yet, so notices raised before it is created are dropped by the
        // null check.
        AppServices.Current.Notify += (title, message, error) =>
            _tray?.ShowNotice(title, message, error);

        _tray = new TrayService();
        Log("tray created");
        // Tray events can fire off the UI thread, so each handler enqueues its work onto the
        // window's dispatcher.
        _tray.OpenRequested += () => Root?.DispatcherQueue.TryEnqueue(() =>
            (_window as MainWindow)?.ShowAndActivate());
        _tray.RunAllRequested += () => Root?.DispatcherQueue.TryEnqueue(async () =>
        {
            if (_window is MainWindow main)
            {
                await main.RunAllFromTrayAsync();
            }
        });
        _tray.ExitRequested += () => Root?.DispatcherQueue.TryEnqueue(RequestExit);

        _window = new MainWindow();
        MainWindow = _window;
        // Closed is raised only when the close goes ahead; the tray's thread would keep the
        // process alive.
        _window.Closed += (_, _) => _tray?.Dispose();
        Root = _window.Content as FrameworkElement;
        Log("window constructed");

        // Applied again once the window exists, so its content and title bar pick up the theme; the
        // first call ran before any window was built.
        ThemeService.Apply(AppServices.Current.Settings.Theme);

        _window.Activate();
        Log("window shown");

        // Created on the UI dispatcher, so each tick runs on the UI thread; Root must be a
        // FrameworkElement here.
        _timer = Root!.DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(30);
        // The timer repeats, and awaiting the run does not hold back the next tick.
        _timer.Tick += async (_, _) =>
        {
            if (_window is MainWindow main)
            {
                await main.RunDueJobsAsync();
            }
        };
        _timer.Start();

        AutostartService.Apply(AppServices.Current.Settings.StartWithWindows);

        // LaunchActivatedEventArgs.Arguments is always empty in a desktop app; the process's own
        // command line carries the --tray that the autostart entry passes.
        if (Environment.GetCommandLineArgs().Contains("--tray", StringComparer.OrdinalIgnoreCase))
        {
            // Hidden after Activate, so the window and dispatcher exist but nothing is shown.
            _window.AppWindow.Hide();
        }

        // Not awaited; the method catches its own failures.
        _ = RefreshLicenceOnStartAsync();
    }

    private static async Task RefreshLicenceOnStartAsync()
    {
        try
        {
            if (AppServices.Current.Licence.StoredKey is not null)
            {
                await AppServices.Current.Licence.RefreshAsync();
            }
        }
        catch (Exception)
        {
            // The licence refresh is never critical: the start must not fail on it.
        }
    }

    public static void RequestExit()
    {
        // Set before Close so code running during the close can tell the app is exiting.
        IsExiting = true;
        if (Current is App app)
        {
            app._timer?.Stop();
            app._tray?.Dispose();
            app._window?.Close();
        }
        // Runs even when Current is not an App.
        Current.Exit();
    }
}
