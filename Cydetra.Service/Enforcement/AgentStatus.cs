/*
 * Snapshot of the agent's state that the UI reads whole, plus helpers that turn it into Russian
 * text. The defaults describe an agent that is not paired yet allowed, with reason Ok. TextFor
 * picks the banner sentence, and Minutes picks the noun form for a count.
 */
using Cydetra.Core.Protocol;
using ReasonCode = Cydetra.Core.Policy.Decision.Reasons;

namespace Cydetra.Service.Enforcement;

/// <summary>
/// Состояние Агента для локальной шины.
/// Интерфейс в локальном режиме берёт отсюда раздел «статус» целиком.
/// </summary>
public sealed record AgentStatus
{
    public const string ModeActive = "active";
    public const string ModeNotPaired = "not_paired";
    public const string ModeRevoked = "revoked";

    /// <summary>
    /// Discriminator that lets the UI tell a state snapshot apart from the typed replies the pipe
    /// server sends.
    /// </summary>
    public string Type { get; init; } = "state";
    public string Mode { get; init; } = ModeNotPaired;
    public bool Allowed { get; init; } = true;
    public string Reason { get; init; } = ReasonCode.Ok;
    public string ReasonText { get; init; } = "";
    public long RemainingSec { get; init; }
    public string EndsAt { get; init; } = "";
    public string EndsReason { get; init; } = "";
    public string NextAllowedAt { get; init; } = "";
    public string ChildName { get; init; } = "";
    public string Warning { get; init; } = "";
    public bool Playing { get; init; }
    public long UsedSec { get; init; }
    public bool Connected { get; init; }
    public string LocalTime { get; init; } = "";
    public List<PolicyTask> Tasks { get; init; } = [];
    public PolicyGame? Game { get; init; }
    /// <summary>Остаток просьб на сегодня из политики; null — неизвестно.</summary>
    public int? RequestsLeft { get; init; }

    /// <summary>Человеческая причина запрета.</summary>
    public static string TextFor(string mode, string reason)
    {
        // Mode is checked before reason, so for a not-paired or revoked agent the reason code is
        // ignored. Any reason code not listed below is returned unchanged as its own text.
        if (mode == ModeNotPaired) return "Таймыч не подключён к родителю";
        if (mode == ModeRevoked) return "Таймыч отключён родителем";
        return reason switch
        {
            ReasonCode.Ok => "Можно играть",
            ReasonCode.ParentBlock => "Родитель заблокировал Roblox",
            ReasonCode.ParentStop => "Родитель остановил игру на сегодня",
            ReasonCode.NoPlayToday => "Сегодня играть нельзя",
            ReasonCode.BeforeWindow => "Ещё рано — играть можно позже",
            ReasonCode.AfterWindow => "Время для игры на сегодня закончилось",
            ReasonCode.LimitReached => "Лимит времени на сегодня исчерпан",
            _ => reason,
        };
    }

    /// <summary>Число минут со словом «минута» в нужной форме — для русского текста плашек.</summary>
    public static string Minutes(long n)
    {
        // The form depends on the last digit and the last two digits: 1, 21 and 101 give «минута»;
        // 2–4, 22 and 34 give «минуты»; 11 and 12–14 fall to «минут» because end2 rules them out,
        // as do 0 and 5–9.
        var end = n % 10;
        var end2 = n % 100;
        string word;
        if (end == 1 && end2 != 11) word = "минута";
        else if (end is >= 2 and <= 4 && end2 is < 12 or > 14) word = "минуты";
        else word = "минут";
        return $"{n} {word}";
    }
}
