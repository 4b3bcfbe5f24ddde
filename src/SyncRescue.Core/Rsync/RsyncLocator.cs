using SyncRescue.Core.Models;

namespace SyncRescue.Core.Rsync;

/// <summary>Finds the rsync and ssh executables.</summary>
public static class RsyncLocator
{
    /// <summary>
    /// The settings' RsyncPath when that file exists, else the copy bundled in the rsync folder
    /// beside the app, else cwRsync's usual install folders and PATH; null when none is there.
    /// </summary>
    public static string? Find(AppSettings settings) => Locate(settings.RsyncPath, "rsync");

    /// <summary>The ssh executable, found the same way from SshPath.</summary>
    public static string? FindSsh(AppSettings settings) => Locate(settings.SshPath, "ssh");

    private static string? Locate(string configured, string name)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            return configured;
        }

        var programFiles = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        var folders = new List<string> { Path.Combine(AppContext.BaseDirectory, "rsync") };
        folders.AddRange(programFiles.Where(folder => folder.Length > 0)
            .SelectMany(folder => new[] { Path.Combine(folder, "cwRsync", "bin"), Path.Combine(folder, "cwRsync") }));
        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

        // rsync.exe on Windows; the bare name where executables have no extension.
        return folders
            .SelectMany(folder => new[] { Path.Combine(folder, name + ".exe"), Path.Combine(folder, name) })
            .FirstOrDefault(File.Exists);
    }
}
