namespace Cydetra.Core.Protocol;

/// <summary>
/// Ответ на ping, но НЕ трогает deadman_timer (ping трогает только последний heartbeat).
/// </summary>
public sealed record PongMessage
{
    public string Type { get; init; } = "pong";
    public string ServerTime { get; init; } = "";
}

public sealed record HelloMessage
{
    public string Type { get; init; } = "hello";
    public string AgentVersion { get; init; } = "";
    public string Tz { get; init; } = "";
    /// <summary>
    /// Offset is in seconds, e.g. UTC+3 is 3 × 3600 = 10800.
    /// </summary>
    public int UtcOffsetSec { get; init; }
    public string WindowsUser { get; init; } = "";
    public bool IsAdminUser { get; init; }
    public string LocalTime { get; init; } = "";
    /// <summary>
    /// Unless overwritten, the greeting always advertises the "shared_limit" capability.
    /// </summary>
    public string[] Caps { get; init; } = ["shared_limit"];
}
