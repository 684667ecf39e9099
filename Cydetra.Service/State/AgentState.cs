using Cydetra.Core;
using Cydetra.Core.Policy;
using Cydetra.Core.Protocol;

namespace Cydetra.Service.State;

/// <summary>
/// Persisted agent state (state.json).
/// </summary>
public sealed class AgentState
{
    /// <summary>
    /// Null means the PC is not paired; only a completed pairing sets it.
    /// </summary>
    public string? DeviceId { get; set; }

    /// <summary>DeviceToken, protected, as base64.</summary>
    public string? DeviceTokenProtected { get; set; }

    /// <summary>OfflineSecret, protected, as base64.</summary>
    public string? OfflineSecretProtected { get; set; }

    public string? ServerBase { get; set; }
    public DateTime? PairedAtUtc { get; set; }
    /// <summary>
    /// A new pairing always sets this back to false.
    /// </summary>
    public bool Revoked { get; set; }

    /// <summary>Last server policy (replayed offline).</summary>
    public PolicyMessage? Policy { get; set; }

    /// <summary>Used seconds per day (yyyy-MM-dd).</summary>
    public Dictionary<string, long> UsedSec { get; set; } = new();

    /// <summary>LocalBonus per day (minutes).</summary>
    public Dictionary<string, int> LocalBonusMin { get; set; } = new();

    /// <summary>Local extra-time grants accepted while offline.</summary>
    public List<Override> LocalGrants { get; set; } = new();

    /// <summary>Last counter of an accepted offline grant.</summary>
    public long LastOfflineCounter { get; set; }

    /// <summary>Служба запущена.</summary>
    public bool Running { get; set; }

    /// <summary>Outbox: messages not yet delivered to the server.</summary>
    public List<string> Outbox { get; set; } = new();
}
