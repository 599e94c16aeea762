/*
 * Describes one recurring or one-off trigger for a backup job as plain serializable settings. Only
 * the fields that match Type are read; the others keep their defaults. GetNextOccurrence turns
 * those settings into the next concrete local run time. Summary renders the same settings as a
 * short label, which is excluded from JSON and reused by ToString.
 */
using System.Text.Json.Serialization;

namespace Fenrezo.VaultGuard.Core.Models;

public enum ScheduleType { Interval, Daily, Weekly, Monthly, Cron, Once }

public class ScheduleDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public ScheduleType Type { get; set; } = ScheduleType.Daily;
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Values below 1 are treated as 1 when computing runs. Summary shows whole hours when the
    /// value divides by 60, so 120 reads "Every 2 hour(s)" and 90 reads "Every 90 minute(s)".
    /// </summary>
    public int IntervalMinutes { get; set; } = 60;              // Interval: run every N minutes
    public TimeSpan TimeOfDay { get; set; } = new(2, 0, 0);     // Daily/Weekly/Monthly: local start time
    /// <summary>
    /// An empty list makes a Weekly schedule never fire.
    /// </summary>
    public List<DayOfWeek> Days { get; set; } = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];
    public int DayOfMonth { get; set; } = 1;                     // Monthly: day 1-31 (clamped)
    public bool LastDayOfMonth { get; set; }
    public string CronExpression { get; set; } = "0 2 * * *";
    public DateTime? RunOnceAt { get; set; }

    /// <summary>Next run strictly after local time <paramref name="afterLocal"/>, or null if never (disabled/invalid).</summary>
    public DateTime? GetNextOccurrence(DateTime afterLocal)
    {
        // A disabled schedule never yields a time, whatever its type.
        if (!Enabled) return null;
        switch (Type)
        {
            case ScheduleType.Interval:
                // The interval counts from the given time, not from a fixed grid, so each run
                // moves the next one. For example, 10:17 with 60 gives 11:17.
                return afterLocal.AddMinutes(Math.Max(1, IntervalMinutes));

            case ScheduleType.Daily:
            {
                // Example: after 14:00 with TimeOfDay 02:00, today's 02:00 has already passed, so
                // tomorrow 02:00 is returned. At exactly 02:00 the strict comparison also moves
                // the run to tomorrow.
                var candidate = afterLocal.Date + TimeOfDay;
                return candidate > afterLocal ? candidate : candidate.AddDays(1);
            }

            case ScheduleType.Weekly:
            {
                if (Days.Count == 0) return null;
                // Eight days (0 through 7) are checked so a single selected weekday whose time
                // today has already passed is still found one week later.
                for (var i = 0; i <= 7; i++)
                {
                    var d = afterLocal.Date.AddDays(i) + TimeOfDay;
                    if (d > afterLocal && Days.Contains(d.DayOfWeek)) return d;
                }
                return null;
            }

            case ScheduleType.Monthly:
            {
                // Fourteen months starting with the current one is enough to find any day.
                // Example: DayOfMonth 31 after 15 February is clamped to February's last day at
                // TimeOfDay.
                for (var m = 0; m < 14; m++)
                {
                    var baseDate = new DateTime(afterLocal.Year, afterLocal.Month, 1).AddMonths(m);
                    var days = DateTime.DaysInMonth(baseDate.Year, baseDate.Month);
                    // LastDayOfMonth overrides DayOfMonth. Otherwise the day is clamped into the
                    // month, so 0 becomes 1 and 31 becomes 30 in April.
                    var day = LastDayOfMonth ? days : Math.Clamp(DayOfMonth, 1, days);
                    var d = new DateTime(baseDate.Year, baseDate.Month, day) + TimeOfDay;
                    if (d > afterLocal) return d;
                }
                return null;
            }

            case ScheduleType.Cron:
                try
                {
                    var cron = Cronos.CronExpression.Parse(CronExpression, Cronos.CronFormat.Standard);
                    // The input is treated as local time and converted to UTC, because Cronos
                    // takes a UTC instant plus a zone to evaluate the expression. The result is
                    // converted back to local time. A parse failure is caught and gives null.
                    var utc = DateTime.SpecifyKind(afterLocal, DateTimeKind.Local).ToUniversalTime();
                    var next = cron.GetNextOccurrence(utc, TimeZoneInfo.Local);
                    return next?.ToLocalTime();
                }
                catch { return null; }

            case ScheduleType.Once:
                // Fires only while RunOnceAt is strictly later than afterLocal. Once that moment
                // has passed, it returns null.
                return RunOnceAt is { } at && at > afterLocal ? at : null;

            default:
                return null;
        }
    }

    [JsonIgnore]
    public string Summary
    {
        get
        {
            // TimeOfDay is added to today's date only so it can be formatted as HH:mm.
            var at = DateTime.Today.Add(TimeOfDay).ToString("HH:mm");
            // For Weekly, ((int)d + 6) % 7 maps Monday to 0 and Sunday to 6, so days list Monday
            // first, each cut to three letters.
            var text = Type switch
            {
                ScheduleType.Interval => IntervalMinutes % 60 == 0 ? $"Every {IntervalMinutes / 60} hour(s)" : $"Every {IntervalMinutes} minute(s)",
                ScheduleType.Daily => $"Daily at {at}",
                ScheduleType.Weekly => "Weekly " + string.Join(",", Days.OrderBy(d => ((int)d + 6) % 7).Select(d => d.ToString()[..3])) + " at " + at,
                ScheduleType.Monthly => LastDayOfMonth ? $"Monthly on last day at {at}" : $"Monthly on day {DayOfMonth} at {at}",
                ScheduleType.Cron => "Cron: " + CronExpression,
                ScheduleType.Once => $"Once at {RunOnceAt:yyyy-MM-dd HH:mm}",
                _ => Type.ToString(),
            };
            return Enabled ? text : text + " [disabled]";
        }
    }

    public override string ToString() => Summary;
}
