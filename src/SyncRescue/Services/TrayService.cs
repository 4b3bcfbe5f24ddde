using System.Runtime.InteropServices;
using H.NotifyIcon.Core;

namespace SyncRescue.Services;

/// <summary>The notification-area icon, its menu and its notices.</summary>
public sealed class TrayService : IDisposable
{
    private readonly TrayIconWithContextMenu _icon;

    public TrayService()
    {
        _icon = new TrayIconWithContextMenu("SyncRescue.Tray")
        {
            ToolTip = "SyncRescue",
            Icon = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", "tray.ico"), ImageIcon, 16, 16, LoadFromFile),
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("Open SyncRescue", (_, _) => OpenRequested?.Invoke()),
                    new PopupMenuItem("Run All Now", (_, _) => RunAllRequested?.Invoke()),
                    new PopupMenuSeparator(),
                    new PopupMenuItem("Quit", (_, _) => ExitRequested?.Invoke()),
                },
            },
        };
        _icon.MessageWindow.MouseEventReceived += (_, args) =>
        {
            if (args.MouseEvent == MouseEvent.IconLeftDoubleClick)
            {
                OpenRequested?.Invoke();
            }
        };
        _icon.Create();
    }

    public event Action? OpenRequested;

    public event Action? RunAllRequested;

    public event Action? ExitRequested;

    /// <summary>A balloon notice from the icon; error shows the error symbol.</summary>
    public void ShowNotice(string title, string message, bool error) =>
        _icon.ShowNotification(title, message, error ? NotificationIcon.Error : NotificationIcon.Info);

    public void Dispose() => _icon.Dispose();

    private const uint ImageIcon = 1;
    private const uint LoadFromFile = 0x10;

    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint load);
}
