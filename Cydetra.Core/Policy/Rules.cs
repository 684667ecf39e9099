/*
 * Holds limits and play windows for weekdays and weekends, with vacation mode treating every day
 * as a weekend; windows are "HH:mm" pairs turned into minutes after midnight.
 */
namespace Cydetra.Core.Policy;

public sealed record Rules
{
    public int WeekdayLimitMin { get; init; } = 60;
    public int WeekendLimitMin { get; init; } = 120;
    public string[] WeekdayWindow { get; init; } = ["16:00", "20:30"];
    public string[] WeekendWindow { get; init; } = ["10:00", "21:00"];
    public bool VacationMode { get; init; }

    public bool IsWeekend(DateTime day) => VacationMode || day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    public int LimitFor(DateTime day) => IsWeekend(day) ? WeekendLimitMin : WeekdayLimitMin;

    public (int Start, int End)? WindowFor(DateTime day)
    {
        var raw = IsWeekend(day) ? WeekendWindow : WeekdayWindow;
        var start = ParseHm(raw[0]);
        var end = ParseHm(raw[1]);
        // An end not after the start means no window, so windows cannot cross midnight.
        return end <= start ? null : (start, end);
    }

    internal static int ParseHm(string s)
    {
        var parts = s.Split(':');
        // Example: "20:30" gives 20 * 60 + 30 = 1230.
        return int.Parse(parts[0]) * 60 + int.Parse(parts[1]);
    }
}
