namespace SyncRescue.Services;

/// <summary>Copies a backup folder back to where the files should go.</summary>
public static class RestoreService
{
    /// <summary>
    /// Copies every file under source to the same place under target, skipping files that are
    /// there already unless overwrite is set, and returns how many were copied.
    /// </summary>
    public static int CopyDirectory(string source, string target, bool overwrite, IProgress<(int copied, string file)>? progress)
    {
        var copied = 0;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var destination = Path.Combine(target, relative);
            if (!overwrite && File.Exists(destination))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite);
            copied++;
            progress?.Report((copied, relative));
        }

        return copied;
    }
}
