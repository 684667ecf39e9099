namespace Cydetra.Core.Protocol;

/// <summary>policy.json/day: итоги дня (для семейного табло). Время — секунды.</summary>
public sealed record PolicyDay {
    public string Date { get; init; } = "";
    public long UsedSec { get; init; }
    public int BonusMin { get; init; }
    /// <summary>
    /// Null means unknown, which is not the same as zero requests left.
    /// </summary>
    public int? RequestsLeft { get; init; }                       // остаток дневных запросов ребёнка; null — неизвестно
    // Своё (own) и чужое (others) экранное время; null — расчёт их не различает.
    public long? OwnSec { get; init; }
    public long OthersSec { get; init; }
}
