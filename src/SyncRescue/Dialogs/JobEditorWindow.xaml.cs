/*
 * Edits a backup job in its own window and reports through a task whether the user saved. Populate
 * copies the job into the form, and Save_Click validates and writes the form back into the same
 * job object before closing. Destination adds, edits and removes go into the job's destination
 * list at once, not at save time, and the visible rows are rebuilt from that list after each
 * change. Any close without a save completes the task with false.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SyncRescue.Core.Models;
using SyncRescue.Services;
using SyncRescue.ViewModels;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace SyncRescue.Dialogs;

public sealed partial class JobEditorWindow : Window
{
    /// <summary>
    /// The job is changed in place, so the caller sees the edits through its own reference.
    /// </summary>
    private readonly BackupJob _job;
    /// <summary>
    /// Completed exactly once: true from Save_Click, or false from the Closed handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result = new();
    /// <summary>
    /// Row wrappers for the list view, always rebuilt from _job.Destinations rather than edited on
    /// their own.
    /// </summary>
    private readonly List<DestinationRow> _destinations = [];
    /// <summary>
    /// Set before Close so the Closed handler does not try to report false.
    /// </summary>
    private bool _saved;

    public JobEditorWindow(BackupJob job, bool isNew)
    {
        InitializeComponent();
        _job = job;
        if (Content is FrameworkElement root) root.RequestedTheme = ThemeService.CurrentElementTheme;
        Title = isNew ? "Add backup job" : "Edit backup job";
        TitleText.Text = Title;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(840, 800));
        // Closing the window without saving, by its close button or by Cancel, completes the task
        // with false; Closed follows Close() too, where AppWindow.Closing does not. TrySetResult
        // keeps this from clashing with the true that Save_Click sets before it calls Close.
        Closed += (_, _) => { if (!_saved) _result.TrySetResult(false); };
        Populate();
    }

    /// <summary>
    /// Returns without blocking; the task finishes only when the window saves or closes.
    /// </summary>
    public Task<bool> ShowAsync()
    {
        Activate();
        return _result.Task;
    }

    private void Populate()
    {
        NameBox.Text = _job.Name;
        SourceBox.Text = _job.SourcePath;
        // The index order must match the reverse mapping in Save_Click and the order of the box's
        // items; any other mode shows as index 0.
        ModeBox.SelectedIndex = _job.Mode switch { SyncMode.Versioned => 1, SyncMode.Mirror => 2, _ => 0 };
        ScheduleBox.SelectedIndex = _job.Schedule.Kind switch
        {
            ScheduleKind.Interval => 1,
            ScheduleKind.DailyAt => 2,
            ScheduleKind.Weekly => 3,
            ScheduleKind.AfterStartup => 4,
            _ => 0
        };
        // A stored interval of 0 or less is shown as 1.
        IntervalBox.Value = Math.Max(1, _job.Schedule.IntervalMinutes);
        HourBox.Value = _job.Schedule.Hour;
        MinuteBox.Value = _job.Schedule.Minute;
        // Monday and any unlisted value map to 0, which Save_Click turns back into Monday.
        DayBox.SelectedIndex = _job.Schedule.DayOfWeek switch
        {
            DayOfWeek.Tuesday => 1,
            DayOfWeek.Wednesday => 2,
            DayOfWeek.Thursday => 3,
            DayOfWeek.Friday => 4,
            DayOfWeek.Saturday => 5,
            DayOfWeek.Sunday => 6,
            _ => 0
        };
        // One exclude per line; Save_Click splits the lines back into the list.
        ExcludesBox.Text = string.Join(Environment.NewLine, _job.Excludes);
        _destinations.Clear();
        _destinations.AddRange(_job.Destinations.Select(destination => new DestinationRow(destination)));
        DestinationsList.ItemsSource = _destinations;
        UpdateScheduleFields();
    }

    private void ScheduleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged may fire while InitializeComponent is still building the tree, before
        // ScheduleFields exists.
        if (ScheduleFields is not null) UpdateScheduleFields();
    }

    private void UpdateScheduleFields()
    {
        var kind = ScheduleBox.SelectedIndex;
        // For example, index 2 (daily) shows hour and minute, 3 (weekly) adds the day, 1 shows
        // only the interval, and 0 or 4 hide everything.
        ScheduleFields.Visibility = kind is 0 or 4 ? Visibility.Collapsed : Visibility.Visible;
        IntervalPanel.Visibility = kind == 1 ? Visibility.Visible : Visibility.Collapsed;
        DayPanel.Visibility = kind == 3 ? Visibility.Visible : Visibility.Collapsed;
        HourPanel.Visibility = kind is 2 or 3 ? Visibility.Visible : Visibility.Collapsed;
        MinutePanel.Visibility = kind is 2 or 3 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // In a desktop WinUI app the picker must be tied to this window's handle before it is
        // shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var folder = await picker.PickSingleFolderAsync();
        // A cancelled pick returns null and leaves the current text.
        if (folder is not null) SourceBox.Text = folder.Path;
    }

    private async void AddDestination_Click(object sender, RoutedEventArgs e)
    {
        var destination = new DestinationSettings { Name = "New destination", RetryCount = AppServices.Current.Settings.DefaultRetries };
        var dialog = new DestinationDialog(destination) { XamlRoot = RootGrid.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        _job.Destinations.Add(destination);
        _destinations.Add(new DestinationRow(destination));
        RefreshDestinations();
    }

    private async void EditDestination_Click(object sender, RoutedEventArgs e)
    {
        if (DestinationsList.SelectedItem is not DestinationRow row) return;
        // A JSON round trip gives a deep copy, so edits in the dialog touch nothing until they are
        // confirmed; the copy keeps the same Id for the lookup below.
        var copy = System.Text.Json.JsonSerializer.Deserialize<DestinationSettings>(System.Text.Json.JsonSerializer.Serialize(row.Destination, SyncRescue.Core.Storage.JsonStore.Options), SyncRescue.Core.Storage.JsonStore.Options);
        if (copy is null) return;
        var dialog = new DestinationDialog(copy) { XamlRoot = RootGrid.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var index = _job.Destinations.FindIndex(destination => destination.Id == row.Destination.Id);
        // If no destination with that Id is left, the edited copy is dropped.
        if (index >= 0) _job.Destinations[index] = copy;
        RefreshDestinations();
    }

    private void RemoveDestination_Click(object sender, RoutedEventArgs e)
    {
        if (DestinationsList.SelectedItem is not DestinationRow row) return;
        _job.Destinations.RemoveAll(destination => destination.Id == row.Destination.Id);
        RefreshDestinations();
    }

    private void RefreshDestinations()
    {
        _destinations.Clear();
        _destinations.AddRange(_job.Destinations.Select(destination => new DestinationRow(destination)));
        // The same List instance raises no change events, so the source is reset to make the view
        // read it again.
        DestinationsList.ItemsSource = null;
        DestinationsList.ItemsSource = _destinations;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            // The message is shown without awaiting it, and the window stays open for correction.
            _ = ShowValidation("Give the job a name.");
            return;
        }
        if (string.IsNullOrWhiteSpace(SourceBox.Text))
        {
            _ = ShowValidation("Choose the source folder.");
            return;
        }
        _job.Name = NameBox.Text.Trim();
        _job.SourcePath = SourceBox.Text.Trim();
        _job.Mode = ModeBox.SelectedIndex switch { 1 => SyncMode.Versioned, 2 => SyncMode.Mirror, _ => SyncMode.Sync };
        _job.Schedule.Kind = ScheduleBox.SelectedIndex switch { 1 => ScheduleKind.Interval, 2 => ScheduleKind.DailyAt, 3 => ScheduleKind.Weekly, 4 => ScheduleKind.AfterStartup, _ => ScheduleKind.Manual };
        // An empty NumberBox gives NaN, so a cleared box keeps the value the job already had.
        _job.Schedule.IntervalMinutes = (int)Math.Max(1, double.IsNaN(IntervalBox.Value) ? _job.Schedule.IntervalMinutes : IntervalBox.Value);
        // A fractional value is truncated by the cast, for example 7.9 becomes 7.
        _job.Schedule.Hour = double.IsNaN(HourBox.Value) ? _job.Schedule.Hour : (int)HourBox.Value;
        _job.Schedule.Minute = double.IsNaN(MinuteBox.Value) ? _job.Schedule.Minute : (int)MinuteBox.Value;
        _job.Schedule.DayOfWeek = DayBox.SelectedIndex switch { 1 => DayOfWeek.Tuesday, 2 => DayOfWeek.Wednesday, 3 => DayOfWeek.Thursday, 4 => DayOfWeek.Friday, 5 => DayOfWeek.Saturday, 6 => DayOfWeek.Sunday, _ => DayOfWeek.Monday };
        // Cleared so that no run time computed from the old schedule remains.
        _job.Schedule.NextRunAt = null;
        // Splitting on both CR and LF leaves an empty entry between them for each CRLF pair, which
        // RemoveEmptyEntries drops.
        _job.Excludes = ExcludesBox.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        _job.UpdatedAt = DateTimeOffset.UtcNow;
        _saved = true;
        _result.TrySetResult(true);
        Close();
    }

    private async Task ShowValidation(string message)
    {
        // A ContentDialog needs a XamlRoot to show, and it takes the app's current theme so it
        // matches the window.
        var dialog = new ContentDialog { Title = "Backup job", Content = message, CloseButtonText = "OK", XamlRoot = RootGrid.XamlRoot };
        dialog.RequestedTheme = ThemeService.CurrentElementTheme;
        _ = await dialog.ShowAsync();
    }
}
