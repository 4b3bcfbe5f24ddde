/*
 * Edits one DestinationSettings object through a dialog. The constructor copies its fields into
 * the input controls, and the kind selector picks which of the local, SSH or Google Drive panels
 * is shown. The primary button handler checks the fields that the chosen kind needs, then writes
 * every control back into that same object. Google sign-in state comes from the shared
 * AppServices.Current.Google service and is read again after each sign-in or sign-out attempt. A
 * cancelled save keeps the dialog open and leaves the object untouched.
 */
using Microsoft.UI.Xaml.Controls;
using SyncRescue.Core.Models;
using SyncRescue.Services;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SyncRescue.Dialogs;

public sealed partial class DestinationDialog : ContentDialog
{
    /// <summary>
    /// Changed in place by OnSave only, after validation passes.
    /// </summary>
    private readonly DestinationSettings _destination;

    public DestinationDialog(DestinationSettings destination)
    {
        InitializeComponent();
        _destination = destination;
        RequestedTheme = ThemeService.CurrentElementTheme;

        NameBox.Text = destination.Name;
        // The combo index maps 0 to local, 1 to SSH and 2 to Google Drive, and any other kind
        // falls back to 0; UpdatePanels and OnSave read the same mapping.
        KindBox.SelectedIndex = destination.Kind switch
        {
            DestinationKind.Ssh => 1,
            DestinationKind.GoogleDrive => 2,
            _ => 0,
        };
        PathBox.Text = destination.Path;
        HostBox.Text = destination.SshHost;
        PortBox.Text = destination.SshPort.ToString();
        UserBox.Text = destination.SshUser;
        KeyBox.Text = destination.SshKeyPath;
        RemoteBox.Text = destination.SshRemotePath;
        // A blank stored folder shows the default "SyncRescue", which is the same default OnSave
        // writes back.
        GoogleFolderBox.Text = string.IsNullOrWhiteSpace(destination.GoogleFolder) ? "SyncRescue" : destination.GoogleFolder;
        // Index 0 stands for no override, and OnSave turns it back into null.
        ModeBox.SelectedIndex = destination.ModeOverride switch { SyncMode.Mirror => 1, SyncMode.Versioned => 2, _ => 0 };
        RetryBox.Text = destination.RetryCount.ToString();
        RetryDelayBox.Text = destination.RetryDelaySeconds.ToString();
        EnabledCheck.IsChecked = destination.Enabled;

        // Makes panel visibility match the loaded kind, whether or not setting SelectedIndex above
        // already raised the selection event.
        UpdatePanels();
        RefreshGoogle();
        PrimaryButtonClick += OnSave;
    }

    /// <summary>
    /// Exactly one panel is visible, and any index other than 1 or 2, including -1, shows the local
    /// panel.
    /// </summary>
    private void UpdatePanels()
    {
        var ssh = KindBox.SelectedIndex == 1;
        var google = KindBox.SelectedIndex == 2;
        SshPanel.Visibility = ssh ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        GooglePanel.Visibility = google ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        LocalPanel.Visibility = ssh || google ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
    }

