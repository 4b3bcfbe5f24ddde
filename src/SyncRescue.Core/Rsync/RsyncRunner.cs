/*
 * Starts rsync with the arguments from RsyncArguments.Build and reads stdout and stderr at the
 * same time, cutting both streams into lines. Each line is stored. A line that
 * RsyncOutput.ParseProgress recognises goes to the progress reporter, and every other line goes to
 * the log. Stderr lines are also kept apart so they can be added to the failure message. On
 * cancellation the process tree is killed and a cancelled result is returned, otherwise the exit
 * code becomes a readable message next to stats parsed from all lines.
 */
using System.Diagnostics;
using System.Text;

namespace SyncRescue.Core.Rsync;

/// <summary>Runs one rsync process and reads its output while it comes.</summary>
public sealed class RsyncRunner
{
    // rsync's exit codes, in plain English.
    private static readonly Dictionary<int, string> ExitCodes = new()
    {
        [1] = "rsync did not understand its options",
        [2] = "rsync versions at both ends do not work together",
        [3] = "a source or destination folder could not be opened",
        [5] = "rsync could not start talking to the other side",
        [10] = "the network connection failed",
        [11] = "a file could not be read or written",
        [12] = "the connection broke off during the transfer",
        [20] = "rsync was stopped",
        [23] = "some files could not be copied",
        [24] = "some source files disappeared during the backup",
        [30] = "the transfer timed out",
        [35] = "the transfer timed out",
        [255] = "the SSH connection failed",
    };

    /// <summary>
    /// Returns exit code -1 both when rsync cannot be started and when the run is cancelled; only
    /// the cancelled case sets the flag to true.
    /// </summary>
    public async Task<RsyncRunResult> RunAsync(
        RsyncRequest request,
        string rsyncPath,
        IProgress<RsyncProgress>? progress,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(rsyncPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument separately, so paths and the -e ssh string reach rsync
        // as single arguments without shell parsing.
        foreach (var argument in RsyncArguments.Build(request))
        {
            start.ArgumentList.Add(argument);
        }

        var lines = new List<string>();
        var errors = new List<string>();
        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Exception exception)
        {
            var error = "rsync could not be started: " + exception.Message;
            log?.Invoke(error);
            // A start failure returns zero stats and the still empty line list.
            return new RsyncRunResult(-1, false, new RsyncStats(0, 0), error, lines);
        }

        // Called from both reader tasks at once, which is why the shared lists are only touched
        // under the lock.
        void Take(string line, bool fromError)
        {
            lock (lines)
            {
                lines.Add(line);
                if (fromError)
                {
                    errors.Add(line);
                }
            }

            if (RsyncOutput.ParseProgress(line) is { } reading)
            {
                progress?.Report(reading);
            }
            else
            {
                log?.Invoke(line);
            }
        }

        var readers = Task.WhenAll(
            ReadLinesAsync(process.StandardOutput, line => Take(line, false)),
            ReadLinesAsync(process.StandardError, line => Take(line, true)));
        try
        {
            // Only the wait observes the token; the readers are awaited afterwards so all output
            // is in the list before stats are parsed.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            await readers.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Killing the whole tree also stops any ssh process rsync started through -e.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // It ended by itself in the meantime.
            }

            log?.Invoke("Cancelled.");
            // The readers may still be adding lines, so the result takes a copy.
            List<string> seen;
            lock (lines)
            {
                seen = lines.ToList();
            }

            return new RsyncRunResult(-1, true, RsyncOutput.ParseStats(seen), "The backup was cancelled.", seen);
        }

        var code = process.ExitCode;
        // For example, code 23 gives "Some files could not be copied (rsync exit code 23)."
        // followed by the non-blank stderr lines, and an unlisted code such as 4 gives "rsync
        // failed (rsync exit code 4).".
        var message = code == 0
            ? null
            : (ExitCodes.TryGetValue(code, out var plain) ? char.ToUpperInvariant(plain[0]) + plain[1..] : "rsync failed")
              + $" (rsync exit code {code})."
              + (errors.Count > 0 ? " " + string.Join(" ", errors.Where(line => line.Trim().Length > 0)) : string.Empty);
        // No lock is needed here because both readers have finished.
        return new RsyncRunResult(code, false, RsyncOutput.ParseStats(lines), message, lines);
    }

    /// <summary>
    /// Splits on '\r' as well as '\n': progress2 rewrites its line with carriage returns.
    /// </summary>
    private static async Task ReadLinesAsync(StreamReader reader, Action<string> onLine)
    {
        var buffer = new char[4096];
        var line = new StringBuilder();
        int count;
        while ((count = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            for (var index = 0; index < count; index++)
            {
                var c = buffer[index];
                if (c is '\r' or '\n')
                {
                    // Skipping empty text means a "\r\n" pair or repeated carriage returns never
                    // produce blank lines.
                    if (line.Length > 0)
                    {
                        onLine(line.ToString());
                        line.Clear();
                    }
                }
                else
                {
                    line.Append(c);
                }
            }
        }

        // Output that ends without a line break is still delivered as a final line.
        if (line.Length > 0)
        {
            onLine(line.ToString());
        }
    }
}
