using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SyncRescue.Core.Models;

namespace SyncRescue.Core.Google;

/// <summary>
/// Copies a folder into a Drive folder over the Drive v3 REST API: new and changed files are
/// uploaded, unchanged ones skipped, and only Mirror deletes what the source no longer has.
/// </summary>
public sealed class GoogleDriveEngine
{
    private const string FolderType = "application/vnd.google-apps.folder";

    private readonly Uri _apiBase;
    private readonly Func<CancellationToken, Task<string>> _accessToken;
    private readonly HttpClient _http;

    /// <param name="apiBase">The API's base address, https://www.googleapis.com/ for Google.</param>
    /// <param name="accessToken">Gives a current OAuth access token.</param>
    public GoogleDriveEngine(Uri apiBase, Func<CancellationToken, Task<string>> accessToken, HttpClient? http = null)
    {
        _apiBase = apiBase;
        _accessToken = accessToken;
        _http = http ?? new HttpClient();
    }

    public async Task<DriveSyncResult> SyncAsync(
        string sourcePath,
        string folderName,
        SyncMode mode,
        IReadOnlyList<string> excludes,
        IProgress<DriveProgress>? progress,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        int uploaded = 0, skipped = 0, deleted = 0;
        long bytesDone = 0;
        try
        {
            var rootId = (await ListAsync($"name = '{Escape(folderName)}' and mimeType = '{FolderType}' and 'root' in parents and trashed = false", cancellationToken))
                .FirstOrDefault()?.Id ?? await CreateFolderAsync(folderName, "root", cancellationToken);

            // Work out everything to send first, so progress can report against a total.
            var uploads = new List<(string Local, string Relative, string ParentId, DriveFile? Existing)>();
            var extras = new List<(string Relative, DriveFile File)>();
            await PlanAsync(sourcePath, string.Empty, rootId, excludes, uploads, extras, cancellationToken);

            var total = uploads.Sum(upload => new FileInfo(upload.Local).Length);
            progress?.Report(new DriveProgress(0, total));
            foreach (var upload in uploads)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (upload.Existing is { } existing && existing.Size == new FileInfo(upload.Local).Length
                    && existing.Md5Checksum == await Md5Async(upload.Local, cancellationToken))
                {
                    skipped++;
                    total -= existing.Size ?? 0;
                    progress?.Report(new DriveProgress(bytesDone, total));
                    continue;
                }

                bytesDone += await UploadAsync(upload.Local, upload.ParentId, upload.Existing?.Id, cancellationToken);
                uploaded++;
                log?.Invoke((upload.Existing is null ? "Uploaded " : "Updated ") + upload.Relative);
                progress?.Report(new DriveProgress(bytesDone, total));
            }

            if (mode == SyncMode.Mirror)
            {
                foreach (var (relative, file) in extras)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var request = await RequestAsync(HttpMethod.Delete, "drive/v3/files/" + file.Id, cancellationToken);
                    using var _ = await SendAsync(request, cancellationToken);
                    deleted++;
                    log?.Invoke("Deleted " + relative);
                }
            }

