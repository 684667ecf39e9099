using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cydetra.Core.Protocol;
using Cydetra.Service.Platform;

namespace Cydetra.Service.Enforcement;

/// <summary>
/// Раз в минуту, пока контроль активен, смотрит, кто вошёл в Windows: ребёнок под учёткой
/// администратора может снять Таймыча — родитель узнаёт об этом один раз на пользователя.
/// </summary>
public sealed class TamperGuard(Enforcer enforcer, ILogger<TamperGuard> log) : BackgroundService
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);
    private string? _reportedUser; // кому уже отправлено admin_child

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(CheckEvery);
        do
        {
            if (enforcer.Status.Mode == AgentStatus.ModeActive) Check();
        }
        while (await WaitAsync(timer, ct));
    }

    private void Check()
    {
        var (user, isAdmin) = WindowsSession.InteractiveUser();
        // A user who stops being an administrator is forgotten, so becoming one again is reported anew.
        if (!isAdmin) { _reportedUser = null; return; }
        if (user == _reportedUser) return;
        _reportedUser = user;
        log.LogWarning("Ребёнок вошёл под администратором: {User}", user);
        enforcer.ReportSecurity(SecurityMessage.AdminChild,
            $"Учётная запись «{user}» — администратор: ребёнок может отключить Таймыча");
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }
}
