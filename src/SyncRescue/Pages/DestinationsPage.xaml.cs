/*
 * Builds the destinations page in code from the job list held by AppServices. Refresh writes a
 * summary count, then rebuilds GroupsPanel from scratch with one group per job: a header with the
 * job name and destination count, and a card with one row per destination. DestinationRow
 * assembles each row from small helpers for chips, the status pill, relative time text and SVG
 * icons, with brushes looked up by resource key. Refresh runs when the page loads and when the
 * check button is clicked, while the add-backup button sends the main window to "jobs".
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using SyncRescue.Core.Models;
using SyncRescue.Services;
using System;
using System.Linq;

namespace SyncRescue.Pages;

/// <summary>
/// Every destination across the configured backup jobs, grouped under the job
/// each one belongs to.
/// </summary>
public sealed partial class DestinationsPage : Page, IRefreshable
{
    public DestinationsPage()
    {
        InitializeComponent();
        // Hooked to Loaded, so the job data is read each time the page is loaded into the visual
        // tree.
        Loaded += (_, _) => Refresh();
    }

    public void Refresh()
    {
        var jobs = AppServices.Current.Jobs;
        // Flattens every job's destinations for the summary, so jobs holding 3 and 1 destinations
        // read "4 destinations across 2 jobs".
        var total = jobs.SelectMany(j => j.Destinations).ToList();

        SubtitleText.Text = "Every place your files are copied to.";
        SummaryText.Text =
            $"{total.Count} {(total.Count == 1 ? "destination" : "destinations")} across {jobs.Count} {(jobs.Count == 1 ? "job" : "jobs")}";

        // Clearing first keeps Refresh repeatable; without it each call would append another copy
        // of every group.
        GroupsPanel.Children.Clear();

        // The empty message depends on the job count, not the destination count. A job with no
        // destinations still gets a header showing 0 and an empty card. The summary has already
        // been set above, so it reads "0 destinations across 0 jobs".
        if (jobs.Count == 0)
        {
            GroupsPanel.Children.Add(new TextBlock
            {
                Text = "No destinations yet. Add a backup to choose where your files go.",
                FontSize = 16,
                Foreground = Brush("TextFillColorSecondaryBrush"),
            });
            return;
        }

        foreach (var job in jobs)
        {
            // One job is one backup: its destinations are grouped under the
            // job's name rather than shown as a flat list.
            var group = new StackPanel { Spacing = 8 };

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            header.Children.Add(new TextBlock
            {
                Text = job.Name.ToUpperInvariant(),
                Style = (Style)Application.Current.Resources["SectionLabel"],
            });
            header.Children.Add(new Border
            {
                Background = Brush("WellBrush"),
                CornerRadius = new CornerRadius(100),
                Padding = new Thickness(6, 1, 6, 1),
                Child = new TextBlock
                {
                    Text = job.Destinations.Count.ToString(),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush("TextFillColorSecondaryBrush"),
                },
            });
            group.Children.Add(header);

            var card = new Border
            {
                Style = (Style)Application.Current.Resources["Card"],
                Padding = new Thickness(0),
            };

            var rows = new StackPanel();
            // Dividers go only between rows. For 3 destinations a divider follows indexes 0 and 1,
            // giving 5 children and no trailing line.
            for (var i = 0; i < job.Destinations.Count; i++)
            {
                rows.Children.Add(DestinationRow(job.Destinations[i]));
                if (i < job.Destinations.Count - 1)
                {
                    rows.Children.Add(new Rectangle
                    {
                        Height = 1,
                        Fill = Brush("DividerStrokeColorDefaultBrush"),
                        Margin = new Thickness(14, 0, 14, 0),
                    });
                }
            }

            card.Child = rows;
            group.Children.Add(card);
            GroupsPanel.Children.Add(group);
        }
    }

    /// <summary>
    /// Lays a row out as a three-column grid: the icon in an auto-width column, the details in a
    /// star column that takes the remaining width, and the enabled label in an auto-width column.
    /// </summary>
    private UIElement DestinationRow(DestinationSettings destination)
    {
        // Status is matched by exact string, so null or any other value counts as not failed.
        var failed = destination.LastStatus == "failed";

        var row = new Grid
        {
            Padding = new Thickness(14, 10, 10, 10),
            ColumnSpacing = 10,
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new Image
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Source = Artwork(destination.Kind switch
            {
                DestinationKind.Local => "dest-local.svg",
                DestinationKind.GoogleDrive => "dest-google.svg",
                _ => "nav-destinations.svg",
            }),
        };
        Grid.SetColumn(icon, 0);
        row.Children.Add(icon);

        var details = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };

        var nameLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        nameLine.Children.Add(new TextBlock
        {
            Text = destination.Name,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("LabelBrush"),
        });
        // Every kind that is not Local or GoogleDrive is labelled "SSH".
        nameLine.Children.Add(Chip(
            destination.Kind == DestinationKind.Local ? "Local"
            : destination.Kind == DestinationKind.GoogleDrive ? "Google Drive"
            : "SSH"));
        // A null override is shown as the job default. Any mode other than Mirror and Versioned
        // falls through to "Incremental".
        nameLine.Children.Add(Chip(destination.ModeOverride switch
        {
            null => "Job default",
            SyncMode.Mirror => "Mirror",
            SyncMode.Versioned => "Versioned",
            _ => "Incremental",
        }));
        nameLine.Children.Add(StatusPill(destination.LastStatus));
        details.Children.Add(nameLine);

        details.Children.Add(new TextBlock
        {
            Text = destination.DisplayTarget,
            FontSize = 13,
            Foreground = Brush("TextFillColorSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // The timestamp is labelled as the last success, and a null value shows that no successful
        // run is recorded.
        var lastRun = new TextBlock
        {
            FontSize = 13,
            Foreground = Brush("TextFillColorTertiaryBrush"),
            Text = destination.LastRunAt is null
                ? "No successful run"
                : "Last success " + Relative(destination.LastRunAt.Value),
        };
        details.Children.Add(lastRun);

        // The error text appears only when the status is "failed" and the message is not blank, so
        // stale errors on other statuses stay hidden.
        if (failed && !string.IsNullOrWhiteSpace(destination.LastError))
        {
            details.Children.Add(new TextBlock
            {
                Text = destination.LastError,
                FontSize = 13,
                Foreground = Brush("DangerBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        Grid.SetColumn(details, 1);
        row.Children.Add(details);

        var enabled = new TextBlock
        {
            Text = destination.Enabled ? "Enabled" : "Disabled",
            FontSize = 13,
            Foreground = Brush("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(enabled, 2);
        row.Children.Add(enabled);

        return row;
    }

    private static Border Chip(string text) => new()
    {
        Background = Brush("WellBrush"),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(7, 2, 7, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Brush("TextFillColorSecondaryBrush"),
        },
    };

    /// <summary>
    /// Maps three states: "failed" and "success" get their own colours and text, and anything else,
    /// including null, shows "Not run" on the neutral well brush.
    /// </summary>
    private static Border StatusPill(string? status)
    {
        var failed = status == "failed";
        var success = status == "success";
        return new Border
        {
            Background = failed ? Brush("DangerSoftBrush") : success ? Brush("SuccessSoftBrush") : Brush("WellBrush"),
            CornerRadius = new CornerRadius(100),
            Padding = new Thickness(9, 2, 9, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = failed ? "Failed" : success ? "Up to date" : "Not run",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = failed ? Brush("DangerBrush")
                    : success ? Brush("SuccessBrush")
                    : Brush("TextFillColorSecondaryBrush"),
            },
        };
    }

    /// <summary>
    /// Picks the largest unit below its threshold and truncates it. For example, 90 minutes gives
    /// TotalHours 1.5 and reads "1 hr ago", and 3.5 days reads "3 days ago". Seven days or more
    /// shows the local date as "dd MMM". A time in the future gives a negative age and reads "just
    /// now".
    /// </summary>
    private static string Relative(DateTimeOffset when)
    {
        var age = DateTimeOffset.Now - when.ToLocalTime();
        if (age.TotalMinutes < 1)  return "just now";
        if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes} min ago";
        if (age.TotalHours < 24)   return $"{(int)age.TotalHours} hr ago";
        if (age.TotalDays < 7)     return $"{(int)age.TotalDays} days ago";
        return when.ToLocalTime().ToString("dd MMM");
    }

    private void Check_Click(object sender, RoutedEventArgs e) => Refresh();

    private void AddBackup_Click(object sender, RoutedEventArgs e) => Shell.Navigate("jobs");

    private static Brush Brush(string key) => Tokens.Resolve(key);

    /// <summary>
    /// Icons are loaded from the app package's Assets/Icons folder through an ms-appx URI.
    /// </summary>
    private static SvgImageSource Artwork(string file) =>
        new(new Uri("ms-appx:///Assets/Icons/" + file));

    /// <summary>
    /// Navigation relies on App.MainWindow being a MainWindow; the cast throws if it is not.
    /// </summary>
    private static MainWindow Shell => (MainWindow)App.MainWindow;
}
