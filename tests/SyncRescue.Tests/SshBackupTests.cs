/*
 * Backs up one folder over SSH to the SshServer fixture, which xunit shares across the class, and
 * reads the file back from the server's local folder. The destination uses the fixture's port and
 * client key and the current user name, and AppSettings.SshPath points at the fixture's ssh
 * wrapper so the host key is checked against its known-hosts file.
 */
using SyncRescue.Core.Jobs;
using SyncRescue.Core.Models;
using SyncRescue.Core.Storage;

namespace SyncRescue.Tests;

public sealed class SshBackupTests : IClassFixture<SshServer>, IDisposable
{
    private readonly SshServer _server;
    private readonly TempFolder _temp = new();

    public SshBackupTests(SshServer server) => _server = server;

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task AnSshDestinationReceivesTheFiles()
    {
        _temp.Write("source/sub/b.txt", "bravo");
        var paths = new AppPaths(_temp.Combine("data"));
        var service = new BackupService(new HistoryStore(paths.HistoryFile), paths);
        var remote = _server.RemoteFolder("remote");
        var job = new BackupJob
        {
            Name = "Docs",
            SourcePath = _temp.Combine("source"),
            Destinations =
            [
                new DestinationSettings
                {
                    Name = "Server", Kind = DestinationKind.Ssh, SshHost = "127.0.0.1", SshPort = _server.Port,
                    SshUser = Environment.UserName, SshKeyPath = _server.KeyPath, SshRemotePath = remote, RetryCount = 0,
                },
            ],
        };

        var record = Assert.Single(await service.RunJobAsync(job, new AppSettings { SshPath = _server.SshPath }));

        // The run's error is the assert message, so a failed run shows why.
        Assert.True(record.Result == RunResult.Success, record.Error);
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(remote, "sub", "b.txt")));
    }
}
