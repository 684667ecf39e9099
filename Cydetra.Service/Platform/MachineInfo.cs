/*
 * Gathers the machine and environment facts that go to the server: the agent version, a hashed
 * device id, an OS label and local time zone data. Each method reads the platform when called. The
 * version is read once, when the type is first used.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Cydetra.Service.Platform;

/// <summary>Сведения о ПК и окружении для hello/info и diagnostic-событий.</summary>
public static class MachineInfo
{
    /// <summary>
    /// Drops everything from the first '+' onward, so "1.4.2+abc" becomes "1.4.2". The value
    /// "0.1.0" is used when the entry assembly or the attribute is missing.
    /// </summary>
    public static string AgentVersion { get; } =
        (Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.1.0")
        .Split('+')[0];

    /// <summary>Стабильный id устройства: Windows MachineGuid, захэшированный; с ним сервер не путает ПК.</summary>
    public static string MachineId()
    {
        string? guid;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            guid = null;
        }
        // If the registry read fails or the value is absent, the machine name is hashed instead.
        // That means the id changes if the PC is renamed. SHA-256 over "cydetra:" plus the source
        // gives 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("cydetra:" + (guid ?? Environment.MachineName))));
    }

    public static string OsText()
    {
        var v = Environment.OSVersion.Version;
        // Builds from 22000 up are labelled "11", so version 10.0.22631 becomes "Windows 11
        // 10.0.22631".
        var marketing = v.Build >= 22000 ? "11" : "10";
        return $"Windows {marketing} {v.Major}.{v.Minor}.{v.Build}";
    }

    public static string TimeZoneIana()
    {
        var tz = TimeZoneInfo.Local;
        if (tz.HasIanaId)
            return tz.Id;
        // A Windows zone id with no IANA mapping is returned unchanged.
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out var iana) ? iana! : tz.Id;
    }

    /// <summary>
    /// The offset is taken at the current instant, so daylight saving is included; UTC+3 gives
    /// 10800.
    /// </summary>
    public static int UtcOffsetSec() => (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalSeconds;
}
