namespace SyncRescue.Core.Models;

/// <summary>When a job runs on its own.</summary>
public sealed class ScheduleSettings
{
    public ScheduleKind Kind { get; set; } = ScheduleKind.Manual;

    public int IntervalMinutes { get; set; } = 60;

    /// <summary>Local time of day for DailyAt and Weekly.</summary>
    public int Hour { get; set; }

    public int Minute { get; set; }

    public DayOfWeek DayOfWeek { get; set; } = DayOfWeek.Monday;

    /// <summary>The next due time, or null when none is worked out yet.</summary>
    public DateTimeOffset? NextRunAt { get; set; }
}
