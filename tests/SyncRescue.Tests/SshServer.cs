/*
 * Starts a private sshd on the loopback interface for the SSH backup tests and stops it on
 * Dispose. The constructor picks a free port, makes host and client keys with ssh-keygen, writes
 * authorized_keys, known_hosts and an sshd_config into its TempFolder, and adds an executable ssh
 * wrapper; then it starts sshd and waits until it accepts connections. Port, KeyPath and SshPath
 * are what a destination needs to reach it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SyncRescue.Tests;

/// <summary>
/// An OpenSSH server on 127.0.0.1 for the tests, with its own host key, a client key and a
/// known-hosts entry, and an ssh wrapper that reads that entry.
/// </summary>
public sealed class SshServer : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly Process _sshd;

    public SshServer()
    {
        // Binding to port 0 lets the system pick a free port, which is read and then released for
        // sshd to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", _folder.Combine("host_key"));
        // -N with an empty argument gives keys without a passphrase, so ssh can use them without
        // prompting.
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", KeyPath);
        File.Copy(KeyPath + ".pub", _folder.Combine("authorized_keys"));
        // The entry uses the bracketed host-and-port form that ssh looks up for a non-default
        // port.
        File.WriteAllText(_folder.Combine("known_hosts"), $"[127.0.0.1]:{Port} " + File.ReadAllText(_folder.Combine("host_key.pub")));
        File.WriteAllText(_folder.Combine("sshd_config"), string.Join('\n',
            $"Port {Port}", "ListenAddress 127.0.0.1", "HostKey " + _folder.Combine("host_key"),
            "AuthorizedKeysFile " + _folder.Combine("authorized_keys"), "StrictModes no", "UsePAM no",
            "PasswordAuthentication no", "PidFile " + _folder.Combine("sshd.pid"), ""));
        SshPath = _folder.Write("ssh", $"#!/bin/sh\nexec ssh -o UserKnownHostsFile={_folder.Combine("known_hosts")} \"$@\"\n");
        File.SetUnixFileMode(SshPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if (Environment.UserName == "root")
        {
            // sshd's privilege separation folder.
            Directory.CreateDirectory("/run/sshd");
        }

        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", ["-D", "-e", "-f", _folder.Combine("sshd_config")])
            { RedirectStandardError = true })!;
        // Polls every 100 ms; after attempt 100 the filter stops catching SocketException, so a
        // server that never comes up fails the constructor after about ten seconds.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                break;
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }

    public string KeyPath => _folder.Combine("client_key");

    /// <summary>ssh with this server's known-hosts file.</summary>
    public string SshPath { get; }

    public string RemoteFolder(string name) => _folder.Combine(name);

    private static void Run(string file, params string[] arguments)
    {
        using var process = Process.Start(file, arguments);
        process.WaitForExit();
    }

    public void Dispose()
    {
        _sshd.Kill();
        _sshd.Dispose();
        _folder.Dispose();
    }
}
