namespace SyncRescue.Core.Models;

/// <summary>How a destination is kept in step with the source.</summary>
public enum SyncMode
{
    /// <summary>Copies new and changed files; nothing is deleted at the destination.</summary>
    Sync,

    /// <summary>Makes the destination an exact copy, deleting files the source no longer has.</summary>
    Mirror,

    /// <summary>Writes a timestamped snapshot each run, hard-linking unchanged files.</summary>
    Versioned,
}

public enum DestinationKind
{
    Local,
    Ssh,
    GoogleDrive,
}

public enum RunResult
{
    Success,
    Failed,
    Cancelled,
}

public enum RunTrigger
{
    Manual,
    Schedule,
}

/// <summary>Which build of rsync is installed, and so which path form it expects.</summary>
public enum RsyncFlavour
{
    Cygwin,
    Msys2,
    Native,
}

public enum ScheduleKind
{
    Manual,
    Interval,
    DailyAt,
    Weekly,
    AfterStartup,
    Turbo,
}
