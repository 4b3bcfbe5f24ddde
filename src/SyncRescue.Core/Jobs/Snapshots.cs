using System.Globalization;

namespace SyncRescue.Core.Jobs;

/// <summary>Timestamped snapshot folders inside a Versioned destination.</summary>
public static class Snapshots
{
    // Sorts by name in time order.
    private const string Format = "yyyy-MM-dd_HH-mm-ss";

    /// <summary>The newest snapshot folder, or null when there is none.</summary>
    public static string? Latest(string root) => List(root).LastOrDefault().Path;

    /// <summary>Creates a new snapshot folder named after now and returns its path.</summary>
    public static string Create(string root, DateTimeOffset now)
    {
        var name = now.ToString(Format, CultureInfo.InvariantCulture);
        var path = Path.Combine(root, name);
        // Two snapshots in the same second get a suffix, which still sorts after the first.
        for (var suffix = 2; Directory.Exists(path); suffix++)
        {
            path = Path.Combine(root, $"{name}_{suffix}");
        }

        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Deletes snapshots older than retentionDays, never the newest, and returns them.</summary>
    public static IReadOnlyList<string> Prune(string root, int retentionDays, DateTimeOffset now)
    {
        var cutoff = now.DateTime.AddDays(-retentionDays);
        var snapshots = List(root);
        var removed = snapshots.SkipLast(1).Where(snapshot => snapshot.Taken < cutoff)
            .Select(snapshot => snapshot.Path).ToList();
        foreach (var path in removed)
        {
            Directory.Delete(path, recursive: true);
        }

        return removed;
    }

    private static List<(string Path, DateTime Taken)> List(string root)
    {
        if (!Directory.Exists(root))
        {
            return new();
        }

        var snapshots = new List<(string Path, DateTime Taken)>();
        foreach (var path in Directory.GetDirectories(root).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(path);
            if (name.Length >= Format.Length && DateTime.TryParseExact(name[..Format.Length], Format,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var taken))
            {
                snapshots.Add((path, taken));
            }
        }

        return snapshots;
    }
}
