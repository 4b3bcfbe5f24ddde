using SyncRescue.Core.Models;

namespace SyncRescue.Core.Jobs;

/// <summary>The outcome of a check run before a backup touches a destination.</summary>
public sealed record PreflightResult(bool Ok, string? Error)
{
    /// <summary>A passing result.</summary>
    public static PreflightResult Pass() => new(true, null);

    /// <summary>A failing result with a plain-English reason.</summary>
    public static PreflightResult Fail(string error) => new(false, error);
}
