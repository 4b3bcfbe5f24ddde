namespace SyncRescue.Core.Google;

/// <summary>A Google sign-in that failed or was refused.</summary>
public sealed class GoogleAuthException(string message) : Exception(message);
