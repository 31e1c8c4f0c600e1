/*
 * Defines the filter choices for viewing data. In the exam option a null id means all tests. Each
 * date range option computes its bounds in UTC at the moment its factory is called.
 */
using System;

namespace CBT.Admin.ViewModels;

public record ExamFilterOption(string DisplayName, int? ExamId)
{
    public static ExamFilterOption All() => new("All Tests", null);
    /// <summary>
    /// Lets controls that render items through ToString show the display name.
    /// </summary>
    public override string ToString() => DisplayName;
}

public record DateRangeOption(string DisplayName, DateRangeType Type, DateTime? StartUtc, DateTime? EndUtc)
{
    private static DateTime SpecifyUtc(DateTime date) => DateTime.SpecifyKind(date, DateTimeKind.Utc);

    public static DateRangeOption AllTime() => new("All Time", DateRangeType.AllTime, null, null);
    public static DateRangeOption Today()
    {
        var today = SpecifyUtc(DateTime.UtcNow.Date);
        // The end is the last tick of the day, so the range is inclusive at both ends.
        return new DateRangeOption("Today", DateRangeType.Today, today, today.AddDays(1).AddTicks(-1));
    }

    public static DateRangeOption Last7Days()
    {
        var end = SpecifyUtc(DateTime.UtcNow.Date).AddDays(1).AddTicks(-1);
        // Today minus six days, so the range covers seven calendar days including today.
        var start = SpecifyUtc(DateTime.UtcNow.Date).AddDays(-6);
        return new DateRangeOption("Last 7 Days", DateRangeType.Last7Days, start, end);
    }

    public static DateRangeOption Last30Days()
    {
        var end = SpecifyUtc(DateTime.UtcNow.Date).AddDays(1).AddTicks(-1);
        var start = SpecifyUtc(DateTime.UtcNow.Date).AddDays(-29);
        return new DateRangeOption("Last 30 Days", DateRangeType.Last30Days, start, end);
    }

    public static DateRangeOption ThisMonth()
    {
        var now = DateTime.UtcNow;
        // Starts at the first instant of the current UTC month; for a 31-day month the end is the
        // 31st at the last tick before midnight.
        var start = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var end = start.AddMonths(1).AddTicks(-1);
        return new DateRangeOption("This Month", DateRangeType.ThisMonth, start, end);
    }

    public static DateRangeOption Custom() => new("Custom Range", DateRangeType.Custom, null, null);
}
