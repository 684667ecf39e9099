namespace Cydetra.Service.Enforcement;

/// <summary>Блокировка сети Roblox на время запрета; Enforcer зовёт её только при смене состояния.</summary>
public interface INetworkBlocker
{
    void SetBlocked(bool blocked);
}

/// <summary>Ничего не блокирует: запрет держится закрытием процессов.</summary>
public sealed class NoopNetworkBlocker : INetworkBlocker
{
    public void SetBlocked(bool blocked) { }
}
