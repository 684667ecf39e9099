/*
 * Checks the Russian texts the tray UI builds. These are the minute plurals, the countdown, when
 * play is next allowed, the block screen body and the tray tooltip for each service mode.
 */
using Cydetra.Ui;

namespace Cydetra.Tests;

/// <summary>The tray UI's texts (Format.cs, linked from Cydetra.Ui).</summary>
public class FormatTests
{
    [Fact]
    public void Plural_forms()
    {
        // The form follows the last two digits: 1, 21 and 101 take the singular, 2–4 and 22–24 the
        // few-form, and 0, 5–20 and 111 the many-form. -2 behaves like 2, and MinutesAcc changes
        // only the singular.
        Assert.Equal(["1 минута", "2 минуты", "5 минут", "11 минут", "14 минут", "21 минута", "24 минуты", "101 минута", "111 минут", "0 минут", "-2 минуты"],
            new long[] { 1, 2, 5, 11, 14, 21, 24, 101, 111, 0, -2 }.Select(Format.Minutes));
        Assert.Equal(["1 минуту", "3 минуты", "21 минуту", "12 минут"], new long[] { 1, 3, 21, 12 }.Select(Format.MinutesAcc));
    }

    [Fact]
    public void Remaining_in_minutes_and_in_the_last_two()
    {
        // Seconds up to 120 show as m:ss, and negatives clamp to 0:00. Above that, whole minutes
        // round up, so 121 seconds reads 3 мин.
        Assert.Equal(["0:00", "0:30", "1:15", "2:00", "3 мин", "60 мин"],
            new long[] { -5, 30, 75, 120, 121, 3600 }.Select(Format.Remaining));
    }

    [Fact]
    public void Next_allowed_and_the_block_screen()
    {
        const string now = "2026-10-07T17:48:00"; // Wednesday
        // Null, or text not in the seconds-precision local form, falls back to the
        // waiting-for-parent phrase. Otherwise the text says today, tomorrow or the weekday name,
        // relative to now.
        Assert.Equal("когда родитель разрешит", Format.NextAllowed(null, now));
        Assert.Equal("когда родитель разрешит", Format.NextAllowed("2026-10-07 18:00", now));
        Assert.Equal("сегодня с 18:30", Format.NextAllowed("2026-10-07T18:30:00", now));
        Assert.Equal("завтра с 16:00", Format.NextAllowed("2026-10-08T16:00:00", now));
        Assert.Equal("в субботу с 10:00", Format.NextAllowed("2026-10-10T10:00:00", now));

        // parent_block ignores the time and before_window has its own opening. Every other reason,
        // null included, uses the next-game sentence built from NextAllowed.
        Assert.Equal("Играть можно будет, когда родитель снимет блок.", Format.BlockedBody("parent_block", "2026-10-08T16:00:00", now));
        Assert.Equal("Играть можно сегодня с 18:30.", Format.BlockedBody("before_window", "2026-10-07T18:30:00", now));
        Assert.Equal("Следующая игра — завтра с 16:00.", Format.BlockedBody("limit_reached", "2026-10-08T16:00:00", now));
        Assert.Equal("Следующая игра — когда родитель разрешит.", Format.BlockedBody(null, null, now));
    }

    [Fact]
    public void Tooltip_by_mode()
    {
        const string now = "2026-10-07T17:48:00";
        // A null mode gives the not-running text. With both flags false the tooltip adds the next
        // start and the no-internet note, and 780 seconds shows as 13 minutes.
        Assert.Equal("Таймыч не запущен", Format.Tooltip(null, false, true, 0, null, null));
        Assert.Equal("Таймыч: ПК не подключён к родителю", Format.Tooltip("not_paired", false, true, 0, null, now));
        Assert.Equal("Таймыч отключён родителем", Format.Tooltip("revoked", true, true, 0, null, now));
        Assert.Equal("Таймыч: осталось 13 мин", Format.Tooltip("active", true, true, 780, null, now));
        Assert.Equal("Таймыч: сейчас играть нельзя — завтра с 16:00 (нет интернета)",
            Format.Tooltip("active", false, false, 0, "2026-10-08T16:00:00", now));
    }
}
