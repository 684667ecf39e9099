using System.Text.Json;

namespace Cydetra.Core.Protocol;

/// <summary>
/// Type defaults to the wire tag, so a plain new instance serializes with the right discriminator
/// without setting it.
/// </summary>
public sealed record UsageMessage
{
    public string Type { get; init; } = "usage";
    public string Date { get; init; } = "";
    public long UsedSec { get; init; }
    /// <summary>
    /// Nullable so an absent value stays distinct from zero seconds.
    /// </summary>
    public long? OwnSec { get; init; }
    public bool Playing { get; init; }
}

public sealed record RequestMessage
{
    public string Type { get; init; } = "request";
    public string LocalId { get; init; } = "";
    public string Reason { get; init; } = "";
}

/// <summary>Child-side security/tamper signal.</summary>
public sealed record SecurityMessage
{
    // Values of Kind.
    public const string AgentKilled = "agent_killed";
    public const string UninstallAttempt = "uninstall_attempt";
    public const string ClockChanged = "clock_changed";
    public const string UnknownClientBlocked = "unknown_client_blocked";
    public const string AdminChild = "admin_child";
    public const string SafeModeBlocked = "safe_mode_blocked";
    public const string SafeModeBoot = "safe_mode_boot";
    public const string ServiceDisabled = "service_disabled";
    public const string ServiceTamper = "service_tamper";
    public const string AgentSuspended = "agent_suspended";
    public const string TamperTool = "tamper_tool";

    public string Type { get; init; } = "security";
    public string Kind { get; init; } = "";
    public string Details { get; init; } = "";
    public string At { get; init; } = "";
}

/// <summary>
/// The child spent an offline/emergency code.
/// </summary>
public sealed record OfflineCodeUsedMessage
{
    public string Type { get; init; } = "offline_code_used";
    /// <summary>
    /// Identifies the spent code by its counter rather than the code text itself.
    /// </summary>
    public long Counter { get; init; }     // which code was spent
    public int Minutes { get; init; }      // the code's bonus
}

/// <summary>
/// Client liveness probe. The peer answers with <see cref="PongMessage"/>.
/// </summary>
public sealed record PingMessage
{
    public string Type { get; init; } = "ping";
}

/// <summary>
/// Routes a decrypted message body to its DTO by its <c>"type"</c> field.
/// </summary>
public static class MessageParser
{
    /// <summary>The <c>"type"</c> string of a JSON body, or <see langword="null"/> if absent/not JSON.</summary>
    public static string? ReadType(string json)
    {
        try
        {
            // Any non-JSON text makes Parse throw JsonException, which is caught below so
            // malformed input yields null instead of an error.
            using var doc = JsonDocument.Parse(json);
            // Only an object root with a string "type" counts; arrays, numbers, or a numeric
            // "type" all yield null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("type", out var element)
                && element.ValueKind == JsonValueKind.String
                    ? element.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The concrete server→client message for a known <c>"type"</c>, or <see langword="null"/> if unknown.</summary>
    public static object? ParseServerMessage(string json) => ReadType(json) switch
    {
        "policy" => CydetraJson.Deserialize<PolicyMessage>(json),
        "message" => CydetraJson.Deserialize<ServerTextMessage>(json),
        "request_answer" => CydetraJson.Deserialize<RequestAnswerMessage>(json),
        "pong" => CydetraJson.Deserialize<PongMessage>(json),
        "task_answer" => CydetraJson.Deserialize<TaskAnswerMessage>(json),
        _ => null,
    };
}
