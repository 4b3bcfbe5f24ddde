using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyncRescue.Core.Storage;

/// <summary>Reads and writes the app's JSON files.</summary>
public static class JsonStore
{
    /// <summary>Indented, with enums written as their names.</summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>A missing file loads as a new value.</summary>
    public static T Load<T>(string path) where T : new()
    {
        if (!File.Exists(path))
        {
            return new T();
        }

        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, Options) ?? new T();
    }

    /// <summary>
    /// Writes a temporary file beside the target and moves it over, so a crash never leaves a
    /// half-written file.
    /// </summary>
    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, Options));
        File.Move(temporary, path, overwrite: true);
    }
}
