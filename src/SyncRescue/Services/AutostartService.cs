using Microsoft.Win32;

namespace SyncRescue.Services;

/// <summary>Starts the app in the tray when the user signs in to Windows.</summary>
public static class AutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Writes or removes the current user's Run entry.</summary>
    public static void Apply(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            key.SetValue("SyncRescue", $"\"{Environment.ProcessPath}\" --tray");
        }
        else
        {
            key.DeleteValue("SyncRescue", throwOnMissingValue: false);
        }
    }
}
