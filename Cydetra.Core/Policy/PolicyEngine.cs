/*
 * Decides whether play is allowed now, until when and why it ends, or why not and when it can next
 * start. Parent overrides are applied first in fixed priority, then the day's window and the
 * minute budget, which combines limit and bonus minutes against seconds already used.
 */
namespace Cydetra.Core.Policy;

public static class PolicyEngine
{
    public static Decision Evaluate(DateTime now, Rules rules, IReadOnlyList<Override> overrides, long usedSec, int bonusMin)
    {
        var today = now.Date;
        var todayText = LocalTime.DateText(today);
        var emergency = overrides.Any(o => o.Kind == Override.BlockUntilLifted);
        var day = overrides.Any(o => o.Kind == Override.BlockToday && o.Date == todayText);
        var stops = ParseAll(overrides, Override.StopIn, o => o.FireAt).Where(t => t.Date == today).ToList();
        var unlimited = overrides.Any(o => o.Kind == Override.UnlimitedToday && o.Date == todayText);

        // Outranks even an active grant and gives no next start.
        if (emergency) return Decision.Blocked(Decision.Reasons.ParentBlock, null);

        // Only future grants count; the latest wins and bypasses window, limit and stops.
        var grants = ParseAll(overrides, Override.Grant, g => g.Until).Where(g => now < g).ToList();
        if (grants.Count > 0)
        {
            var until = grants.Max();
            return new Decision(true, Decision.Reasons.Ok, until, Decision.EndsReasons.Grant, null, Seconds(until - now));
        }

        if (day || stops.Any(t => t <= now)) return Decision.Blocked(Decision.Reasons.ParentStop, NextStart(rules, today));

        var limitMin = rules.LimitFor(today);
        var window = rules.WindowFor(today);
        // Bonus or unlimited can open a zero-limit day; a missing window always blocks.
        if (window is null || (limitMin == 0 && bonusMin == 0 && !unlimited))
            return Decision.Blocked(Decision.Reasons.NoPlayToday, NextStart(rules, today));

        var windowStart = At(today, window.Value.Start);
        var windowEnd = At(today, window.Value.End);
        // Example: a 60 minute limit, 15 bonus minutes and 3000 s used give 4500 - 3000 = 1500 s
        // left.
        var remaining = (long)limitMin * 60 + (long)bonusMin * 60 - usedSec;
        if (now < windowStart)
            return Decision.Blocked(Decision.Reasons.BeforeWindow, unlimited || remaining > 0 ? windowStart : NextStart(rules, today));
        if (now >= windowEnd) return Decision.Blocked(Decision.Reasons.AfterWindow, NextStart(rules, today));
        if (!unlimited && remaining <= 0) return Decision.Blocked(Decision.Reasons.LimitReached, NextStart(rules, today));

        var candidates = new List<(DateTime At, string Reason, int Rank)> { (windowEnd, Decision.EndsReasons.Window, 1) };
        if (!unlimited) candidates.Add((now.AddSeconds(remaining), Decision.EndsReasons.Limit, 2));
        var upcomingStops = stops.Where(t => t > now).ToList();
        if (upcomingStops.Count > 0) candidates.Add((upcomingStops.Min(), Decision.EndsReasons.ParentStop, 0));
        // The earliest end wins; on a tie a parent stop (rank 0) beats the window end, which beats
        // the limit.
        var chosen = candidates.OrderBy(c => c.At).ThenBy(c => c.Rank).First();
        return new Decision(true, Decision.Reasons.Ok, chosen.At, chosen.Reason, null, Seconds(chosen.At - now));
    }

    public static DateTime? NextStart(Rules rules, DateTime afterDay)
    {
        // Overrides and bonus are ignored here, so zero-limit days are skipped; null if none of
        // the next seven days qualify.
        for (var i = 1; i <= 7; i++)
        {
            var day = afterDay.Date.AddDays(i);
            var window = rules.WindowFor(day);
            if (rules.LimitFor(day) > 0 && window is not null) return At(day, window.Value.Start);
        }

        return null;
    }

    private static DateTime At(DateTime day, int minutes) => day.Date.AddMinutes(minutes);

    private static long Seconds(TimeSpan span) => (long)span.TotalSeconds;

    private static IEnumerable<DateTime> ParseAll(IEnumerable<Override> overrides, string kind, Func<Override, string> field)
    {
        foreach (var o in overrides)
            if (o.Kind == kind && LocalTime.TryParse(field(o), out var t)) yield return t;
    }
}
