namespace SyncRescue.Core.Google;

/// <summary>Bytes uploaded so far of the bytes this run has to send.</summary>
public sealed record DriveProgress(long BytesDone, long BytesTotal);

/// <summary>What one Drive sync did. Error is null on success.</summary>
public sealed record DriveSyncResult(
    int FilesUploaded,
    int FilesSkipped,
    int FilesDeleted,
    long BytesUploaded,
    bool Cancelled,
    string? Error);
