using Microsoft.UI;
using Microsoft.UI.Xaml;

namespace SyncRescue.Services;

/// <summary>The theme in force: System, Light or Dark.</summary>
public static class ThemeService
{
    private static string _theme = "System";

    /// <summary>Raised after Apply, so pages can redraw their colours.</summary>
    public static event EventHandler? Changed;

    /// <summary>Dark when chosen, or when following a system that is dark.</summary>
    public static bool IsDark => CurrentElementTheme == ElementTheme.Dark
        || (CurrentElementTheme == ElementTheme.Default && Application.Current.RequestedTheme == ApplicationTheme.Dark);

    public static ElementTheme CurrentElementTheme => _theme switch
    {
        "Light" => ElementTheme.Light,
        "Dark" => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    /// <summary>Any value other than Light or Dark, in any case, means System.</summary>
    public static string Normalize(string? theme) => theme?.Trim().ToLowerInvariant() switch
    {
        "light" => "Light",
        "dark" => "Dark",
        _ => "System",
    };

    public static void Apply(string theme)
    {
        _theme = Normalize(theme);
        if (App.Root is { } root)
        {
            root.RequestedTheme = CurrentElementTheme;
        }

        ApplyChrome();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Colours the title bar's caption buttons to match the theme.</summary>
    public static void ApplyChrome()
    {
        if (App.MainWindow is not { } window)
        {
            return;
        }

        var bar = window.AppWindow.TitleBar;
        bar.ButtonBackgroundColor = Colors.Transparent;
        bar.ButtonInactiveBackgroundColor = Colors.Transparent;
        bar.ButtonForegroundColor = IsDark ? Colors.White : Colors.Black;
    }
}
