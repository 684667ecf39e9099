/*
 * Finds who is logged on at the physical console and whether that account is an administrator. It
 * uses the current process identity when not running as a Windows service, and WTS calls into the
 * console session otherwise. Any exception collapses to an empty name and false.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace Cydetra.Service.Platform;

/// <summary>
/// Определение активной пользовательской сессии Windows.
/// Сервис работает в сессии 0, настольные приложения — в сессии ребёнка.
/// </summary>
public static class WindowsSession
{
    /// <summary>
    /// Win32 enumeration values: WTSUserName in WTS_INFO_CLASS, TokenElevationType in
    /// TOKEN_INFORMATION_CLASS, and TokenElevationTypeLimited in TOKEN_ELEVATION_TYPE.
    /// </summary>
    private const int WtsUserName = 5;
    private const int TokenElevationType = 18;
    private const int TokenElevationTypeLimited = 3;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        nint server, uint sessionId, int infoClass, out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        nint token, int infoClass, out int info, int length, out int returned);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>(имя, права администратора) активного входа в сессии консоли.</summary>
    public static (string User, bool IsAdmin) InteractiveUser()
    {
        try
        {
            if (!WindowsServiceHelpers.IsWindowsService())
            {
                using var id = WindowsIdentity.GetCurrent();
                return (Environment.UserName, IsAdmin(id));
            }

            var sessionId = WTSGetActiveConsoleSessionId();
            // 0xFFFFFFFF means no session is attached to the console, for example while sessions
            // are switching.
            if (sessionId == uint.MaxValue) return ("", false);

            // Имя пользователя сессии — через WTS; надёжнее, чем UserName
            // процесса сервиса (он в сессии 0 отвечает «СИСТЕМА»).
            var name = "";
            if (WTSQuerySessionInformation(nint.Zero, sessionId, WtsUserName,
                out var nameBuf, out _))
            {
                name = Marshal.PtrToStringUni(nameBuf) ?? "";
                // The WTS buffer must be released with WTSFreeMemory, not freed by managed code.
                WTSFreeMemory(nameBuf);
            }

            var isAdmin = false;
            // WTSQueryUserToken needs the LocalSystem privileges a service has; if it fails, the
            // name is still returned with isAdmin false.
            if (WTSQueryUserToken(sessionId, out var token))
            {
                try
                {
                    using var id = new WindowsIdentity(token);
                    isAdmin = IsAdmin(id);
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            return (name, isAdmin);
        }
        catch
        {
            return ("", false);
        }
    }

    /// <summary>
    /// Администратор, если токен в роли Administrators либо это ограниченный
    /// UAC-токен (такой бывает только у учётки администратора).
    /// </summary>
    private static bool IsAdmin(WindowsIdentity id)
    {
        if (new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator))
            return true;
        // A UAC administrator without elevation holds Administrators as deny-only, so IsInRole is
        // false, but the token type is Limited (3) and the account still counts as admin. A
        // standard user's token type is Default, which gives false.
        return GetTokenInformation(id.Token, TokenElevationType,
            out var elev, 4, out _)
            && elev == TokenElevationTypeLimited;
    }
}
