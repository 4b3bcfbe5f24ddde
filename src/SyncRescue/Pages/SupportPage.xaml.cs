/*
 * Builds the Support page's content in code from the shared application state, and offers buttons
 * that copy a diagnostic report, open the data or logs folder, or move to other pages. Refresh is
 * run on every Loaded event and rebuilds the steps, facts and fixes panels from scratch, so the
 * displayed job counts and last-success time stay current. CopyReport_Click reads the same state
 * again on its own, rather than reusing what Refresh displayed. Navigation, status text and error
 * messages all go through the main window, reached by a cast of App.MainWindow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using SyncRescue.Services;

namespace SyncRescue.Pages;

/// <summary>Support: a four-step guide, the five-fix table, system facts, and a one-click report.</summary>
public sealed partial class SupportPage : Page, IRefreshable
{
    /// <summary>
    /// Problem and fix pairs in display order; Refresh places a divider only between entries, so
    /// this table can grow or shrink without changing that loop.
    /// </summary>
    private static readonly (string Problem, string Fix)[] Fixes =
    {
        ("A destination is offline", "Reconnect the drive or share, then press Check Now on Destinations."),
        ("rsync was not found or is too old", "Keep the rsync folder beside the app, or set the rsync path in Settings."),
        ("A run finished with errors", "Open Activity and choose Open log to read the exact rsync message."),
        ("The backup looks slow", "A bandwidth limit in Settings caps the transfer. Set it to Off for the full connection."),
        ("Backups are blocked after the trial", "Paste your licence key in Settings, then press Activate."),
    };

    public SupportPage()
    {
        InitializeComponent();
        // Loaded can fire each time the page re-enters the visual tree, so the content is rebuilt
        // on every visit rather than once in the constructor.
        Loaded += (_, _) => Refresh();
    }

    public void Refresh()
    {
        var state = AppServices.Current;

        // Each panel is cleared before it is filled, so repeated Refresh calls replace the rows
        // instead of appending duplicates.
        StepsPanel.Children.Clear();
        string[] steps =
        {
            "Click Add Backup.",
            "Choose the folder to protect.",
            "Add one or more destinations.",
            "Pick a schedule, save, then Run now.",
        };
        for (var i = 0; i < steps.Length; i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // A 20 by 20 border with a very large corner radius renders as a circle holding the
            // step number, which is i + 1, so steps[0] shows "1".
            row.Children.Add(new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(100),
                Background = Brush("AccentSoftBrush"),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("AccentBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
            row.Children.Add(new TextBlock
            {
                Text = steps[i],
                FontSize = 14,
                Foreground = Brush("LabelBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
            StepsPanel.Children.Add(row);
        }

        // All destinations of all jobs are flattened into one list, and its Count feeds the
        // Backups fact.
        var destinations = state.Jobs.SelectMany(job => job.Destinations).ToList();
        // LastRunAt is nullable, so unset runs are dropped first; DefaultIfEmpty makes Max return
        // default(DateTimeOffset) instead of throwing when no destination has ever
        // run, and that default is the "Never" marker checked below.
        var lastSuccess = destinations.Where(destination => destination.LastRunAt is not null)
            .Select(destination => destination.LastRunAt!.Value).DefaultIfEmpty().Max();

        FactsPanel.Children.Clear();
        AddFact("SyncRescue", state.AppVersion);
        AddFact("Windows", Environment.OSVersion.VersionString);
        AddFact("rsync", string.IsNullOrWhiteSpace(state.Settings.RsyncPath) ? "Bundled copy" : state.Settings.RsyncPath);
        AddFact("Backups", $"{state.Jobs.Count} jobs · {destinations.Count} destinations");
        // A run at 14:07 local time on 5 March is shown as "05 Mar 14:07"; LastRunAt is converted
        // to local time before it is formatted.
        AddFact("Last success", lastSuccess == default ? "Never" : lastSuccess.ToLocalTime().ToString("dd MMM HH:mm"));
        AddFact("Data folder", state.Paths.Root);

        FixesPanel.Children.Clear();
        for (var i = 0; i < Fixes.Length; i++)
        {
            var (problem, fix) = Fixes[i];
            var entry = new StackPanel { Padding = new Thickness(14, 9, 14, 9), Spacing = 2 };
            entry.Children.Add(new TextBlock { Text = problem, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brush("LabelBrush") });
            entry.Children.Add(new TextBlock { Text = fix, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brush("TextFillColorSecondaryBrush") });
            FixesPanel.Children.Add(entry);

            // With five fixes, dividers are added after indexes 0 to 3 only, giving four lines and
            // none after the last entry.
            if (i < Fixes.Length - 1)
            {
                FixesPanel.Children.Add(new Rectangle { Height = 1, Fill = Brush("DividerStrokeColorDefaultBrush"), Margin = new Thickness(14, 0, 14, 0) });
            }
        }
    }

    /// <summary>Adds one labelled fact row to the facts panel.</summary>
    private void AddFact(string label, string value)
    {
        var row = new Grid { ColumnSpacing = 12 };
        // The label column is fixed at 110 pixels and the value column takes all remaining width,
        // so long values such as the data folder path wrap within that column.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        row.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = Brush("TextFillColorSecondaryBrush") });
        var valueText = new TextBlock { Text = value, FontSize = 13, Foreground = Brush("LabelBrush"), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);
        FactsPanel.Children.Add(row);
    }

    private void CopyReport_Click(object sender, RoutedEventArgs e)
    {
        var state = AppServices.Current;
        var destinations = state.Jobs.SelectMany(job => job.Destinations).ToList();
        // The report is a subset of the facts panel plus the licence label, which the page never
        // displays; it omits the rsync path and the last success time.
        var report = $"SyncRescue {state.AppVersion}{Environment.NewLine}{Environment.OSVersion.VersionString}{Environment.NewLine}Jobs: {state.Jobs.Count}, destinations: {destinations.Count}{Environment.NewLine}Licence: {state.LicenceState.Label}{Environment.NewLine}Data folder: {state.Paths.Root}";

        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(report);
        // The text is wrapped in a DataPackage because the WinRT clipboard accepts a package, not
        // a plain string.
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        Shell.SetStatus("Report copied to the clipboard");
    }

    private void OpenData_Click(object sender, RoutedEventArgs e) => Reveal(AppServices.Current.Paths.Root);
    private void OpenLogs_Click(object sender, RoutedEventArgs e) => Reveal(AppServices.Current.Paths.LogsDirectory);

    /// <summary>Opens a folder in Explorer so the person can see it for themselves.</summary>
    private void Reveal(string path)
    {
        try
        {
            // CreateDirectory does nothing if the folder exists, and creating it first means
            // Explorer opens even before the app has written anything there.
            Directory.CreateDirectory(path);
            // UseShellExecute must be true for a folder path to open in Explorer, since .NET
            // otherwise tries to run the path as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            // Any failure, whether from folder creation or process start, is shown to the person
            // as a message instead of escaping the click handler.
            Shell.ShowMessageAsync("Support", error.Message);
        }
    }

    private static Brush Brush(string key) => Tokens.Resolve(key);
    /// <summary>
    /// The cast throws InvalidCastException if App.MainWindow is not a MainWindow.
    /// </summary>
    private static MainWindow Shell => (MainWindow)App.MainWindow;

    /// <summary>
    /// The Add Backup button goes to the jobs page, where the first of the numbered steps begins.
    /// </summary>
    private void AddBackup_Click(object sender, RoutedEventArgs e) => Shell.Navigate("jobs");
    private void Settings_Click(object sender, RoutedEventArgs e) => Shell.Navigate("settings");
    private void Activity_Click(object sender, RoutedEventArgs e) => Shell.Navigate("activity");
}
