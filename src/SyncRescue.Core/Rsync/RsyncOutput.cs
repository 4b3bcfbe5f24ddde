/*
 * Parses the lines rsync prints under --info=progress2 and --stats. ParseProgress turns one
 * progress line into an RsyncProgress, or null when the line doesn't match. ParseStats scans a
 * finished run's lines for the transferred file count and total size. Numbers may carry thousands
 * commas, which ParseLong and ParseDouble strip before invariant-culture parsing.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SyncRescue.Core.Rsync;

/// <summary>A point-in-time reading from rsync's --info=progress2 output.</summary>
public sealed record RsyncProgress(long Bytes, int Percent, double BytesPerSecond, TimeSpan? Eta);

/// <summary>The totals rsync reports once a run finishes cleanly.</summary>
public sealed record RsyncStats(int FilesTransferred, long BytesTransferred);

/// <summary>Parses rsync output lines.</summary>
public static class RsyncOutput
{
    // "      1,234,567  42%    1.23MB/s    0:00:18"
    private static readonly Regex ProgressPattern = new(
        @"^\s*([\d,]+)\s+(\d+)%\s+([\d\.,]+)\s*([kKmMgG]?B/s)\s+(\d+:\d+:\d+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Read by ParseStats; the captured count may contain thousands commas.
    /// </summary>
    private static readonly Regex FilesPattern = new(
        @"Number of regular files transferred:\s*([\d,]+)",
        RegexOptions.Compiled);

    private static readonly Regex SizePattern = new(
        @"Total transferred file size:\s*([\d,]+)",
        RegexOptions.Compiled);

    public static RsyncProgress? ParseProgress(string line)
    {
        var match = ProgressPattern.Match(line);
        // Lines that lack the byte count, percent, rate and h:m:s shape yield null, so every
        // output line can be passed in.
        if (!match.Success)
        {
            return null;
        }

        var bytes = ParseLong(match.Groups[1].Value);
        var percent = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // Units are decimal: 1.23MB/s gives 1.23 × 1,000,000 = 1,230,000 bytes per second, and B/s
        // or an unknown suffix keeps a factor of 1.
        var rate = ParseDouble(match.Groups[3].Value) * Multiplier(match.Groups[4].Value);
        TimeSpan? eta = null;
        var etaParts = match.Groups[5].Value.Split(':');
        // The regex already ensures three digit groups, so this guard leaves eta null only when a
        // group overflows int; "0:00:18" gives 18 seconds.
        if (int.TryParse(etaParts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hours)
            && int.TryParse(etaParts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            && int.TryParse(etaParts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
        {
            eta = new TimeSpan(hours, minutes, seconds);
        }

        return new RsyncProgress(bytes, percent, rate, eta);
    }

    public static RsyncStats ParseStats(IReadOnlyList<string> lines)
    {
        var files = 0;
        long bytes = 0;

        // Both patterns are tried on every line, and a later match overwrites an earlier one; with
        // no stats lines, both totals stay 0.
        foreach (var line in lines)
        {
            var filesMatch = FilesPattern.Match(line);
            if (filesMatch.Success)
            {
                files = (int)ParseLong(filesMatch.Groups[1].Value);
            }

            var sizeMatch = SizePattern.Match(line);
            if (sizeMatch.Success)
            {
                bytes = ParseLong(sizeMatch.Groups[1].Value);
            }
        }

        return new RsyncStats(files, bytes);
    }

    /// <summary>Strips the thousands separators rsync adds to large numbers.</summary>
    private static long ParseLong(string value) =>
        long.Parse(value.Replace(",", string.Empty), CultureInfo.InvariantCulture);

    /// <summary>Parses a decimal with '.' as its separator, stripping thousands commas.</summary>
    private static double ParseDouble(string value) =>
        double.Parse(value.Replace(",", string.Empty), CultureInfo.InvariantCulture);

    private static double Multiplier(string unit) => unit.ToLowerInvariant() switch
    {
        "kb/s" => 1_000d,
        "mb/s" => 1_000_000d,
        "gb/s" => 1_000_000_000d,
        _ => 1d,
    };
}
