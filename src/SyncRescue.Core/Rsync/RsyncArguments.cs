/*
 * Turns an RsyncRequest into the ordered argument list for one rsync run: fixed options first,
 * then optional flags from the request, then source and destination as the last two entries. With
 * Ssh set, BuildSshCommand supplies the remote shell string that follows -e, and the destination
 * becomes user@host:path.
 */
using System.Globalization;
using SyncRescue.Core.Models;

namespace SyncRescue.Core.Rsync;

/// <summary>Builds the rsync argument list for a request.</summary>
public static class RsyncArguments
{
    public static List<string> Build(RsyncRequest request)
    {
        // Every run gets these options; --partial-dir keeps interrupted files in .rsync-partial so
        // a later run can resume them.
        var arguments = new List<string>
        {
            "-a",
            "--partial",
            "--partial-dir=.rsync-partial",
            "--protect-args",
            "--outbuf=L",
            "--stats",
            "--info=progress2",
        };

        if (request.Mode == SyncMode.Mirror)
        {
            arguments.Add("--delete-delay");
        }

        if (!string.IsNullOrEmpty(request.LinkDest))
        {
            arguments.Add("--link-dest=" + request.LinkDest);
        }

        // Zero or a negative value adds no limit; 500 becomes --bwlimit=500.
        if (request.BandwidthLimitKbps > 0)
        {
            arguments.Add($"--bwlimit={request.BandwidthLimitKbps}");
        }

        foreach (var exclude in request.Excludes)
        {
            if (!string.IsNullOrWhiteSpace(exclude))
            {
                arguments.Add("--exclude=" + exclude);
            }
        }

        if (request.Ssh)
        {
            arguments.Add("-e");
            arguments.Add(BuildSshCommand(request));
            // The trailing slash makes rsync copy the source directory's contents rather than the
            // directory itself.
            arguments.Add(RsyncPath.WithTrailingSlash(request.SourcePath));
            arguments.Add($"{request.SshUser}@{request.SshHost}:{request.SshRemotePath}");
        }
        else
        {
            arguments.Add(RsyncPath.WithTrailingSlash(request.SourcePath));
            arguments.Add(request.DestinationPath);
        }

        return arguments;
    }

    /// <summary>
    /// Builds the ssh command handed to rsync's -e option.
    /// Values containing spaces are quoted, and the key path is written with
    /// forward slashes.
    /// </summary>
    public static string BuildSshCommand(RsyncRequest request)
    {
        // BatchMode=yes and StrictHostKeyChecking=yes make ssh fail rather than prompt for a
        // password or host confirmation.
        var parts = new List<string>
        {
            Quote(request.SshExecutable),
            "-p", request.SshPort.ToString(CultureInfo.InvariantCulture),
            "-o", Quote("StrictHostKeyChecking=yes"),
            "-o", Quote("BatchMode=yes"),
        };

        if (!string.IsNullOrWhiteSpace(request.SshKeyPath))
        {
            parts.Add("-i");
            parts.Add(Quote(request.SshKeyPath.Replace('\\', '/')));
        }

        return string.Join(' ', parts);
    }

    /// <summary>
    /// Only values that contain a space are quoted, with inner quotes escaped: C:/Program
    /// Files/ssh.exe gets double quotes, while ssh stays bare.
    /// </summary>
    private static string Quote(string value) =>
        value.Contains(' ') ? "\"" + value.Replace("\"", "\\\"") + "\"" : value;
}
