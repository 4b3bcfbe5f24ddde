/*
 * Shows up to 300 recorded runs from the shared history service in a list that is rebuilt on load
 * and by the refresh button. The selected run's log can be opened with its default app, and
 * clearing the history asks for confirmation first, then reloads the list.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SyncRescue.Services;
using SyncRescue.ViewModels;

namespace SyncRescue.Pages;

public sealed partial class ActivityPage : Page, IRefreshable
{
    /// <summary>
    /// Reused across refreshes: Refresh clears and refills it before rebinding.
    /// </summary>
    private readonly List<RunRow> _rows = new();

    public ActivityPage()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    public void Refresh()
    {
        _rows.Clear();
        // Only the first 300 entries that History.List returns are wrapped as rows.
        _rows.AddRange(AppServices.Current.History.List(300).Select(run => new RunRow(run)));
        // Detach and reattach so the ListView rebuilds rather than diffing.
        ActivityList.ItemsSource = null;
        ActivityList.ItemsSource = _rows;
        StatusText.Text = _rows.Count switch
        {
            0 => "No runs yet. Run a job to see its history here.",
            1 => "1 run recorded.",
            _ => $"{_rows.Count} runs recorded.",
        };
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        if (ActivityList.SelectedItem is not RunRow row)
        {
            return;
        }
        var path = row.Run.LogPath;
        // A missing or deleted log file is silently ignored.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }
        try
        {
            // UseShellExecute lets the shell pick the program for the log's file type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No handler registered for the file type. Not fatal.
        }
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (App.MainWindow is not MainWindow main)
        {
            return;
        }
        if (!await main.ConfirmAsync("Clear history", "Remove every recorded run? The logs stay on disk.", "Clear"))
        {
            return;
        }
        // After clearing, Refresh rebinds the list and updates the status text.
        AppServices.Current.History.Clear();
        Refresh();
    }
}
