using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace SyncRescue.Core.Updates;

/// <summary>
/// Reads the update feed, a small JSON document: {"version", "url", "sha256", "size", "notes"}.
/// </summary>
public sealed class UpdateService(HttpClient? http = null)
{
    private readonly HttpClient _http = http ?? new HttpClient();

    /// <summary>The newer version the feed offers, or null when there is none.</summary>
    public async Task<UpdateInfo?> CheckAsync(Version current, string feedUrl, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            throw new UpdateException("No update feed is set.");
        }

        Feed? feed;
        try
        {
            feed = await _http.GetFromJsonAsync<Feed>(feedUrl, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            throw new UpdateException("The update feed could not be reached. " + exception.Message);
        }
        catch (System.Text.Json.JsonException)
        {
            throw new UpdateException("The update feed could not be read.");
        }

        if (feed is null || !Version.TryParse(feed.Version, out var version) || string.IsNullOrWhiteSpace(feed.Url)
            || string.IsNullOrWhiteSpace(feed.Sha256))
        {
            throw new UpdateException("The update feed could not be read.");
        }

        return version > current ? new UpdateInfo(version, feed.Url, feed.Sha256, feed.Size, feed.Notes ?? string.Empty) : null;
    }

    /// <summary>
    /// Downloads the installer to the temporary folder, reporting 0 to 1, checks its SHA-256 and
    /// returns the file's path.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        var file = Path.Combine(Path.GetTempPath(), $"SyncRescue-{update.DisplayVersion}-setup.exe");
        try
        {
            using var response = await _http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? update.Size;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(file))
            {
                var buffer = new byte[81920];
                int count;
                while ((count = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                    progress?.Report(total > 0 ? Math.Min(1, (double)target.Length / total) : 0);
                }
            }

            progress?.Report(1);
        }
        catch (HttpRequestException exception)
        {
            throw new UpdateException("The update could not be downloaded. " + exception.Message);
        }

        await using (var stream = File.OpenRead(file))
        {
            if (Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken))
                .Equals(update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return file;
            }
        }

        File.Delete(file);
        throw new UpdateException("The download is damaged: its checksum does not match. Try again later.");
    }

    /// <summary>Starts the downloaded installer.</summary>
    public static void LaunchInstaller(string file) =>
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true })?.Dispose();

    private sealed record Feed(string? Version, string? Url, string? Sha256, long Size, string? Notes);
}
