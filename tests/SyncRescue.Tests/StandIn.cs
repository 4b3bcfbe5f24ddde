using SyncRescue.Core.Models;

namespace SyncRescue.Tests;

/// <summary>The stand-in for Google and the licence server that test.sh starts.</summary>
public static class StandIn
{
    public static string Url => Environment.GetEnvironmentVariable("SYNCRESCUE_STANDIN")
        ?? throw new InvalidOperationException("Run the tests with test.sh, which starts the stand-in.");

    /// <summary>The folder where the Drive stand-in keeps its files.</summary>
    public static string DriveFolder => Environment.GetEnvironmentVariable("SYNCRESCUE_STANDIN_DATA")!;

    /// <summary>Settings that point the app at the stand-in.</summary>
    public static AppSettings Settings() => new()
    {
        GoogleClientId = "syncrescue-tests",
        GoogleAuthUrl = Url + "o/oauth2/v2/auth",
        GoogleTokenUrl = Url + "token",
        GoogleRevokeUrl = Url + "revoke",
        GoogleApiUrl = Url,
        LicenceServerUrl = Url + "licence",
    };
}
