using System.Text.Json.Serialization;

namespace Cydetra.Core.Policy;

public sealed record Override
{
    public const string BlockUntilLifted = "block_until_lifted";
    public const string BlockToday = "block_today";
    public const string StopIn = "stop_in";
    public const string UnlimitedToday = "unlimited_today";
    public const string Grant = "grant";   // temporary "play now"

    /// <summary>
    /// Kind holds one of the constants above; which optional fields below it fills depends on that
    /// kind.
    /// </summary>
    public string Kind { get; init; } = "";

    // Details are optional so each kind carries only what its meaning needs.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Date { get; init; }   // yyyy-MM-dd (child-local day key)
    /// <summary>
    /// Stored as text in the child's local time so the day and clock match the child's machine
    /// rather than UTC.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? FireAt { get; init; } // child-local, yyyy-MM-dd HH:mm:ss
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Until { get; init; }  // child-local, yyyy-MM-dd HH:mm:ss

    /// <summary>A timed grant's override document: play now, until
    /// <paramref name="until"/>.</summary>
    public static Override NewGrant(DateTime until) =>
        new() { Kind = Grant, Until = LocalTime.ToText(until) };
}
