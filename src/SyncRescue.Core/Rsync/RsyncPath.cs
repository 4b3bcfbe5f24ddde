using SyncRescue.Core.Models;

namespace SyncRescue.Core.Rsync;

/// <summary>Convert Windows paths to the rsync flavour's path form.</summary>
public static class RsyncPath
{
    /// <summary>
    /// Work out the flavour from an executable location: an adjacent MSYS DLL, a
    /// known runtime on the path, or the classic Cygwin path otherwise.
    /// </summary>
    public static RsyncFlavour Detect(string executablePath)
    {
        // Without a directory part, only the path text is left to decide the flavour.
        var directory = Path.GetDirectoryName(executablePath);
        if (!string.IsNullOrEmpty(directory))
        {
            // A DLL next to the executable is checked before the path text, so it wins over a
            // misleading folder name.
            if (File.Exists(Path.Combine(directory, "msys-2.0.dll")))
            {
                return RsyncFlavour.Msys2;
            }

            if (File.Exists(Path.Combine(directory, "cygwin1.dll")))
            {
                return RsyncFlavour.Cygwin;
            }
        }

        var normalised = executablePath.Replace('\\', '/').ToLowerInvariant();
        if (normalised.Contains("msys") || normalised.Contains("/git/"))
        {
            return RsyncFlavour.Msys2;
        }

        // Any path not matched above, cwRsync's included, is taken for Cygwin.
        return RsyncFlavour.Cygwin;
    }

    public static string ToRsyncPath(string windowsPath, RsyncFlavour flavour)
    {
        var path = windowsPath.Trim();
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // UNC paths keep their server and share, written as "//server/share/..." for every
        // flavour.
        if (path.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return "//" + path[2..].Replace('\\', '/');
        }

        if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
        {
            var drive = char.ToLowerInvariant(path[0]);
            // Leading slashes are dropped so "C:\data" and "C:data" both become
            // "/cygdrive/c/data" for Cygwin.
            var rest = path[2..].Replace('\\', '/').TrimStart('/');
            // Msys2 mounts drives at the root, as "/c/..."; Cygwin uses "/cygdrive/c/..."; only
            // Native keeps a drive letter, upper-cased, as "C:/...".
            path = flavour switch
            {
                RsyncFlavour.Msys2 => $"/{drive}/{rest}",
                RsyncFlavour.Native => $"{char.ToUpperInvariant(path[0])}:/{rest}",
                _ => $"/cygdrive/{drive}/{rest}",
            };
            return path;
        }

        // Relative and other paths only have their separators flipped.
        return path.Replace('\\', '/');
    }

    /// <summary>
    /// A trailing slash makes rsync copy the folder's contents rather than the folder itself.
    /// </summary>
    public static string WithTrailingSlash(string path) => path.EndsWith('/') ? path : path + '/';
}