    private void KindBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the update when the event arrives before the named panels are set up.
        if (SshPanel is not null) UpdatePanels();
    }

    private void RefreshGoogle()
    {
        var google = AppServices.Current.Google;
        // A signed-in account with no known email shows "Signed in" instead.
        GoogleAccountText.Text = google.IsSignedIn ? (string.IsNullOrWhiteSpace(google.Email) ? "Signed in" : google.Email) : "Not signed in";
        GoogleSignInButton.IsEnabled = !google.IsSignedIn;
        GoogleSignOutButton.IsEnabled = google.IsSignedIn;
    }

    private async void GoogleSignIn_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Disabled while waiting so a second sign-in can't start; RefreshGoogle in finally
        // re-enables it only if the attempt left the user signed out.
        GoogleSignInButton.IsEnabled = false;
        GoogleMessage.Text = "Waiting for the browser. Finish the sign-in there.";
        GoogleMessage.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        try
        {
            await AppServices.Current.Google.SignInAsync();
            GoogleMessage.Text = "Signed in.";
        }
        catch (Core.Google.GoogleAuthException ex)
        {
            GoogleMessage.Text = ex.Message;
        }
        catch (Exception ex)
        {
            GoogleMessage.Text = "The sign-in failed. " + ex.Message;
        }
        finally
        {
            RefreshGoogle();
        }
    }

    private async void GoogleSignOut_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await AppServices.Current.Google.SignOutAsync();
        RefreshGoogle();
        GoogleMessage.Text = "Signed out.";
        GoogleMessage.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    private async void BrowsePath_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // A desktop-app picker needs its owner window handle before it can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        var folder = await picker.PickSingleFolderAsync();
        // A cancelled picker returns null and the existing text is kept.
        if (folder is not null)
        {
            PathBox.Text = folder.Path;
        }
    }

    private async void BrowseKey_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        picker.FileTypeFilter.Add("*");
        var file = await picker.PickSingleFileAsync();
        if (file is not null)
        {
            KeyBox.Text = file.Path;
        }
    }

    /// <summary>
    /// An empty name always cancels the save, and each kind then requires only its own fields.
    /// Fields of the kinds not chosen are still saved, so switching kind back later keeps their
    /// values.
    /// </summary>
    private void OnSave(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        var ssh = KindBox.SelectedIndex == 1;
        var google = KindBox.SelectedIndex == 2;
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            args.Cancel = true;
            return;
        }
        if (google)
        {
            if (!AppServices.Current.Google.IsSignedIn || string.IsNullOrWhiteSpace(GoogleFolderBox.Text))
            {
                GoogleMessage.Text = "Sign in and name a Drive folder first.";
                GoogleMessage.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                args.Cancel = true;
                return;
            }
        }
        else if (ssh)
        {
            if (string.IsNullOrWhiteSpace(HostBox.Text) || string.IsNullOrWhiteSpace(UserBox.Text) || string.IsNullOrWhiteSpace(RemoteBox.Text))
            {
                args.Cancel = true;
                return;
            }
        }
        else if (string.IsNullOrWhiteSpace(PathBox.Text))
        {
            args.Cancel = true;
            return;
        }

        _destination.Name = NameBox.Text.Trim();
        _destination.Kind = ssh ? DestinationKind.Ssh : google ? DestinationKind.GoogleDrive : DestinationKind.Local;
        _destination.Path = PathBox.Text.Trim();
        _destination.SshHost = HostBox.Text.Trim();
        // For example, "abc", "0" or "-5" all give 22, while "2222" gives 2222.
        _destination.SshPort = int.TryParse(PortBox.Text.Trim(), out var port) && port > 0 ? port : 22;
        _destination.SshUser = UserBox.Text.Trim();
        _destination.SshKeyPath = KeyBox.Text.Trim();
        _destination.SshRemotePath = RemoteBox.Text.Trim();
        _destination.GoogleFolder = string.IsNullOrWhiteSpace(GoogleFolderBox.Text) ? "SyncRescue" : GoogleFolderBox.Text.Trim();
        _destination.ModeOverride = ModeBox.SelectedIndex switch { 1 => SyncMode.Mirror, 2 => SyncMode.Versioned, _ => null };
        // For example, "-3" becomes 0 and unparsable text becomes 2; for the delay, "0" becomes 1
        // and unparsable text becomes 60.
        _destination.RetryCount = int.TryParse(RetryBox.Text.Trim(), out var retries) ? Math.Max(0, retries) : 2;
        _destination.RetryDelaySeconds = int.TryParse(RetryDelayBox.Text.Trim(), out var delay) ? Math.Max(1, delay) : 60;
        // An indeterminate (null) check state counts as disabled.
        _destination.Enabled = EnabledCheck.IsChecked ?? false;
    }
}
