/*
 * Settings screen that copies the shared app settings and the licence, Google and update services
 * into its controls, and writes the user's edits back. Refresh fills every control while _loading
 * is set, so handlers fired by those changes can ignore them. The action handlers call the async
 * services and report the outcome with SetMessage or a status text. After a licence or theme
 * change they reload this page and ask the main window to refresh. Save_Click reads the boxes
 * back, parses numbers with fallbacks, persists them and reloads the page, and Tab_Click swaps the
 * visible panel by button tag.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using SyncRescue.Core.Licensing;
using SyncRescue.Core.Rsync;
using SyncRescue.Core.Updates;
using SyncRescue.Services;

namespace SyncRescue.Pages;

public sealed partial class SettingsPage : Page, IRefreshable
{
    /// <summary>
    /// True only while Refresh runs, so ThemeBox_SelectionChanged skips the selection change that
    /// Refresh itself makes instead of re-applying and saving the theme.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Blocks a second install while a download runs; it is reset only on failure, because success
    /// ends with the app exiting.
    /// </summary>
    private bool _installing;

    public SettingsPage()
    {
        InitializeComponent();
        // The controls are filled on every Loaded event rather than once, so changes made
        // elsewhere appear when the page is shown again.
        Loaded += (_, _) => Refresh();
    }

    public void Refresh()
    {
        var settings = AppServices.Current.Settings;
        var licence = AppServices.Current.LicenceState;
        // Set before any control is touched, because the ThemeBox index assignment below raises
        // SelectionChanged.
        _loading = true;

        // The key held by the licence service wins, and the settings copy is used only when that
        // is null.
        LicenceKeyBox.Text = AppServices.Current.Licence.StoredKey ?? settings.LicenceKey;
        DeviceIdText.Text = AppServices.Current.Licence.DeviceId;
        var (pill, background, foreground) = Tone(licence);
        LicencePillText.Text = pill;
        LicencePill.Background = (Brush)Application.Current.Resources[background];
        LicencePillText.Foreground = (Brush)Application.Current.Resources[foreground];
        // With no key stored, a fixed sentence replaces the state's label.
        LicenceDetail.Text = licence.Kind == LicenceStateKind.None ? "No key stored on this PC." : licence.Label;

        RsyncPathBox.Text = settings.RsyncPath;
        SshPathBox.Text = settings.SshPath;
        BandwidthBox.Text = settings.BandwidthLimitKbps.ToString();
        RetryBox.Text = settings.DefaultRetries.ToString();
        RetentionBox.Text = settings.HistoryRetentionDays.ToString();
        StartWithWindowsCheck.IsChecked = settings.StartWithWindows;
        CloseToTrayCheck.IsChecked = settings.CloseToTray;
        NotifyFailureCheck.IsChecked = settings.NotifyOnFailure;
        NotifySuccessCheck.IsChecked = settings.NotifyOnSuccess;
        AutoUpdateCheck.IsChecked = settings.AutoCheckUpdates;
        VersionPillText.Text = "Version " + AppServices.Current.AppVersion;
        // A null result means no rsync was found; otherwise the returned path is shown as the one
        // in use.
        var rsync = RsyncLocator.Find(settings);
        RsyncStatusText.Text = rsync == null
            ? "The bundled rsync is missing. Reinstall SyncRescue, or choose rsync.exe below."
            : "Using " + rsync;
        // Must mirror the reverse mapping in ThemeBox_SelectionChanged: Light is 1, Dark is 2, and
        // any other normalised value is 0 (System).
        ThemeBox.SelectedIndex = ThemeService.Normalize(settings.Theme) switch
        {
            "Light" => 1,
            "Dark" => 2,
            _ => 0
        };
        RefreshGoogle();
        // A pending update held by the main window is shown in full; otherwise only the last check
        // time, in local time, is shown, or "Not checked yet." when none is recorded.
        if (App.MainWindow is MainWindow main && main.PendingUpdate is { } pending)
        {
            ShowUpdate(pending);
        }
        else
        {
            UpdateStatusText.Text = settings.LastUpdateCheck is { } last
                ? $"Last checked {last.ToLocalTime():dd MMM, HH:mm}."
                : "Not checked yet.";
        }
        // Cleared last, after all programmatic control changes have raised their events.
        _loading = false;
    }

    private void RefreshGoogle()
    {
        var google = AppServices.Current.Google;
        // Signed in with a blank email still reads "Signed in"; the two buttons are enabled
        // oppositely, so only the action that applies can be chosen.
        GoogleAccountText.Text = google.IsSignedIn
            ? (string.IsNullOrWhiteSpace(google.Email) ? "Signed in" : google.Email!)
            : "Not signed in";
        GoogleSignInButton.IsEnabled = !google.IsSignedIn;
        GoogleSignOutButton.IsEnabled = google.IsSignedIn;
    }

    /// <summary>
    /// Maps the licence kind to pill text plus two resource keys that Refresh looks up in the
    /// application resources. Active gets the success brushes and GracePeriod the caution ones.
    /// Expired, Revoked, Invalid and any other kind, None included, get the critical ones, with
    /// "Not activated" as the text for the rest.
    /// </summary>
    private static (string Pill, string Background, string Foreground) Tone(LicenceState licence) => licence.Kind switch
    {
        LicenceStateKind.Active => ("Activated", "SystemFillColorSuccessBackgroundBrush", "SystemFillColorSuccessBrush"),
        LicenceStateKind.GracePeriod => ("Grace period", "SystemFillColorCautionBackgroundBrush", "SystemFillColorCautionBrush"),
        LicenceStateKind.Expired => ("Expired", "SystemFillColorCriticalBackgroundBrush", "SystemFillColorCriticalBrush"),
        LicenceStateKind.Revoked => ("Revoked", "SystemFillColorCriticalBackgroundBrush", "SystemFillColorCriticalBrush"),
        LicenceStateKind.Invalid => ("Invalid key", "SystemFillColorCriticalBackgroundBrush", "SystemFillColorCriticalBrush"),
        _ => ("Not activated", "SystemFillColorCriticalBackgroundBrush", "SystemFillColorCriticalBrush"),
    };

    private void SetMessage(TextBlock target, string message, bool error)
    {
        target.Text = message;
        // An empty or whitespace message collapses the block, so passing an empty string hides it.
        target.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        target.Foreground = (Brush)Application.Current.Resources[error ? "SystemFillColorCriticalBrush" : "SystemFillColorSuccessBrush"];
    }

    private async void Paste_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var data = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            // When the clipboard holds no text, the key box is left untouched.
            if (!data.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
            {
                SetMessage(LicenceMessage, "The clipboard is empty.", true);
                return;
            }
            var text = await data.GetTextAsync();
            // The key is only placed in the box; nothing is activated until Activate is chosen.
            LicenceKeyBox.Text = text.Trim();
            SetMessage(LicenceMessage, "Key pasted. Choose Activate.", false);
        }
        catch
        {
            // Covers any failure, including one raised while awaiting the text.
            SetMessage(LicenceMessage, "The clipboard could not be read.", true);
        }
    }

    private void CopyDevice_Click(object sender, RoutedEventArgs e)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(AppServices.Current.Licence.DeviceId);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        SetMessage(LicenceMessage, "Device ID copied.", false);
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        SetMessage(LicenceMessage, "Contacting CylaLin...", false);
        try
        {
            // The raw box text is passed; only after this succeeds is anything saved.
            await AppServices.Current.Licence.ActivateAsync(LicenceKeyBox.Text);
            // Stores the service's key when it has one, otherwise the typed text trimmed and
            // upper-cased.
            AppServices.Current.Settings.LicenceKey = AppServices.Current.Licence.StoredKey
                ?? LicenceKeyBox.Text.Trim().ToUpperInvariant();
            AppServices.Current.SaveSettings();
            // Refresh rebuilds the pill from the new state before the message quotes the updated
            // label, and the main window is refreshed so other pages see the change.
            Refresh();
            SetMessage(LicenceMessage, "Activated. " + AppServices.Current.LicenceState.Label + ".", false);
            (App.MainWindow as MainWindow)?.RefreshAll();
        }
        catch (LicenceException exception)
        {
            // Licence errors are shown as their own message, while other exceptions get a "failed"
            // prefix.
            SetMessage(LicenceMessage, exception.Message, true);
        }
        catch (Exception exception)
        {
            SetMessage(LicenceMessage, "Activation failed. " + exception.Message, true);
        }
    }

    private async void RefreshLicence_Click(object sender, RoutedEventArgs e)
    {
        SetMessage(LicenceMessage, "Refreshing...", false);
        try
        {
            // Only the service state changes here; the saved key is left as it is.
            await AppServices.Current.Licence.RefreshAsync();
            Refresh();
            SetMessage(LicenceMessage, "Licence refreshed.", false);
            (App.MainWindow as MainWindow)?.RefreshAll();
        }
        catch (LicenceException exception)
        {
            SetMessage(LicenceMessage, exception.Message, true);
        }
        catch (Exception exception)
        {
            SetMessage(LicenceMessage, "Refresh failed. " + exception.Message, true);
        }
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation dialog needs the main window, so without one the click does nothing.
        if (App.MainWindow is not MainWindow main) return;
        // Cancelling leaves the licence and settings unchanged.
        if (!await main.ConfirmAsync("Deactivate", "Deactivate this PC? Backups stay blocked until you activate again.", "Deactivate")) return;
        SetMessage(LicenceMessage, "Deactivating...", false);
        try
        {
            await AppServices.Current.Licence.DeactivateAsync();
            // Cleared only after the service call succeeds; if DeactivateAsync throws, the saved
            // key stays.
            AppServices.Current.Settings.LicenceKey = string.Empty;
            AppServices.Current.SaveSettings();
            Refresh();
            SetMessage(LicenceMessage, "Deactivated. The key can now be used on another PC.", false);
            main.RefreshAll();
        }
        catch (Exception exception)
        {
            SetMessage(LicenceMessage, "Deactivation failed. " + exception.Message, true);
        }
    }

    private async void GoogleSignIn_Click(object sender, RoutedEventArgs e)
    {
        // The finally block re-enables the button through RefreshGoogle, which checks the actual
        // state, so it stays disabled only when sign-in succeeded.
        GoogleSignInButton.IsEnabled = false;
        SetMessage(GoogleMessage, "Waiting for the browser. Finish the sign-in there.", false);
        try
        {
            await AppServices.Current.Google.SignInAsync();
            SetMessage(GoogleMessage, "Signed in.", false);
        }
        catch (Core.Google.GoogleAuthException exception)
        {
            SetMessage(GoogleMessage, exception.Message, true);
        }
        catch (Exception exception)
        {
            SetMessage(GoogleMessage, "The sign-in failed. " + exception.Message, true);
        }
        finally
        {
            RefreshGoogle();
        }
    }

    private async void GoogleSignOut_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await AppServices.Current.Google.SignOutAsync();
            RefreshGoogle();
            SetMessage(GoogleMessage, "Signed out.", false);
        }
        catch (Exception exception)
        {
            SetMessage(GoogleMessage, "The sign-out failed. " + exception.Message, true);
        }
    }

    private async void BrowseRsync_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // A desktop WinUI picker must be tied to a window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!));
        picker.FileTypeFilter.Add(".exe");
        var file = await picker.PickSingleFileAsync();
        // A cancelled pick returns null and leaves the box unchanged; a chosen path is only
        // persisted by Save_Click.
        if (file != null) RsyncPathBox.Text = file.Path;
    }

    private void DetectRsync_Click(object sender, RoutedEventArgs e)
    {
        // A throwaway AppSettings holding only the typed path makes the search use the box's value
        // rather than the saved one; nothing is saved here.
        var found = RsyncLocator.Find(new Core.Models.AppSettings { RsyncPath = RsyncPathBox.Text.Trim() });
        if (found == null)
        {
            RsyncStatusText.Text = "No rsync.exe was found. Reinstall SyncRescue, or choose rsync.exe below.";
            return;
        }
        RsyncPathBox.Text = found;
        RsyncStatusText.Text = "Using " + found;
    }

    private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Any index other than 1 or 2, including -1 for no selection, means System.
        var theme = ThemeBox.SelectedIndex switch { 1 => "Light", 2 => "Dark", _ => "System" };
        // The theme takes effect and is saved at once, without the Save button.
        ThemeService.Apply(theme);
        AppServices.Current.Settings.Theme = theme;
        AppServices.Current.SaveSettings();
        SaveStatusText.Text = "Theme set to " + theme + ".";
        (App.MainWindow as MainWindow)?.RefreshAll();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (App.MainWindow is not MainWindow main) return;
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatusText.Text = "Checking...";
        try
        {
            // After the manual check, PendingUpdate is read to decide what to show.
            await main.CheckForUpdatesAsync(manual: true);
            if (main.PendingUpdate is { } update)
            {
                ShowUpdate(update);
            }
            else
            {
                // Hides a panel that an earlier check may have shown.
                UpdatePanel.Visibility = Visibility.Collapsed;
                UpdateStatusText.Text = $"You are up to date. Checked {DateTime.Now:dd MMM, HH:mm}.";
            }
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private void ShowUpdate(UpdateInfo update)
    {
        // The size label is appended after a middle dot only when it is not blank, and blank notes
        // are replaced by a generic sentence.
        UpdateTitleText.Text = string.IsNullOrWhiteSpace(update.SizeLabel)
            ? "Version " + update.DisplayVersion + " is available"
            : "Version " + update.DisplayVersion + " is available · " + update.SizeLabel;
        UpdateNotesText.Text = string.IsNullOrWhiteSpace(update.Notes)
            ? "A newer version is ready to download and install."
            : update.Notes;
        UpdatePanel.Visibility = Visibility.Visible;
        // Stamped with the current time, so when Refresh calls this it shows when the page was
        // refreshed.
        UpdateStatusText.Text = $"New version found {DateTime.Now:dd MMM, HH:mm}.";
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Requires the main window, a pending update and no install already running.
        if (App.MainWindow is not MainWindow main || main.PendingUpdate is not { } update || _installing) return;
        _installing = true;
        InstallUpdateButton.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.Value = 0;
        UpdateProgressText.Text = "Downloading...";
        try
        {
            // Progress<T> posts callbacks to the context it was created on, here the UI thread, so
            // controls can be updated directly. The value is a fraction: 0.42 shows as about 42 %
            // under P0, and 1 or more switches to the checking text.
            var progress = new Progress<double>(value =>
            {
                UpdateProgress.Value = value;
                UpdateProgressText.Text = value >= 1 ? "Checking the download..." : $"{value:P0}";
            });
            var file = await AppServices.Current.Updates.DownloadAsync(update, progress);
            UpdateProgressText.Text = "Closing SyncRescue and starting the installer...";
            // After the installer starts the app exits, so the button and flag are not restored.
            UpdateService.LaunchInstaller(file);
            App.RequestExit();
        }
        catch (UpdateException exception)
        {
            // On failure the button and flag are restored so the user can retry; the progress bar
            // stays visible with the error text.
            UpdateProgressText.Text = exception.Message;
            InstallUpdateButton.IsEnabled = true;
            _installing = false;
        }
        catch (Exception exception)
        {
            UpdateProgressText.Text = "The update could not be installed. " + exception.Message;
            InstallUpdateButton.IsEnabled = true;
            _installing = false;
        }
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // Only toggle buttons with a string Tag are handled. The matching tab is checked and its
        // panel shown while all others are cleared, so an unknown tag unchecks every tab and hides
        // every panel.
        if (sender is not ToggleButton { Tag: string tag }) return;
        TabGeneral.IsChecked = tag == "general";
        TabBackup.IsChecked = tag == "backup";
        TabAlerts.IsChecked = tag == "alerts";
        TabGoogle.IsChecked = tag == "google";
        TabAdvanced.IsChecked = tag == "advanced";

        PanelGeneral.Visibility = tag == "general" ? Visibility.Visible : Visibility.Collapsed;
        PanelBackup.Visibility = tag == "backup" ? Visibility.Visible : Visibility.Collapsed;
        PanelAlerts.Visibility = tag == "alerts" ? Visibility.Visible : Visibility.Collapsed;
        PanelGoogle.Visibility = tag == "google" ? Visibility.Visible : Visibility.Collapsed;
        PanelAdvanced.Visibility = tag == "advanced" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var settings = AppServices.Current.Settings;
        // The rsync path may be saved empty, while a blank SSH path becomes "ssh.exe".
        settings.RsyncPath = RsyncPathBox.Text.Trim();
        settings.SshPath = string.IsNullOrWhiteSpace(SshPathBox.Text) ? "ssh.exe" : SshPathBox.Text.Trim();
        // Fallbacks for text that does not parse: bandwidth 0, retries 2, retention 90 days.
        settings.BandwidthLimitKbps = ParseInt(BandwidthBox.Text, 0);
        settings.DefaultRetries = ParseInt(RetryBox.Text, 2);
        settings.HistoryRetentionDays = ParseInt(RetentionBox.Text, 90);
        // IsChecked is nullable, and comparing with true treats null as false.
        settings.StartWithWindows = StartWithWindowsCheck.IsChecked == true;
        settings.CloseToTray = CloseToTrayCheck.IsChecked == true;
        settings.NotifyOnFailure = NotifyFailureCheck.IsChecked == true;
        settings.NotifyOnSuccess = NotifySuccessCheck.IsChecked == true;
        settings.AutoCheckUpdates = AutoUpdateCheck.IsChecked == true;
        AppServices.Current.SaveSettings();
        // Autostart is applied from the value just saved.
        AutostartService.Apply(settings.StartWithWindows);
        SaveStatusText.Text = "Saved.";
        // Reloads the controls so normalised values appear, for example "-5" shows as 0 and "abc"
        // in the retries box as 2.
        Refresh();
    }

    private static int ParseInt(string value, int fallback)
    {
        // Negative numbers clamp to 0 ("-5" gives 0), and text that does not parse or is out of
        // int range gives the fallback; surrounding spaces are trimmed first, so " 12 " gives 12.
        return int.TryParse(value.Trim(), out var result) ? Math.Max(0, result) : fallback;
    }
}
