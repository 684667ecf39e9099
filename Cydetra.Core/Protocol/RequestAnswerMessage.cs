/*
 * Record of an answer to a request: its LocalId, status, who answered, and optional minutes.
 */
namespace Cydetra.Core.Protocol;

public sealed record RequestAnswerMessage
{
    public string Type { get; init; } = "request_answer";
    public string LocalId { get; init; } = "";
    public string Status { get; init; } = ""; // approved | denied | counter
    /// <summary>
    /// Null when no minute count is given.
    /// </summary>
    public int? Minutes { get; init; } // для status="counter"
    public string By { get; init; } = "";
}
