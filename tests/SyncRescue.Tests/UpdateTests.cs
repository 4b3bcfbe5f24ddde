/*
 * Tests UpdateService's version check and hash-checked download against an HttpListener on
 * 127.0.0.1. The constructor starts a background loop that answers /setup.exe with the Installer
 * bytes and any other path with the JSON that Feed stored for it, or an empty body. Feed writes a
 * feed naming a version, the installer URL and a hash, and returns its URL.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SyncRescue.Core.Updates;

namespace SyncRescue.Tests;

/// <summary>The update check and download against a feed served on 127.0.0.1.</summary>
public sealed class UpdateTests : IDisposable
{
    private static readonly byte[] Installer = Encoding.UTF8.GetBytes("installer bytes");
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _files = new();
    private readonly string _url;

    public UpdateTests()
    {
        var port = new Random().Next(20000, 60000);
        _url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath == "/setup.exe"
                    ? Installer
                    : Encoding.UTF8.GetBytes(_files.GetValueOrDefault(context.Request.Url.AbsolutePath, ""));
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Stop();

    private string Feed(string name, string version, string sha256)
    {
        _files["/" + name] = $$"""{"version": "{{version}}", "url": "{{_url}}setup.exe", "sha256": "{{sha256}}", "size": 15, "notes": "Fixes"}""";
        return _url + name;
    }

    [Fact]
    public async Task TheCheckFindsANewerVersionOnly()
    {
        var service = new UpdateService();
        var current = new Version(1, 2, 0);

        // 1.3.0 is newer than 1.2.0 and gives an update; an equal version gives null, and version
        // text that does not parse throws UpdateException.
        var update = await service.CheckAsync(current, Feed("newer.json", "1.3.0", "00"), default);
        Assert.Equal("1.3.0", update!.DisplayVersion);
        Assert.Equal("Fixes", update.Notes);
        Assert.Null(await service.CheckAsync(current, Feed("same.json", "1.2.0", "00"), default));
        await Assert.ThrowsAsync<UpdateException>(() => service.CheckAsync(current, Feed("bad.json", "one point three", "00"), default));
    }

    [Fact]
    public async Task TheDownloadIsCheckedAgainstItsHash()
    {
        var service = new UpdateService();
        // The good feed carries the real SHA-256 of Installer in hex, so the download is accepted
        // and its bytes match.
        var good = (await service.CheckAsync(new Version(1, 0), Feed("good.json", "2.0", Convert.ToHexString(SHA256.HashData(Installer))), default))!;
        var file = await service.DownloadAsync(good, null);
        Assert.Equal(Installer, File.ReadAllBytes(file));
        File.Delete(file);

        // A copy whose hash differs from the bytes' hash is refused with a checksum message, and
        // nothing exists at the earlier download path afterwards.
        var damaged = good with { Sha256 = new string('0', 64) };
        var error = await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAsync(damaged, null));
        Assert.Contains("checksum does not match", error.Message);
        Assert.False(File.Exists(file));
    }
}
