using SyncRescue.Core.Models;

namespace SyncRescue.ViewModels;

/// <summary>How a job is shown in lists.</summary>
public static class JobRow
{
    /// <summary>The schedule in a few words, for the job's chip.</summary>
    public static string Describe(ScheduleSettings schedule) => schedule.Kind switch
    {
        ScheduleKind.Interval => schedule.IntervalMinutes % 60 == 0
            ? $"Every {schedule.IntervalMinutes / 60} h"
            : $"Every {schedule.IntervalMinutes} min",
        ScheduleKind.DailyAt => $"Daily at {schedule.Hour:00}:{schedule.Minute:00}",
        ScheduleKind.Weekly => $"{schedule.DayOfWeek}s at {schedule.Hour:00}:{schedule.Minute:00}",
        ScheduleKind.AfterStartup => "After startup",
        ScheduleKind.Turbo => "Turbo",
        _ => "Manual",
    };
}
