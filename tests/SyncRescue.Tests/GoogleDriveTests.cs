/*
 * Checks GoogleAccount sign-in, token refresh after a restart and sign-out, and Drive backups
 * through BackupService with GoogleDriveEngine, all with the settings and URLs from StandIn.
 * Uploaded files are read back from StandIn.DriveFolder, so the asserts look straight at the
 * remote copies. Each test has its own AppPaths in a TempFolder.
 */
using System.Text.Json.Nodes;
using SyncRescue.Core.Google;
using SyncRescue.Core.Jobs;
using SyncRescue.Core.Models;
using SyncRescue.Core.Storage;

namespace SyncRescue.Tests;

/// <summary>Google sign-in and Drive backups against the stand-in.</summary>
public sealed class GoogleDriveTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly AppSettings _settings = StandIn.Settings();
    private readonly AppPaths _paths;

    public GoogleDriveTests() => _paths = new AppPaths(_temp.Combine("data"));

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task SignsInStaysSignedInAndSignsOut()
    {
        var account = new GoogleAccount(_paths, _settings);
        await account.SignInAsync();

        Assert.True(account.IsSignedIn);
        Assert.Equal("backup.tester@example.com", account.Email);
        // After a restart with the access token run out, a fresh one is fetched and accepted.
        var file = Path.Combine(_paths.Root, "google.json");
        var stored = JsonNode.Parse(File.ReadAllText(file))!;
        var spent = stored["access_token"]!.GetValue<string>();
        stored["ExpiresAt"] = DateTimeOffset.UtcNow.AddHours(-1);
        File.WriteAllText(file, stored.ToJsonString());
        var afterRestart = new GoogleAccount(_paths, _settings);
        Assert.True(afterRestart.IsSignedIn);
        // GetAccessTokenAsync returns a token different from the stored one, and the Drive about
        // endpoint accepts it as a Bearer token.
        var fresh = await afterRestart.GetAccessTokenAsync(default);
        Assert.NotEqual(spent, fresh);
        using var http = new HttpClient();
        using var about = new HttpRequestMessage(HttpMethod.Get, StandIn.Url + "drive/v3/about");
        about.Headers.Authorization = new("Bearer", fresh);
        Assert.True((await http.SendAsync(about)).IsSuccessStatusCode);

        // Sign-out clears the state on disk as well, since a new GoogleAccount over the same paths
        // is signed out too.
        await account.SignOutAsync();
        Assert.False(account.IsSignedIn);
        Assert.False(new GoogleAccount(_paths, _settings).IsSignedIn);
    }

    [Fact]
    public async Task SignInWithoutAClientIdSaysItIsNotSetUp()
    {
        // A bare AppSettings has no Google client ID, so SignInAsync throws GoogleAuthException.
        var error = await Assert.ThrowsAsync<GoogleAuthException>(() => new GoogleAccount(_paths, new AppSettings()).SignInAsync());
        Assert.Contains("not set up", error.Message);
    }

    [Fact]
    public async Task ADriveBackupUploadsSkipsWhatDidNotChangeAndMirrorDeletes()
    {
        _temp.Write("source/a.txt", "alpha");
        _temp.Write("source/sub/b.txt", "bravo");
        _temp.Write("source/skip.tmp", "x");
        var account = new GoogleAccount(_paths, _settings);
        var history = new HistoryStore(_paths.HistoryFile);
        // The engine takes the account's GetAccessTokenAsync as its token source, and the last
        // argument lets each run ask whether the account is signed in.
        var service = new BackupService(history, _paths,
            new GoogleDriveEngine(new Uri(_settings.GoogleApiUrl), account.GetAccessTokenAsync), () => account.IsSignedIn);
        // A new GUID in the folder name keeps this run's remote files apart from any left by other
        // runs.
        var folder = "Backups-" + Guid.NewGuid().ToString("N");
        var destination = new DestinationSettings { Name = "Drive", Kind = DestinationKind.GoogleDrive, GoogleFolder = folder, RetryCount = 0 };
        var job = new BackupJob { Name = "Docs", SourcePath = _temp.Combine("source"), Destinations = [destination], Excludes = ["*.tmp"] };
        var remote = Path.Combine(StandIn.DriveFolder, folder);

        // Signed out, preflight fails the run.
        var signedOut = Assert.Single(await service.RunJobAsync(job, _settings));
        Assert.Equal(RunResult.Failed, signedOut.Result);
        Assert.Contains("Not signed in", signedOut.Error);

        await account.SignInAsync();
        var first = Assert.Single(await service.RunJobAsync(job, _settings));
        Assert.True(first.Result == RunResult.Success, first.Error);
        // Two files go up because skip.tmp is excluded.
        Assert.Equal(2, first.FilesTransferred);
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(remote, "sub", "b.txt")));
        Assert.False(File.Exists(Path.Combine(remote, "skip.tmp")));

        _temp.Write("source/a.txt", "alpha, changed");
        // An extra file put straight into the remote folder survives the default mode, and only
        // the changed a.txt is uploaded again.
        File.WriteAllText(Path.Combine(remote, "extra.txt"), "old");
        var second = Assert.Single(await service.RunJobAsync(job, _settings));
        Assert.Equal(1, second.FilesTransferred);
        Assert.Equal("alpha, changed", File.ReadAllText(Path.Combine(remote, "a.txt")));
        Assert.True(File.Exists(Path.Combine(remote, "extra.txt")));

        // Switching the same destination to Mirror makes the third run delete the extra file and
        // keep the synced ones.
        destination.ModeOverride = SyncMode.Mirror;
        Assert.Equal(RunResult.Success, Assert.Single(await service.RunJobAsync(job, _settings)).Result);
        Assert.False(File.Exists(Path.Combine(remote, "extra.txt")));
        Assert.True(File.Exists(Path.Combine(remote, "sub", "b.txt")));
    }
}
