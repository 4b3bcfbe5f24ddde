/*
 * Wraps one DestinationSettings and exposes its name, target, mode and enabled flag as display
 * text, reading the wrapped settings again on every access.
 */
using SyncRescue.Core.Models;

namespace SyncRescue.ViewModels;

/// <summary>One destination as the job editor's list shows it.</summary>
public sealed class DestinationRow(DestinationSettings destination)
{
    public DestinationSettings Destination { get; } = destination;

    public string Name => Destination.Name;

    public string Target => Destination.DisplayTarget;

    /// <summary>
    /// A null override means the job's own mode applies; every value not matched here, Sync
    /// included, shows as Incremental.
    /// </summary>
    public string Mode => Destination.ModeOverride switch
    {
        null => "Job default",
        SyncMode.Mirror => "Mirror",
        SyncMode.Versioned => "Versioned",
        _ => "Incremental",
    };

    public string Enabled => Destination.Enabled ? "Enabled" : "Disabled";
}
