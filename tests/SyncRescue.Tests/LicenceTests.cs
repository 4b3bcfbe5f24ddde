/*
 * Checks LicenceClient activation with StandIn's settings and with none, and LicenceState.From's
 * mapping from a stored LicenceRecord and the current time to a state kind and whether work is
 * permitted.
 */
using SyncRescue.Core.Licensing;
using SyncRescue.Core.Models;
using SyncRescue.Core.Storage;

namespace SyncRescue.Tests;

public sealed class LicenceTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task ARefusedActivationStoresNothingAndPermitsNoWork()
    {
        var paths = new AppPaths(_temp.Path);
        var client = new LicenceClient(paths, StandIn.Settings());

        // A refused key leaves no stored key and no state, also for a new client over the same
        // paths, so nothing was persisted.
        var error = await Assert.ThrowsAsync<LicenceException>(() => client.ActivateAsync("ABCD-1234"));

        Assert.Equal("The licence server refused this key.", error.Message);
        Assert.Null(client.StoredKey);
        Assert.Equal(LicenceStateKind.None, client.State.Kind);
        Assert.False(client.State.PermitsWork);
        Assert.Equal(LicenceStateKind.None, new LicenceClient(paths, StandIn.Settings()).State.Kind);

        // With a plain AppSettings there is no licence server to ask, and ActivateAsync throws for
        // that instead.
        var unset = await Assert.ThrowsAsync<LicenceException>(() => new LicenceClient(paths, new AppSettings()).ActivateAsync("ABCD-1234"));
        Assert.Contains("No licence server", unset.Message);
    }

    [Fact]
    public void TheStateFollowsTheServersLastAnswer()
    {
        var now = DateTimeOffset.UtcNow;
        // Each case builds a record with the given status and expiry, judged at the same now.
        LicenceState State(string status, DateTimeOffset? expires) =>
            LicenceState.From(new LicenceRecord { Key = "K", Status = status, ExpiresAt = expires }, now);

        Assert.Equal(LicenceStateKind.None, LicenceState.From(null, now).Kind);
        Assert.Equal(LicenceStateKind.Active, State("active", null).Kind);
        Assert.Equal(LicenceStateKind.Active, State("active", now.AddDays(1)).Kind);
        // Three days past expiry falls inside LicenceState.Grace, so the state is GracePeriod and
        // still permits work; one day beyond Grace it is Expired and does not.
        Assert.Equal(LicenceStateKind.GracePeriod, State("active", now.AddDays(-3)).Kind);
        Assert.True(State("active", now.AddDays(-3)).PermitsWork);
        Assert.Equal(LicenceStateKind.Expired, State("active", now - LicenceState.Grace - TimeSpan.FromDays(1)).Kind);
        Assert.False(State("active", now - LicenceState.Grace - TimeSpan.FromDays(1)).PermitsWork);
        // Revoked wins over a future expiry, and an unrecognised status is Invalid; neither
        // permits work.
        Assert.Equal(LicenceStateKind.Revoked, State("revoked", now.AddDays(30)).Kind);
        Assert.Equal(LicenceStateKind.Invalid, State("unknown", null).Kind);
        Assert.False(State("revoked", now.AddDays(30)).PermitsWork || State("unknown", null).PermitsWork);
    }
}
