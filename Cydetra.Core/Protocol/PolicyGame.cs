namespace Cydetra.Core.Protocol;

/// <summary>
/// Игровой state ребёнка (включается в tick.game).
/// </summary>
public sealed record PolicyGame
{
    public int Stars { get; init; }
    /// <summary>
    /// Level and LevelEmoji have no initializer, so they stay null unless set, unlike the other
    /// records' empty-string defaults.
    /// </summary>
    public string Level { get; init; }
    public string LevelEmoji { get; init; }
    public int Streak { get; init; }
}
