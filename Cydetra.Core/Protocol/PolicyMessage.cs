using System.Collections.Generic;
using Cydetra.Core.Policy;

namespace Cydetra.Core.Protocol;

/// <summary>
/// policy.json (родитель → ребёнку): правила screen_rules.md + оверрайды + итоги дня.
/// </summary>
public sealed record PolicyMessage {
    public string Type { get; init; } = "policy";
    /// <summary>
    /// Must be present in the body; revisions are told apart by this number growing.
    /// </summary>
    public long Version { get; init; }                          // монотонная версия ревизии, в теле ОБЯЗАТЕЛЬНО
    /// <summary>
    /// UTC with 'Z', unlike the offset-free local texts; read with LocalTime.TryParseUtc.
    /// </summary>
    public string ServerTime { get; init; } = "";               // UTC-время сервера, "YYYY-MM-DDThh:mm:ssZ"
    /// <summary>
    /// Seconds added to UTC to get the child's wall-clock time for day budgets.
    /// </summary>
    public int UtcOffsetSec { get; init; }                      // смещение локального времени
    public string ChildName { get; init; } = "";
    public Rules Rules { get; init; } = new();
    public List<Override> Overrides { get; init; } = new();
    public PolicyDay Day { get; init; } = new();
    /// <summary>
    /// Defaults used when the sender gives none: 10, 5 and 1 minutes.
    /// </summary>
    public int[] WarnMinutes { get; init; } = [10, 5, 1];
    public string? UninstallCodeSha256 { get; init; }
    public string? OfflineSecret { get; init; }          // секрет восстановительных кодов, base64
    /// <summary>
    /// Highest offline-code step the device has accepted; a policy snapshot carrying it keeps older
    /// codes from being accepted again.
    /// </summary>
    public long OfflineUsedMax { get; init; }              // максимум принятых шагов устройства (анти-откат снимка)

    // Задания ребёнка.
    public List<PolicyTask> Tasks { get; init; } = new();

    // Отдельная витрина состояния игры.
    public PolicyGame Game { get; init; } = new();
}

/// <summary>policy.json/tasks[]: задание ребёнка.</summary>
public sealed record PolicyTask {
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Emoji { get; init; } = "⭐";
    public int RewardMin { get; init; }
    // Звёздные очки как виртуальная валюта вокруг тех же заданий.
    // RewardStars нужен, чтобы не угадывать, сколько очков даёт задание (сервер считает).
    public int RewardStars { get; init; }
    /// <summary>
    /// Only "daily" or "once"; other strings are not rejected here.
    /// </summary>
    public string Repeat { get; init; } = "daily";          // "daily" | "once"
    public string Status { get; init; } = "open";           // "open" | "done"
}
