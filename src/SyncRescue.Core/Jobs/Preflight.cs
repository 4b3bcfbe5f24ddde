using SyncRescue.Core.Models;

namespace SyncRescue.Core.Jobs;

/// <summary>Checks run before a backup touches a destination, each with a plain reason.</summary>
public static class Preflight
{
    public static PreflightResult CheckSource(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return PreflightResult.Fail("Choose the folder to back up.");
        }

        return Directory.Exists(path)
            ? PreflightResult.Pass()
            : PreflightResult.Fail($"The source folder {path} is missing. Reconnect its drive, or choose it again.");
    }

    /// <summary>
    /// A local or network folder: its drive or share must be there, and it must lie outside the
    /// source. A folder that does not exist yet is created.
    /// </summary>
    public static PreflightResult CheckDestination(string path, SyncMode mode, string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return PreflightResult.Fail("Choose a destination folder.");
        }

        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
        {
            return PreflightResult.Fail(
                $"The destination is offline: {root} is not there. Reconnect the drive or share.");
        }

        var separator = Path.DirectorySeparatorChar;
        var source = Path.GetFullPath(sourcePath).TrimEnd(separator) + separator;
        if ((full.TrimEnd(separator) + separator).StartsWith(source, StringComparison.OrdinalIgnoreCase))
        {
            return PreflightResult.Fail("The destination is inside the source folder. Choose a folder outside it.");
        }

        try
        {
            Directory.CreateDirectory(full);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return PreflightResult.Fail($"The destination {path} could not be created: {exception.Message}");
        }

        return PreflightResult.Pass();
    }

    public static PreflightResult CheckSsh(DestinationSettings destination)
    {
        if (string.IsNullOrWhiteSpace(destination.SshHost))
        {
            return PreflightResult.Fail("The SSH destination has no host.");
        }

        if (string.IsNullOrWhiteSpace(destination.SshUser))
        {
            return PreflightResult.Fail("The SSH destination has no user.");
        }

        if (string.IsNullOrWhiteSpace(destination.SshRemotePath))
        {
            return PreflightResult.Fail("The SSH destination has no remote folder.");
        }

        return string.IsNullOrWhiteSpace(destination.SshKeyPath) || File.Exists(destination.SshKeyPath)
            ? PreflightResult.Pass()
            : PreflightResult.Fail($"The SSH key file {destination.SshKeyPath} was not found.");
    }

    public static PreflightResult CheckGoogleDrive(DestinationSettings destination, bool signedIn)
    {
        if (!signedIn)
        {
            return PreflightResult.Fail("Not signed in to Google. Sign in under Settings, Google.");
        }

        return string.IsNullOrWhiteSpace(destination.GoogleFolder)
            ? PreflightResult.Fail("The Google Drive destination has no Drive folder.")
            : PreflightResult.Pass();
    }
}
