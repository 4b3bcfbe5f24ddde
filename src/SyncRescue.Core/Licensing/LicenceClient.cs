using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using SyncRescue.Core.Models;
using SyncRescue.Core.Storage;

namespace SyncRescue.Core.Licensing;

/// <summary>
/// Activates, refreshes and deactivates this PC's licence with the licence server, JSON over
/// HTTPS, and keeps the server's last answer under the data folder.
/// </summary>
public sealed class LicenceClient
{
    private readonly AppSettings _settings;
    private readonly string _file;
    private readonly HttpClient _http;
    private LicenceRecord? _record;

    public LicenceClient(AppPaths paths, AppSettings settings, HttpClient? http = null)
    {
        _settings = settings;
        _file = Path.Combine(paths.Root, "licence.json");
        _http = http ?? new HttpClient();
        _record = File.Exists(_file) ? JsonStore.Load<LicenceRecord>(_file) : null;
    }

    public string? StoredKey => _record?.Key;

    /// <summary>Stable for this PC: derived from its name.</summary>
    public string DeviceId { get; } = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())))[..20];

    public LicenceState State => LicenceState.From(_record, DateTimeOffset.UtcNow);

    /// <summary>A refused activation throws with the server's reason and stores nothing.</summary>
    public async Task ActivateAsync(string key)
    {
        key = key.Trim().ToUpperInvariant();
        if (key.Length == 0)
        {
            throw new LicenceException("Enter a licence key first.");
        }

        Save(await CallAsync("activate", key));
    }

    public async Task RefreshAsync()
    {
        var key = StoredKey ?? throw new LicenceException("No licence key is stored on this PC.");
        Save(await CallAsync("refresh", key));
    }

    /// <summary>Frees the key for another PC and forgets it here.</summary>
    public async Task DeactivateAsync()
    {
        if (StoredKey is { } key)
        {
            await CallAsync("deactivate", key);
        }

        _record = null;
        File.Delete(_file);
    }

    private async Task<LicenceRecord> CallAsync(string action, string key)
    {
        if (string.IsNullOrWhiteSpace(_settings.LicenceServerUrl))
        {
            throw new LicenceException("No licence server is set.");
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(
                new Uri(new Uri(_settings.LicenceServerUrl.TrimEnd('/') + "/"), action), new { key, deviceId = DeviceId });
        }
        catch (HttpRequestException exception)
        {
            throw new LicenceException("The licence server could not be reached. " + exception.Message);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var refusal = await ReadAsync<Refusal>(response);
                throw new LicenceException(refusal?.Error ?? $"The licence server refused the request ({(int)response.StatusCode}).");
            }

            var answer = await ReadAsync<LicenceRecord>(response) ?? throw new LicenceException("The licence server's answer could not be read.");
            answer.Key = key;
            return answer;
        }
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>();
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private void Save(LicenceRecord record)
    {
        JsonStore.Save(_file, record);
        _record = record;
    }

    private sealed record Refusal(string? Error);
}
