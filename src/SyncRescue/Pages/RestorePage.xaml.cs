/*
 * Lets the user pick a backup folder and a target folder, checks them, then copies the backup into
 * the target on a background thread while a status text shows progress. The browse buttons fill
 * the two text boxes through a folder picker tied to the main window, and the restore handler
 * reads whatever those boxes hold.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SyncRescue.Services;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SyncRescue.Pages;

public sealed partial class RestorePage : Page, IRefreshable
{
    public RestorePage()
    {
        InitializeComponent();
    }

    public void Refresh() { }

    private async void BrowseSource_Click(object sender, RoutedEventArgs e)
        => SourceBox.Text = await PickFolderAsync() ?? SourceBox.Text;

    private async void BrowseTarget_Click(object sender, RoutedEventArgs e)
        => TargetBox.Text = await PickFolderAsync() ?? TargetBox.Text;

    private static async Task<string?> PickFolderAsync()
    {
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // A desktop app must link the picker to a window handle before showing it.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        return (await picker.PickSingleFolderAsync())?.Path;
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var source = SourceBox.Text.Trim();
        var target = TargetBox.Text.Trim();
        if (!Directory.Exists(source))
        {
            RestoreStatusText.Text = "Choose the backup folder to restore from.";
            return;
        }

        if (string.IsNullOrWhiteSpace(target))
        {
            RestoreStatusText.Text = "Choose where the files should be restored.";
            return;
        }

        var sep = Path.DirectorySeparatorChar;
        // Adding one separator makes the prefix check match whole folders: for source C:\Backup,
        // the target C:\Backup2\ passes, but C:\Backup\sub\ or C:\Backup itself is rejected.
        var sourceFull = Path.GetFullPath(source).TrimEnd(sep) + sep;
        var targetFull = Path.GetFullPath(target).TrimEnd(sep) + sep;
        if (targetFull.StartsWith(sourceFull, StringComparison.OrdinalIgnoreCase))
        {
            RestoreStatusText.Text = "The restore target cannot be inside the backup folder.";
            return;
        }

        // Stays disabled until the finally block, so a second restore cannot overlap.
        RestoreButton.IsEnabled = false;
        RestoreStatusText.Text = "Restoring...";
        try
        {
            var overwrite = OverwriteCheck.IsChecked ?? false;
            // A Progress created on the UI thread posts each report back to it, so the copy
            // running in Task.Run can update the text.
            var progress = new Progress<(int copied, string file)>(update =>
            {
                RestoreStatusText.Text = $"{update.copied} files copied. {update.file}";
            });
            var copied = await Task.Run(() => RestoreService.CopyDirectory(source, target, overwrite, progress));
            RestoreStatusText.Text = $"Restored {copied} files to {target}.";
        }
        catch (Exception ex)
        {
            RestoreStatusText.Text = "Restore failed: " + ex.Message;
        }
        finally
        {
            RestoreButton.IsEnabled = true;
        }
    }
}