            return new DriveSyncResult(uploaded, skipped, deleted, bytesDone, false, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            log?.Invoke("Cancelled.");
            return new DriveSyncResult(uploaded, skipped, deleted, bytesDone, true, "The backup was cancelled.");
        }
        catch (Exception exception)
        {
            log?.Invoke("Google Drive error: " + exception.Message);
            return new DriveSyncResult(uploaded, skipped, deleted, bytesDone, false, "Google Drive failed: " + exception.Message);
        }
    }

    /// <summary>Pairs one local folder with its Drive folder, recursing into subfolders.</summary>
    private async Task PlanAsync(string localFolder, string relativeFolder, string folderId,
        IReadOnlyList<string> excludes, List<(string, string, string, DriveFile?)> uploads,
        List<(string, DriveFile)> extras, CancellationToken cancellationToken)
    {
        var remote = await ListAsync($"'{Escape(folderId)}' in parents and trashed = false", cancellationToken);
        var seen = new HashSet<string>();
        foreach (var entry in new DirectoryInfo(localFolder).EnumerateFileSystemInfos().OrderBy(entry => entry.Name, StringComparer.Ordinal))
        {
            var relative = relativeFolder + entry.Name;
            var isFolder = entry is DirectoryInfo;
            if (IsExcluded(relative, isFolder, excludes))
            {
                continue;
            }

            seen.Add(entry.Name);
            var existing = remote.FirstOrDefault(file => file.Name == entry.Name && (file.MimeType == FolderType) == isFolder);
            if (isFolder)
            {
                var childId = existing?.Id ?? await CreateFolderAsync(entry.Name, folderId, cancellationToken);
                await PlanAsync(entry.FullName, relative + "/", childId, excludes, uploads, extras, cancellationToken);
            }
            else
            {
                uploads.Add((entry.FullName, relative, folderId, existing));
            }
        }

        extras.AddRange(remote.Where(file => !seen.Contains(file.Name) && !IsExcluded(relativeFolder + file.Name, file.MimeType == FolderType, excludes))
            .Select(file => (relativeFolder + file.Name, file)));
    }

    /// <summary>
    /// rsync's rules in brief: a pattern without '/' matches any name on the path, one with '/'
    /// the path from the source folder; a trailing '/' matches folders only; * and ? stay within
    /// a name, ** crosses folders.
    /// </summary>
    internal static bool IsExcluded(string relative, bool isFolder, IReadOnlyList<string> excludes)
    {
        foreach (var raw in excludes.Where(pattern => !string.IsNullOrWhiteSpace(pattern)))
        {
            var pattern = raw.Trim();
            if (pattern.EndsWith('/'))
            {
                if (!isFolder) continue;
                pattern = pattern.TrimEnd('/');
            }

            var regex = new Regex("^" + Regex.Escape(pattern.TrimStart('/')).Replace(@"\*\*", ".*")
                .Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$");
            var anchored = pattern.Contains('/');
            if (anchored ? regex.IsMatch(relative) : regex.IsMatch(relative.Split('/')[^1]))
            {
                return true;
            }
        }

        return false;
    }

    private async Task<List<DriveFile>> ListAsync(string query, CancellationToken cancellationToken)
    {
        var files = new List<DriveFile>();
        string? pageToken = null;
        do
        {
            var path = "drive/v3/files?pageSize=1000&fields=nextPageToken,files(id,name,mimeType,size,md5Checksum)&q="
                + Uri.EscapeDataString(query) + (pageToken is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using var request = await RequestAsync(HttpMethod.Get, path, cancellationToken);
            using var response = await SendAsync(request, cancellationToken);
            var page = await response.Content.ReadFromJsonAsync<FileList>(cancellationToken) ?? new FileList();
            files.AddRange(page.Files);
            pageToken = page.NextPageToken;
        }
        while (pageToken is not null);

        return files;
    }

    private async Task<string> CreateFolderAsync(string name, string parentId, CancellationToken cancellationToken)
    {
        using var request = await RequestAsync(HttpMethod.Post, "drive/v3/files?fields=id", cancellationToken);
        request.Content = JsonContent.Create(new { name, mimeType = FolderType, parents = new[] { parentId } });
        using var response = await SendAsync(request, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<DriveFile>(cancellationToken))!.Id;
    }

    /// <summary>A multipart upload: a new file in the parent, or new content for an existing id.</summary>
    private async Task<long> UploadAsync(string localPath, string parentId, string? existingId, CancellationToken cancellationToken)
    {
        var path = existingId is null
            ? "upload/drive/v3/files?uploadType=multipart&fields=id"
            : $"upload/drive/v3/files/{existingId}?uploadType=multipart&fields=id";
        using var request = await RequestAsync(existingId is null ? HttpMethod.Post : HttpMethod.Patch, path, cancellationToken);
        object metadata = existingId is null
            ? new { name = Path.GetFileName(localPath), parents = new[] { parentId } }
            : new { };
        await using var stream = File.OpenRead(localPath);
        var media = new StreamContent(stream);
        media.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Content = new MultipartContent("related") { JsonContent.Create(metadata), media };
        using var _ = await SendAsync(request, cancellationToken);
        return stream.Length;
    }

    private async Task<HttpRequestMessage> RequestAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, new Uri(_apiBase, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _accessToken(cancellationToken));
        return request;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await _http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            response.Dispose();
            throw new HttpRequestException($"{request.Method} {request.RequestUri?.AbsolutePath} answered {(int)response.StatusCode}: {body}");
        }

        return response;
    }

    private static async Task<string> Md5Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await MD5.HashDataAsync(stream, cancellationToken));
    }

    /// <summary>Quotes a value for a Drive query string literal.</summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("'", "\\'");

    private sealed class FileList
    {
        [JsonPropertyName("files")] public List<DriveFile> Files { get; set; } = new();
        [JsonPropertyName("nextPageToken")] public string? NextPageToken { get; set; }
    }

    private sealed class DriveFile
    {
        [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("mimeType")] public string MimeType { get; set; } = string.Empty;
        // Drive sends size as a string.
        [JsonPropertyName("size"), JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] public long? Size { get; set; }
        [JsonPropertyName("md5Checksum")] public string? Md5Checksum { get; set; }
    }
}
