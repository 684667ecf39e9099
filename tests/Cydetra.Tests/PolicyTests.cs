/*
 * Exercises the pure policy decision. Given a moment, rules, overrides, seconds used and bonus
 * minutes, Evaluate returns whether play is allowed and why, when play ends and for what reason,
 * the next start and the remaining seconds. The helpers fix the day to a Wednesday, so each test
 * only picks a time of day, usage and overrides.
 */
using Cydetra.Core.Policy;

namespace Cydetra.Tests;

/// <summary>PolicyEngine.Evaluate's branches and NextStart; Rules' windows and vacation mode.</summary>
public class PolicyTests
{
    // Wednesday; the default rules give 60 minutes from 16:00 to 20:30 on weekdays.
    private static readonly DateTime Wed = new(2026, 10, 7);
    /// <summary>
    /// The default rules also give weekends 10:00 to 21:00, as the window test shows.
    /// </summary>
    private static readonly Rules Default = new();

    /// <summary>
    /// Used time is in seconds and bonus in minutes, as the limit test's numbers show.
    /// </summary>
    private static Decision At(int h, int m, long used = 0, int bonus = 0, Rules? rules = null, params Override[] o) =>
        PolicyEngine.Evaluate(Wed.AddHours(h).AddMinutes(m), rules ?? Default, o, used, bonus);

    /// <summary>
    /// A block carries no end time and zero remaining seconds, only a reason and a next start.
    /// </summary>
    private static Decision Blocked(string reason, DateTime? next) => new(false, reason, null, null, next, 0);

    private static Override Kind(string kind, string? date = null, string? fireAt = null, string? until = null) =>
        new() { Kind = kind, Date = date, FireAt = fireAt, Until = until };

    [Fact]
    public void Lift_required_block_outranks_a_grant_and_gives_no_next_start()
    {
        // block_until_lifted wins even over a grant running to 18:00. Next start is null because
        // no schedule can lift this block.
        var d = At(17, 0, o: [Kind(Override.BlockUntilLifted), Override.NewGrant(Wed.AddHours(18))]);
        Assert.Equal(Blocked("parent_block", null), d);
    }

    [Fact]
    public void Latest_unexpired_grant_allows_play_over_a_day_block_and_the_limit()
    {
        // The grants end at 17:30, 18:00 and 16:00, and the 16:00 one has expired by 17:00. The
        // latest, 18:00, sets the end and gives 3600 seconds despite the day block and the spent
        // limit.
        var d = At(17, 0, used: 99_999, o: [Kind(Override.BlockToday, "2026-10-07"),
            Override.NewGrant(Wed.AddHours(17.5)), Override.NewGrant(Wed.AddHours(18)), Override.NewGrant(Wed.AddHours(16))]);
        Assert.Equal(new Decision(true, "ok", Wed.AddHours(18), "grant", null, 3600), d);
    }

    [Fact]
    public void Parent_stop_blocks_until_the_next_day_start()
    {
        // The next start skips the rest of today and lands on Thursday's 16:00 opening.
        var tomorrow = Wed.AddDays(1).AddHours(16);
        Assert.Equal(Blocked("parent_stop", tomorrow), At(17, 0, o: Kind(Override.BlockToday, "2026-10-07")));
        Assert.Equal(Blocked("parent_stop", tomorrow), At(17, 0, o: Kind(Override.StopIn, fireAt: "2026-10-07T17:00:00")));
        // A block for another day and a stop that has not fired yet leave play allowed.
        Assert.True(At(17, 0, o: [Kind(Override.BlockToday, "2026-10-06"), Kind(Override.StopIn, fireAt: "2026-10-07T17:10:00")]).Allowed);
    }

