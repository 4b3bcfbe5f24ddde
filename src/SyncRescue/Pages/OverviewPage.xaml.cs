/*
 * Fills the overview dashboard from the shared app services: the last successful backup, job and
 * destination counts, a health card, the first four jobs with per-job Run buttons, and the first
 * four run records. Refresh gathers the data once on each Loaded event and hands counts and lists
 * to SetHealth, BuildJobs and BuildActivity, which clear and rebuild their panels so repeated
 * refreshes never stack rows. The two SizeChanged handlers share one narrow/wide flag and reflow
 * both card grids together. Button handlers forward to the main window, either to start runs or to
 * navigate by page key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using SyncRescue.Core.Models;
using SyncRescue.Services;

namespace SyncRescue.Pages;

public sealed partial class OverviewPage : Page, IRefreshable
{
	public OverviewPage()
	{
		InitializeComponent();
		// Refresh runs on every Loaded event, so each return to this page rebuilds the counts and
		// panels from current data.
		Loaded += (_, _) => Refresh();
	}

	public void Refresh()
	{
		var services = AppServices.Current;
		var jobs = services.Jobs;
		var destinations = jobs.SelectMany(job => job.Destinations).ToList();
		// Only these 200 records are seen here, so the failed-run count in the health card covers
		// at most 200 runs.
		var runs = services.History.List(200);

		// Newest "success" time across all destinations. DefaultIfEmpty keeps Max from throwing on
		// an empty list, and it yields default(DateTimeOffset). So "no successful destination" and
		// "default" are the same value, and the last backup text below shows "Never" for it.
		var lastSuccess = destinations
			.Where(destination => destination.LastRunAt != null && destination.LastStatus == "success")
			.Select(destination => destination.LastRunAt!.Value)
			.DefaultIfEmpty()
			.Max();

		LastBackupText.Text = lastSuccess == default ? "Never" : Relative(lastSuccess);
		JobsCountText.Text = jobs.Count.ToString();
		// Counts only enabled destinations, while the subtitle and health card use the total
		// including disabled ones.
		DestinationsCountText.Text = destinations.Count(destination => destination.Enabled).ToString();
		JobsBadge.Text = jobs.Count.ToString();

		// Counts failures across every destination, disabled ones included, and this same number
		// drives both the warnings card and the health state.
		var failedDestinations = destinations.Count(destination => destination.LastStatus == "failed");
		var failedRuns = runs.Count(run => run.Result == RunResult.Failed);
		WarningsCountText.Text = failedDestinations.ToString();

		// Example: 1 enabled job out of 3 with 5 destinations gives "1 active job · 3 total · 5
		// destinations".
		SubtitleText.Text = $"{jobs.Count(job => job.Enabled)} active {(jobs.Count(job => job.Enabled) == 1 ? "job" : "jobs")} · {jobs.Count} total · {destinations.Count} destinations";

		SetHealth(jobs.Count, destinations.Count, failedDestinations, failedRuns);
		BuildJobs(services, jobs);
		BuildActivity(runs);
	}

	/// <summary>
	/// The title text is picked in priority order: no jobs first, then any failed destination, then
	/// the all-clear message.
	/// </summary>
	private void SetHealth(int jobCount, int destinationCount, int failedDestinations, int failedRuns)
	{
		var accent = Brush("AccentBrush");
		var success = Brush("SuccessBrush");
		var danger = Brush("DangerBrush");
		var idle = Brush("IdleBrush");

		string title;
		string detail;
		// True exactly when the else branch below is taken, so a page with no jobs still shows the
		// warning artwork.
		bool healthy = failedDestinations == 0 && jobCount > 0;

		if (jobCount == 0)
		{
			title = "No backups yet";
			detail = "Add a backup to protect a folder.";
		}
		else if (failedDestinations > 0)
		{
			title = "A destination needs attention";
			detail = "Reconnect the drive or share to continue.";
		}
		else
		{
			title = "All backups are up to date";
			detail = "The next scheduled run will start on its own.";
		}

		HealthTitle.Text = title;
		HealthDetail.Text = detail;
		HealthImage.Source = Artwork(healthy ? "health-ok.svg" : "health-warn.svg");

		HealthFacts.Children.Clear();
		HealthFacts.Children.Add(Fact($"{jobCount} {(jobCount == 1 ? "job" : "jobs")}", null));
		HealthFacts.Children.Add(Fact($"{destinationCount} {(destinationCount == 1 ? "destination" : "destinations")}", null));
		// The failed-runs fact is added only when there is at least one, and it is the only fact
		// drawn in the danger colour.
		if (failedRuns > 0)
		{
			HealthFacts.Children.Add(Fact($"{failedRuns} failed {(failedRuns == 1 ? "run" : "runs")}", danger));
		}

		// With no jobs there is nothing to run, so the health card's run button is disabled.
		HealthRunButton.IsEnabled = jobCount > 0;
	}

	/// <summary>
	/// A null colour falls back to the secondary text brush.
	/// </summary>
	private static TextBlock Fact(string text, Brush? colour = null) => new()
	{
		Text = text,
		FontSize = 13,
		FontWeight = Microsoft.UI.Text.FontWeights.Medium,
		Foreground = colour ?? Brush("TextFillColorSecondaryBrush")
	};


	/// <summary>
	/// Starts false, so the layout defined in XAML is the wide one, and a first wide measurement
	/// returns early without touching the grids.
	/// </summary>
	private bool _narrow;

	private void Metrics_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyWidth(e.NewSize.Width);

	private void Lists_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyWidth(e.NewSize.Width);

	/// <summary>
	/// One call reflows both the metric grid and the list grid; whichever handler fires second sees
	/// the flag already set and returns early.
	/// </summary>
	private void ApplyWidth(double width)
	{
		// Reflow the cards at narrow widths, so no card is crushed.
		bool narrow = width < 760;
		// Skipping when the mode is unchanged avoids resetting columns and rows on every pixel of
		// a resize.
		if (narrow == _narrow)
		{
			return;
		}

		_narrow = narrow;

		var star = new GridLength(1, GridUnitType.Star);
		var zero = new GridLength(0);
		// Narrow mode collapses columns 2 and 3 to zero width and moves the destinations and
		// warnings cards into row 1 under columns 0 and 1.
		MetricCol2.Width = narrow ? zero : star;
		MetricCol3.Width = narrow ? zero : star;
		Grid.SetColumn(MetricDestinations, narrow ? 0 : 2);
		Grid.SetRow(MetricDestinations, narrow ? 1 : 0);
		Grid.SetColumn(MetricWarnings, narrow ? 1 : 3);
		Grid.SetRow(MetricWarnings, narrow ? 1 : 0);

		// The activity list drops below the jobs list in the same way, into row 1 of column 0.
		ListsColB.Width = narrow ? zero : star;
		Grid.SetColumn(ActivityColumn, narrow ? 0 : 1);
		Grid.SetRow(ActivityColumn, narrow ? 1 : 0);
	}

	private void BuildJobs(AppServices services, IReadOnlyList<BackupJob> jobs)
	{
		JobsPanel.Children.Clear();
		if (jobs.Count == 0)
		{
			JobsPanel.Children.Add(EmptyRow("No jobs yet. Add your first backup."));
			return;
		}

		// Shows at most 4 jobs. The same bound is repeated below to decide the dividers, so change
		// both together.
		for (var index = 0; index < Math.Min(jobs.Count, 4); index++)
		{
			// Jobs are taken in list order, so only the first four appear.
			var job = jobs[index];
			var row = new Grid
			{
				Padding = new Thickness(14, 10, 14, 10)
			};
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			var icon = new Image
			{
				Width = 16,
				Height = 16,
				Source = Artwork("row-job.svg"),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(icon, 0);
			row.Children.Add(icon);

			// Title is the job name, muted detail is the destination count and mode.
			var text = new StackPanel
			{
				Margin = new Thickness(10, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Center
			};
			text.Children.Add(new TextBlock
			{
				Text = job.Name,
				FontSize = 16,
				FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
				Foreground = Brush("LabelBrush")
			});
			// The detail line counts only enabled destinations.
			var enabledDestinations = job.Destinations.Count(destination => destination.Enabled);
			text.Children.Add(new TextBlock
			{
				Text = $"{enabledDestinations} {(enabledDestinations == 1 ? "destination" : "destinations")} · {ModeName(job.Mode)}",
				FontSize = 13,
				Foreground = Brush("TextFillColorSecondaryBrush")
			});
			Grid.SetColumn(text, 1);
			row.Children.Add(text);

			// Unlike the page-wide last backup, this takes the newest run time of any status, so a
			// job whose last run failed still shows a time rather than "Never".
			var lastRun = job.Destinations
				.Where(destination => destination.LastRunAt != null)
				.Select(destination => destination.LastRunAt!.Value)
				.DefaultIfEmpty()
				.Max();
			var lastText = new TextBlock
			{
				Text = lastRun == default ? "Never" : Relative(lastRun),
				FontSize = 13,
				Foreground = Brush("TextFillColorTertiaryBrush"),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(8, 0, 10, 0)
			};
			Grid.SetColumn(lastText, 2);
			row.Children.Add(lastText);

			// Any failed destination, enabled or not, turns the dot red.
			var warning = job.Destinations.Any(destination => destination.LastStatus == "failed");
			var dot = new Ellipse
			{
				Width = 7,
				Height = 7,
				Fill = warning ? Brush("DangerBrush") : Brush("SuccessBrush"),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(dot, 3);
			row.Children.Add(dot);

			var run = new Button
			{
				Content = "Run",
				Height = 26,
				Padding = new Thickness(8, 0, 8, 0),
				FontSize = 13,
				Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
				BorderThickness = new Thickness(0),
				Foreground = Brush("TextFillColorSecondaryBrush"),
				Tag = job
			};
			ToolTipService.SetToolTip(run, "Run " + job.Name + " now");
			AutomationProperties.SetName(run, "Run " + job.Name + " now");
			run.Click += RunJob_Click;
			Grid.SetColumn(run, 4);
			row.Children.Add(run);

			JobsPanel.Children.Add(row);
			// A divider goes only between rows, so 3 jobs give 3 rows and 2 dividers.
			if (index < Math.Min(jobs.Count, 4) - 1)
			{
				JobsPanel.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
				{
					Height = 1,
					Fill = Brush("DividerStrokeColorDefaultBrush"),
					Margin = new Thickness(14, 0, 14, 0)
				});
			}
		}

	}

	private void BuildActivity(IReadOnlyList<RunRecord> runs)
	{
		ActivityPanel.Children.Clear();
		// The first four records as History.List returned them; no sorting is done here.
		var recent = runs.Take(4).ToList();
		if (recent.Count == 0)
		{
			ActivityPanel.Children.Add(EmptyRow("No runs yet. Run a backup once by hand."));
			return;
		}

		for (var index = 0; index < recent.Count; index++)
		{
			var run = recent[index];
			var row = new Grid
			{
				Padding = new Thickness(14, 10, 14, 10)
			};
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			var dot = new Ellipse
			{
				Width = 7,
				Height = 7,
				Fill = run.Result == RunResult.Success ? Brush("SuccessBrush") : run.Result == RunResult.Failed ? Brush("DangerBrush") : Brush("WarningBrush"),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(dot, 0);
			row.Children.Add(dot);

			// "Job → destination", then the failure reason when the run failed.
			var lines = new StackPanel
			{
				Margin = new Thickness(9, 0, 0, 0),
				Spacing = 2
			};

			var title = new TextBlock { FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis };
			title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = run.JobName, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Brush("LabelBrush") });
			title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  →  " + run.DestinationName, Foreground = Brush("TextFillColorSecondaryBrush") });
			lines.Children.Add(title);
			if (run.Result == RunResult.Failed)
			{
				lines.Children.Add(new TextBlock
				{
					Text = run.Error ?? "The run failed.",
					FontSize = 13,
					Foreground = Brush("DangerBrush"),
					TextTrimming = TextTrimming.CharacterEllipsis
				});
			}
			Grid.SetColumn(lines, 1);
			row.Children.Add(lines);

			var detail = new TextBlock
			{
				Text = Relative(run.StartedAt),
				FontSize = 13,
				Foreground = Brush("TextFillColorTertiaryBrush"),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(8, 0, 0, 0)
			};
			Grid.SetColumn(detail, 2);
			row.Children.Add(detail);

			ActivityPanel.Children.Add(row);
			if (index < recent.Count - 1)
			{
				ActivityPanel.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
				{
					Height = 1,
					Fill = Brush("DividerStrokeColorDefaultBrush"),
					Margin = new Thickness(14, 0, 14, 0)
				});
			}
		}

	}

	private static TextBlock EmptyRow(string message) => new()
	{
		Text = message,
		FontSize = 14,
		TextWrapping = TextWrapping.Wrap,
		Foreground = Brush("TextFillColorSecondaryBrush"),
		Margin = new Thickness(14, 16, 14, 16)
	};

	/// <summary>
	/// Any value other than Mirror or Versioned, including values with no name, is labelled
	/// "Incremental".
	/// </summary>
	private static string ModeName(SyncMode mode) => mode switch
	{
		SyncMode.Mirror => "Mirror",
		SyncMode.Versioned => "Versioned",
		_ => "Incremental"
	};

	private static string Relative(DateTimeOffset when)
	{
		// A time in the future gives a negative span, which falls into the "just now" case.
		var elapsed = DateTimeOffset.Now - when.ToLocalTime();
		if (elapsed.TotalMinutes < 1)
		{
			return "just now";
		}
		// Each step truncates: 90 minutes fails the minute check, and TotalHours 1.5 becomes "1 hr
		// ago"; 50 hours becomes "2 days ago".
		if (elapsed.TotalMinutes < 60)
		{
			return $"{(int)elapsed.TotalMinutes} min ago";
		}
		if (elapsed.TotalHours < 24)
		{
			return $"{(int)elapsed.TotalHours} hr ago";
		}
		if (elapsed.TotalDays < 7)
		{
			return $"{(int)elapsed.TotalDays} days ago";
		}
		// Seven days or more shows day and abbreviated month only, with no year.
		return when.ToLocalTime().ToString("dd MMM");
	}

	/// <summary>
	/// Every colour on this page comes through this key lookup, so a key must exist in Tokens for
	/// the page to draw.
	/// </summary>
	private static Brush Brush(string key) => Tokens.Resolve(key);

	/// <summary>
	/// Icons load from the Assets/Icons folder of the app package through an ms-appx URI.
	/// </summary>
	private static Microsoft.UI.Xaml.Media.Imaging.SvgImageSource Artwork(string file) =>
		new(new Uri("ms-appx:///Assets/Icons/" + file));

	/// <summary>
	/// The cast throws if App.MainWindow is not a MainWindow, and every button handler below goes
	/// through it.
	/// </summary>
	private static MainWindow Shell => (MainWindow)App.MainWindow;

	private async void RunAll_Click(object sender, RoutedEventArgs e) => await Shell.RunAllAsync(false);

	private async void RunJob_Click(object sender, RoutedEventArgs e)
	{
		// The pattern requires a Button whose Tag holds a BackupJob; any other sender is ignored.
		if (sender is Button { Tag: BackupJob job })
		{
			await Shell.RunJobCoreAsync(job, RunTrigger.Manual, false);
		}
	}

	/// <summary>
	/// Add-backup and open-jobs both navigate to the same "jobs" page key.
	/// </summary>
	private void AddBackup_Click(object sender, RoutedEventArgs e) => Shell.Navigate("jobs");

	private void Support_Click(object sender, RoutedEventArgs e) => Shell.Navigate("support");

	private void OpenJobs_Click(object sender, RoutedEventArgs e) => Shell.Navigate("jobs");

	private void OpenActivity_Click(object sender, RoutedEventArgs e) => Shell.Navigate("activity");
}
