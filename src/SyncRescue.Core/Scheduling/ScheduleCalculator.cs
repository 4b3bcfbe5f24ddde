using System.Diagnostics;
using SyncRescue.Core.Models;

namespace SyncRescue.Core.Scheduling;

/// <summary>Works out when a schedule is next due.</summary>
public static class ScheduleCalculator
{
    /// <summary>How long after the app starts an AfterStartup job runs.</summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);

    private static readonly DateTimeOffset AppStarted = Process.GetCurrentProcess().StartTime;

    /// <summary>The next due time after now, or null when the schedule never runs on its own.</summary>
    public static DateTimeOffset? NextOccurrence(ScheduleSettings schedule, DateTimeOffset now)
    {
        var local = now.ToLocalTime();
        switch (schedule.Kind)
        {
            case ScheduleKind.Interval:
                return now.AddMinutes(Math.Max(1, schedule.IntervalMinutes));
            case ScheduleKind.DailyAt:
            case ScheduleKind.Weekly:
                var at = new DateTimeOffset(local.Date.AddHours(schedule.Hour).AddMinutes(schedule.Minute));
                if (schedule.Kind == ScheduleKind.Weekly)
                {
                    at = at.AddDays(((int)schedule.DayOfWeek - (int)local.DayOfWeek + 7) % 7);
                }

                return at > now ? at : at.AddDays(schedule.Kind == ScheduleKind.Weekly ? 7 : 1);
            case ScheduleKind.AfterStartup:
                // Once per start: past the first run's time there is none until the app starts again.
                var due = AppStarted + StartupDelay;
                return now < due ? due : null;
            default:
                // Manual and Turbo never run from the schedule.
                return null;
        }
    }
}