    [Fact]
    public void No_play_today_without_limit_or_window_unless_bonus_or_unlimited()
    {
        // With a weekday limit of 0, Thursday and Friday give no play either, so the next start
        // falls on Saturday 10:00.
        var zero = new Rules { WeekdayLimitMin = 0 };
        var next = Wed.AddDays(3).AddHours(10); // Saturday
        Assert.Equal(Blocked("no_play_today", next), At(17, 0, rules: zero));
        Assert.True(At(17, 0, bonus: 10, rules: zero).Allowed);
        Assert.True(At(17, 0, rules: zero, o: Kind(Override.UnlimitedToday, "2026-10-07")).Allowed);
        // A window that opens and closes at 20:00 counts as no play, just like a zero limit.
        var noWindow = new Rules { WeekdayWindow = ["20:00", "20:00"] };
        Assert.Equal("no_play_today", At(17, 0, rules: noWindow).Reason);
    }

    [Fact]
    public void Before_and_after_the_window()
    {
        // Before 16:00 with time left, the next start is today's opening.
        Assert.Equal(Blocked("before_window", Wed.AddHours(16)), At(10, 0));
        // With the limit already spent, the next start is another day's.
        Assert.Equal(Blocked("before_window", Wed.AddDays(1).AddHours(16)), At(10, 0, used: 3600));
        // At exactly 20:30 the window has already closed.
        Assert.Equal(Blocked("after_window", Wed.AddDays(1).AddHours(16)), At(20, 30));
    }

    [Fact]
    public void Limit_counts_bonus_minutes()
    {
        // The 60-minute limit plus 15 bonus minutes is 4500 seconds. With 3000 used, 1500 remain,
        // so play ends at 17:25.
        Assert.Equal(new Decision(true, "ok", Wed.AddHours(17).AddMinutes(25), "limit", null, 1500), At(17, 0, used: 3000, bonus: 15));
        Assert.Equal(Blocked("limit_reached", Wed.AddDays(1).AddHours(16)), At(17, 0, used: 3600));
    }

    [Fact]
    public void Unlimited_today_ends_with_the_window()
    {
        // Unlimited ignores the seconds used and ends at the 20:30 window close, 12,600 seconds
        // after 17:00.
        var d = At(17, 0, used: 99_999, o: Kind(Override.UnlimitedToday, "2026-10-07"));
        Assert.Equal(new Decision(true, "ok", Wed.AddHours(20.5), "window", null, 12_600), d);
    }

    [Fact]
    public void Earliest_end_wins_and_ties_go_to_the_lower_rank()
    {
        // Parent stop beats the window end at the same moment.
        var stop = At(19, 30, o: Kind(Override.StopIn, fireAt: "2026-10-07T20:30:00"));
        Assert.Equal("parent_stop", stop.EndsReason);
        // The window end beats the limit at the same moment.
        Assert.Equal("window", At(19, 30).EndsReason);
        // With 60 seconds used, the limit ends at 20:29, a minute before the window closes, so the
        // limit wins outright.
        Assert.Equal("limit", At(19, 30, used: 60).EndsReason);
        // A stop at 17:05 is simply the earliest end.
        Assert.Equal("parent_stop", At(17, 0, o: Kind(Override.StopIn, fireAt: "2026-10-07T17:05:00")).EndsReason);
    }

    [Fact]
    public void Next_start_searches_seven_days()
    {
        // From Friday 22:00, past that day's window, the search finds Saturday's 10:00 opening.
        Assert.Equal(new DateTime(2026, 10, 10, 10, 0, 0), PolicyEngine.NextStart(Default, new DateTime(2026, 10, 9, 22, 0, 0)));
        // With both limits at zero no day in the search qualifies, so the result is null.
        Assert.Null(PolicyEngine.NextStart(new Rules { WeekdayLimitMin = 0, WeekendLimitMin = 0 }, Wed));
    }

    [Fact]
    public void Rules_windows_and_vacation_mode()
    {
        // Windows are minutes from midnight: 960 is 16:00 and 1230 is 20:30.
        Assert.Equal((960, 1230), Default.WindowFor(Wed));
        Assert.Equal((600, 1260), Default.WindowFor(Wed.AddDays(3)));
        // Vacation mode gives a weekday the 120-minute limit and the weekend window.
        var vacation = new Rules { VacationMode = true };
        Assert.Equal(120, vacation.LimitFor(Wed));
        Assert.Equal((600, 1260), vacation.WindowFor(Wed));
    }
}
