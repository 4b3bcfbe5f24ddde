using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace SyncRescue.Services;

/// <summary>Brushes from App.xaml for the theme in force, for elements built in code.</summary>
public static class Tokens
{
    public static Brush Label => Resolve("LabelBrush");

    /// <summary>
    /// The app's own theme dictionary first, then the merged ones (the system's brushes, whose
    /// dark dictionary is keyed "Default"), then the plain lookup; a key that none holds gives a
    /// transparent brush.
    /// </summary>
    public static Brush Resolve(string key)
    {
        var themes = ThemeService.IsDark ? new[] { "Dark", "Default" } : new[] { "Light" };
        var resources = Application.Current.Resources;
        foreach (var dictionary in resources.MergedDictionaries.Prepend(resources))
        {
            foreach (var theme in themes)
            {
                if (dictionary.ThemeDictionaries.TryGetValue(theme, out var themed)
                    && themed is ResourceDictionary values && values.TryGetValue(key, out var value) && value is Brush brush)
                {
                    return brush;
                }
            }
        }

        return resources.TryGetValue(key, out var found) && found is Brush plain
            ? plain
            : new SolidColorBrush(Colors.Transparent);
    }
}
