namespace Cydetra.Core.Protocol;

/// <summary>
/// Ученик выполнил задачу (вербальное подтверждение). Stars/Level/XP начислятся с attestation_slip.
/// </summary>
public sealed record TaskDoneMessage
{
    /// <summary>
    /// The default Type is the message kind tag, so an instance built without setting it already
    /// carries "task_done".
    /// </summary>
    public string Type { get; init; } = "task_done";
    public string TaskId { get; init; } = "";
}

/// <summary>
/// Ночной ответ родителя на задачу. Минуты идут в «получено сегодня».
/// </summary>
public sealed record TaskAnswerMessage
{
    public string Type { get; init; } = "task_answer";
    public string TaskId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>
    /// These minutes count toward time received today, per the summary above.
    /// </summary>
    public int Minutes { get; init; }
    public int Stars { get; init; }
    public string By { get; init; } = "";
    public string Note { get; init; } = "";
}

/// <summary>
/// Текст от Таймыча ребёнку отдельным сообщением (не в tick). Агент показывает баннером отложенно,
/// не встревая в активное приложение — пример: «Посмотри на экран».
/// </summary>
public sealed record ServerTextMessage
{
    public string Type { get; init; } = "message";
    public string Text { get; init; } = "";
    /// <summary>
    /// Only "parent" or "timych" are listed; the empty default matches neither.
    /// </summary>
    public string From { get; init; } = ""; // "parent" | "timych"
}
