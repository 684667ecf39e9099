/*
 * Builds the Russian text the child sees: plural forms for minute counts, remaining time, phrases
 * for when play is allowed next, blocked-window titles and bodies, warning and answer lines, and
 * the tray tooltip. Timestamps arrive as strings in one fixed format that TryParse accepts.
 * NextAllowed compares the target date with the supplied local time, or with the machine clock
 * when that is missing. BlockedBody and Tooltip are built on top of NextAllowed and Remaining.
 */
using System.Globalization;

namespace Cydetra.Ui;

/// <summary>Русские формы «минута/минуты/минут» и прочая мелочь текстов.</summary>
public static class Format
{
    /// <summary>
    /// Returns an index into the three-word tables: 0 when the last digit is 1, 1 when it is 2–4,
    /// and 2 otherwise, except that endings 11–14 always give 2. For example, 21 gives 0, 22 gives
    /// 1, 112 gives 2 (since 112 % 100 = 12), and 5 gives 2.
    /// </summary>
    private static int Form(long n)
    {
        // Negative counts take the same word form as their absolute value.
        n = Math.Abs(n);
        long m = n % 100;
        // The teens are checked on the last two digits first, because 11–14 take the third form
        // even though their last digit is 1–4.
        if (m is >= 11 and <= 14)
            return 2;
        m = n % 10;
        return m == 1 ? 0 : m is 2 or 3 or 4 ? 1 : 2;
    }

    public static string Minutes(long n) => $"{n} {new[] { "минута", "минуты", "минут" }[Form(n)]}";
    /// <summary>
    /// Uses the accusative singular, as in "через 1 минуту" and "добавил 1 минуту"; the other two
    /// forms are the same as in Minutes.
    /// </summary>
    public static string MinutesAcc(long n) => $"{n} {new[] { "минуту", "минуты", "минут" }[Form(n)]}";

    /// <summary>Остаток времени: «24 мин» для окна, «0:30» для таймера в минуте.</summary>
    public static string Remaining(long sec)
    {
        if (sec < 0) sec = 0;
        // Above 120 seconds, whole minutes are shown rounded up, so 1440 gives "24 мин" and 121
        // gives (121+59)/60 = "3 мин". At 120 or below it shows m:ss, so 90 gives "1:30". Negative
        // input is shown as zero.
        return sec > 120 ? $"{(sec + 59) / 60} мин" : $"{sec / 60}:{sec % 60:00}";
    }

    /// <summary>
    /// Uses an exact pattern with the invariant culture and no time zone. Null or any other shape
    /// returns false and leaves dt at its default.
    /// </summary>
    public static bool TryParse(string? s, out DateTime dt) =>
        DateTime.TryParseExact(s, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out dt);

    /// <summary>
    /// Indexed by casting DayOfWeek to int, where Sunday is 0, so the array must start with Sunday.
    /// </summary>
    private static readonly string[] Weekdays =
        { "в воскресенье", "в понедельник", "во вторник", "в среду", "в четверг", "в пятницу", "в субботу" };

    /// <summary>«когда родитель разрешит», «сегодня с 18:00», «завтра с 18:00», «в субботу с 18:00».</summary>
    public static string NextAllowed(string? next, string? now)
    {
        if (!TryParse(next, out var at)) return "когда родитель разрешит";
        // "Today" comes from the agent's local_time when it parses, so "сегодня" and "завтра"
        // follow the agent's clock rather than this machine's.
        var today = TryParse(now, out var local) ? local.Date : DateTime.Now.Date;
        var t = at.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (at.Date == today) return "сегодня с " + t;
        if (at.Date == today.AddDays(1)) return "завтра с " + t;
        // Any date past tomorrow is named by its weekday only.
        return Weekdays[(int)at.DayOfWeek] + " с " + t;
    }

    /// <summary>
    /// Null and unknown reasons fall through to the generic end-of-day title.
    /// </summary>
    public static string BlockedTitle(string? reason) => reason switch
    {
        "parent_stop" => "Игру остановил родитель",
        "parent_block" => "Roblox на паузе",
        "before_window" => "Ещё рано",
        "no_play_today" => "Сегодня без Roblox",
        _ => "На сегодня всё",
    };

    /// <summary>
    /// Only parent_block omits a time, and only before_window says "можно". Every other reason,
    /// null included, names the next game.
    /// </summary>
    public static string BlockedBody(string? reason, string? next, string? now) => reason switch
    {
        "parent_block" => "Играть можно будет, когда родитель снимет блок.",
        "before_window" => "Играть можно " + NextAllowed(next, now) + ".",
        _ => "Следующая игра — " + NextAllowed(next, now) + ".",
    };

    public static string WarningText(int minutes) =>
        "Через " + MinutesAcc(minutes) + " Таймыч закончит игру. Успей сохраниться и попрощаться с друзьями";

    public static string AnswerText(string? status, int minutes, string? by)
    {
        // A null, empty or whitespace-only sender becomes "Родитель"; any other name is trimmed.
        string name = string.IsNullOrWhiteSpace(by) ? "Родитель" : by.Trim();
        // Any status other than "approved", including null, produces the refusal line, and the
        // minutes are not mentioned.
        return status == "approved"
            ? $"{name} добавил(а) {MinutesAcc(minutes)}! Играй 🎮"
            : name + ": не сегодня";
    }

    /// <summary>Подсказка у иконки в трее.</summary>
    public static string Tooltip(string? mode, bool connected, bool allowed, long remainingSec, string? next, string? now)
    {
        string t = mode switch
        {
            null => "Таймыч не запущен",
            "not_paired" => "Таймыч: ПК не подключён к родителю",
            "revoked" => "Таймыч отключён родителем",
            _ => allowed ? "Таймыч: осталось " + Remaining(remainingSec)
                         : "Таймыч: сейчас играть нельзя — " + NextAllowed(next, now),
        };
        // The offline suffix is added only in mode "active". When the mode is null, the agent
        // itself is unreachable, so the suffix is not used.
        if (mode == "active" && !connected) t += " (нет интернета)";
        // У Windows.Forms подсказка — до 127 символов.
        return t.Length > 120 ? t[..120] : t;
    }
}
