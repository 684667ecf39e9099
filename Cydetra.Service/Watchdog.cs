using System.Runtime.InteropServices;
using System.ServiceProcess;
using Cydetra.Core;
using Cydetra.Core.Protocol;
using Cydetra.Service.Server;

namespace Cydetra.Service;

/// <summary>
/// Сторож службы (Планировщик заданий, раз в минуту от имени SYSTEM): остановленную службу
/// запускает снова, а родителю ставит в очередь сигнал. Работает только в Windows.
/// </summary>
public static class Watchdog
{
    private const string ServiceName = "Cydetra";   // как в AddWindowsService
    /// <summary>
    /// Win32 SERVICE_NO_CHANGE: ChangeServiceConfig keeps that setting as it is, and the null
    /// strings below keep theirs too.
    /// </summary>
    private const uint ServiceNoChange = 0xFFFFFFFF;
    private const uint ServiceAutoStart = 2;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ChangeServiceConfigW")]
    private static extern bool ChangeServiceConfig(SafeHandle service, uint serviceType, uint startType, uint errorControl,
        string? binaryPath, string? loadOrderGroup, nint tagId, string? dependencies, string? startName, string? password, string? displayName);

    public static int Run(string statePath)
    {
        if (!AdminCommands.TryOpen(statePath, out var store)) return AdminCommands.ExitNoAccess;
        // All three must hold: a device id, a protected token and not revoked.
        var paired = store.Read(s => s.DeviceId is not null && s.DeviceTokenProtected is not null && !s.Revoked);
        // Не подключён или отключён родителем — сторожить нечего.
        if (!paired) return AdminCommands.ExitOk;

        using var service = new ServiceController(ServiceName);
        // Any state but Stopped, pending states and Paused included, is left alone.
        if (service.Status != ServiceControllerStatus.Stopped) return AdminCommands.ExitOk;

        var disabled = service.StartType == ServiceStartMode.Disabled;
        // A disabled service cannot be started, so autostart is restored first; a failure here is
        // only logged, and the Start below then ends in the catch.
        if (disabled && !ChangeServiceConfig(service.ServiceHandle, ServiceNoChange, ServiceAutoStart, ServiceNoChange,
                null, null, 0, null, null, null, null))
            Console.Error.WriteLine($"Не удалось вернуть автозапуск службы (ошибка {Marshal.GetLastWin32Error()})");
        // The signal is queued before the start attempt, so the parent hears of it even if the
        // start fails.
        new Outbox(store).SendDurable(new SecurityMessage
        {
            Kind = disabled ? SecurityMessage.ServiceDisabled : SecurityMessage.ServiceTamper,
            Details = disabled ? "Служба Таймыча была отключена — автозапуск возвращён" : "Служба Таймыча была остановлена",
            At = LocalTime.UtcText(DateTime.UtcNow),
        });

        Console.WriteLine("Служба Cydetra остановлена — запускаю");
        try
        {
            service.Start();
            // Throws System.ServiceProcess.TimeoutException if the service is not running within
            // 30 seconds.
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            return AdminCommands.ExitOk;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            Console.Error.WriteLine("Служба не запустилась: " + e.Message);
            return 1;
        }
    }
}
