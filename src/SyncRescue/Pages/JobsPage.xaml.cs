/*
 * Shows the backup jobs as cards built in code and lets the user add, edit, remove and run them.
 * Render rebuilds every card from the shared AppServices.Current.Jobs list, filtered by the search
 * box and the show-disabled checkbox. It runs on Loaded, on Refresh, and whenever the search text
 * or filter changes. Add, edit and remove each change that list, save it with SaveJobs, re-render
 * this page and then ask the main window to refresh all pages. Running a job is handed to the main
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SyncRescue.Core.Models;
using SyncRescue.Core.Storage;
using SyncRescue.Dialogs;
using SyncRescue.Services;
using SyncRescue.ViewModels;

namespace SyncRescue.Pages;

public sealed partial class JobsPage : Page, IRefreshable
{
    public JobsPage()
    {
        InitializeComponent();
        // Rendering waits for Loaded so the named XAML controls exist before they are read and
        // filled.
        Loaded += delegate { Refresh(); };
    }

    public void Refresh() => Render();

    private void Render()
    {
        // The query is trimmed, and an empty query matches every job.
        string query = SearchBox.Text?.Trim() ?? string.Empty;
        bool showDisabled = ShowDisabled.IsChecked == true;
        // Disabled jobs are dropped unless the checkbox is ticked. A job matches on its name, its
        // source path or the name of any destination, enabled or not, ignoring case.
        List<BackupJob> jobs = AppServices.Current.Jobs
            .Where(job => showDisabled || job.Enabled)
            .Where(job => query.Length == 0
                || job.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || job.SourcePath.Contains(query, StringComparison.OrdinalIgnoreCase)
                || job.Destinations.Any(destination =>
                    destination.Name.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Old cards are cleared first so each render does not add duplicates. EmptyText appears
        // whenever the filter leaves no jobs.
        JobsPanel.Children.Clear();
        EmptyText.Visibility = jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (BackupJob job in jobs)
        {
            JobsPanel.Children.Add(JobCard(job));
        }
    }

    /// <summary>
    /// Builds one card as a four-column grid: icon, details that fill the spare width, a status
    /// pill, then the action buttons.
    /// </summary>
    private UIElement JobCard(BackupJob job)
    {
        // One failed destination marks the whole job as failing, even if the other destinations
        // succeeded.
        bool failing = job.Destinations.Any(destination => destination.LastStatus == "failed");
        DateTimeOffset latest = job.Destinations
            .Where(destination => destination.LastRunAt is not null)
            .Select(destination => destination.LastRunAt!.Value)
            .DefaultIfEmpty()
            .Max();

        Border card = new()
        {
            Style = (Style)Application.Current.Resources["Card"],
            Padding = new Thickness(14, 12, 10, 12)
        };
        Grid grid = new() { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Microsoft.UI.Xaml.Controls.Image mark = new()
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Source = Artwork("row-job.svg")
        };
        grid.Children.Add(mark);

        StackPanel details = new() { Spacing = 4 };
        StackPanel nameRow = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        nameRow.Children.Add(new TextBlock
        {
            Text = job.Name,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("LabelBrush")
        });
        nameRow.Children.Add(Chip(ModeName(job.Mode)));
        nameRow.Children.Add(Chip(ScheduleName(job.Schedule)));
        details.Children.Add(nameRow);
        details.Children.Add(new TextBlock
        {
            Text = job.SourcePath,
            FontSize = 13,
            Foreground = Brush("TextFillColorSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Only enabled destinations are listed, for example "NAS · Cloud". If every destination is
        // disabled, the text reads "No destinations yet".
        string destinations = string.Join(" · ",
            job.Destinations.Where(destination => destination.Enabled).Select(destination => destination.Name));
        details.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(destinations) ? "No destinations yet" : destinations,
            FontSize = 13,
            Foreground = Brush("TextFillColorTertiaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        details.Children.Add(new TextBlock
        {
            Text = latest == default ? "Never run" : $"Last run {Relative(latest)}",
            FontSize = 13,
            Foreground = Brush("TextFillColorTertiaryBrush")
        });
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        // Failure takes priority over success. For example, one failed and one successful
        // destination gives "Needs attention". With no failed or successful status at all, the
        // pill shows "Not run".
        Border status = new()
        {
            Background = failing
                ? Brush("DangerSoftBrush")
                : job.Destinations.Any(d => d.LastStatus == "success") ? Brush("SuccessSoftBrush") : Brush("WellBrush"),
            CornerRadius = new CornerRadius(100),
            Padding = new Thickness(9, 2, 9, 2),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = failing ? "Needs attention"
                    : job.Destinations.Any(d => d.LastStatus == "success") ? "Up to date" : "Not run",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = failing ? Brush("DangerBrush")
                    : job.Destinations.Any(d => d.LastStatus == "success") ? Brush("SuccessBrush") : Brush("TextFillColorSecondaryBrush")
            }
        };
        Grid.SetColumn(status, 2);
        grid.Children.Add(status);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Top };
        Button run = new()
        {
            Content = "Run",
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
            FontSize = 13,
            Style = (Style)Application.Current.Resources["BrandSecondaryButton"],
            Tag = job
        };
        // Each accessible name includes the job name, so screen readers can tell apart the same
        // buttons on different cards.
        AutomationProperties.SetName(run, $"Run {job.Name} now");
        // The handler uses the job captured for this card.
        run.Click += delegate { RunJob(job); };
        actions.Children.Add(run);

        Button more = new()
        {
            Content = "More",
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
            FontSize = 13,
            Style = (Style)Application.Current.Resources["BrandSecondaryButton"]
        };
        AutomationProperties.SetName(more, $"More actions for {job.Name}");
        MenuFlyout menu = new();
        MenuFlyoutItem edit = new() { Text = "Edit" };
        edit.Click += delegate { EditJob(job); };
        MenuFlyoutItem remove = new() { Text = "Remove" };
        remove.Click += delegate { RemoveJob(job); };
        menu.Items.Add(edit);
        menu.Items.Add(remove);
        more.Flyout = menu;
        actions.Children.Add(more);
        Grid.SetColumn(actions, 3);
        grid.Children.Add(actions);

        card.Child = grid;
        return card;
    }

    private static Border Chip(string text) => new()
    {
        Background = Brush("WellBrush"),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(7, 2, 7, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 12, Foreground = Brush("TextFillColorSecondaryBrush") }
    };

    /// <summary>
    /// The new job only joins the list when the editor returns true. A false or null result
    /// discards it without saving.
    /// </summary>
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        BackupJob job = new() { Name = "New backup" };
        var window = new JobEditorWindow(job, isNew: true);
        if (await window.ShowAsync() != true)
        {
            return;
        }
        AppServices.Current.Jobs.Add(job);
        AppServices.Current.SaveJobs();
        Render();
        Shell.RefreshAll();
    }

    /// <summary>
    /// The editor works on a deep copy, so cancelling leaves the stored job unchanged. On confirm,
    /// the copy replaces the entry with the same Id. If that entry no longer exists (index -1),
    /// nothing is inserted, but the list is still saved and redrawn.
    /// </summary>
    private async void EditJob(BackupJob job)
    {
        BackupJob copy = Clone(job);
        var window = new JobEditorWindow(copy, isNew: false);
        if (await window.ShowAsync() != true)
        {
            return;
        }
        int index = AppServices.Current.Jobs.FindIndex(existing => existing.Id == job.Id);
        if (index >= 0)
        {
            AppServices.Current.Jobs[index] = copy;
        }
        AppServices.Current.SaveJobs();
        Render();
        Shell.RefreshAll();
    }

    /// <summary>
    /// After confirmation, every job with a matching Id is removed.
    /// </summary>
    private async void RemoveJob(BackupJob job)
    {
        if (!await Shell.ConfirmAsync("Remove job", $"Remove \"{job.Name}\"? Its history stays in Activity.", "Remove"))
        {
            return;
        }
        AppServices.Current.Jobs.RemoveAll(existing => existing.Id == job.Id);
        AppServices.Current.SaveJobs();
        Render();
        Shell.RefreshAll();
    }

    /// <summary>
    /// The job is run through the main window with a manual trigger.
    /// </summary>
    private async void RunJob(BackupJob job) =>
        await Shell.RunJobCoreAsync(job, RunTrigger.Manual, false);

    private async void RunAll_Click(object sender, RoutedEventArgs e) =>
        await Shell.RunAllAsync(false);

    private void Search_Changed(object sender, TextChangedEventArgs e) => Render();
    private void Filter_Changed(object sender, RoutedEventArgs e) => Render();

    private static string ModeName(SyncMode mode) => mode switch
    {
        SyncMode.Mirror => "Mirror",
        SyncMode.Versioned => "Versioned",
        _ => "Incremental"
    };

    private static string ScheduleName(ScheduleSettings schedule) => JobRow.Describe(schedule);

    /// <summary>
    /// Each unit is truncated, not rounded. For example, 90 minutes is 1.5 hours and shows "1 hr
    /// ago"; 3.9 days shows "3 days ago". Anything seven days or older shows the local day and
    /// month. A time in the future gives a negative age and shows "just now".
    /// </summary>
    private static string Relative(DateTimeOffset when)
    {
        TimeSpan age = DateTimeOffset.Now - when.ToLocalTime();
        if (age.TotalMinutes < 1)
        {
            return "just now";
        }
        if (age.TotalMinutes < 60)
        {
            return $"{(int)age.TotalMinutes} min ago";
        }
        if (age.TotalHours < 24)
        {
            return $"{(int)age.TotalHours} hr ago";
        }
        if (age.TotalDays < 7)
        {
            return $"{(int)age.TotalDays} days ago";
        }
        return when.ToLocalTime().ToString("dd MMM");
    }

    /// <summary>
    /// A round trip through JSON with the store's options makes an independent copy. If
    /// deserialization returns null, a fresh job is used instead.
    /// </summary>
    private static BackupJob Clone(BackupJob job) =>
        System.Text.Json.JsonSerializer.Deserialize<BackupJob>(
            System.Text.Json.JsonSerializer.Serialize(job, JsonStore.Options), JsonStore.Options) ?? new BackupJob();

    /// <summary>
    /// Brushes come from the Tokens resolver by resource key.
    /// </summary>
    private static Brush Brush(string key) => Tokens.Resolve(key);

    /// <summary>
    /// Icons load as SVG from the app package's Assets/Icons folder.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Imaging.SvgImageSource Artwork(string file) =>
        new(new Uri($"ms-appx:///Assets/Icons/{file}"));

    /// <summary>
    /// This cast throws if App.MainWindow is not a MainWindow.
    /// </summary>
    private static MainWindow Shell => (MainWindow)App.MainWindow;
}
