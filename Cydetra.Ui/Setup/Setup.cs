/*
 * Manages local Windows accounts for a setup wizard and renders QR codes as WPF images. Accounts
 * lists enabled, non-built-in local users through DirectoryServices. It marks administrators by
 * membership in the Administrators group, found by SID, and marks the user at the physical
 * console, whose name comes from WTS calls. MakeStandard calls List to make sure another
 * administrator remains before moving a user from Administrators to Users, and CreateParentAdmin
 * validates its input, then creates a user and adds it to Administrators. Qr builds a frozen
 * vector image from the QRCoder module matrix.
 */
namespace Cydetra.Ui.Setup;

using System.Runtime.InteropServices;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using QRCoder;
using Wpf = System.Windows;
using WpfMedia = System.Windows.Media;

/// <summary>Управление локальными учётными записями Windows (через DirectoryServices, без cmd-строк).</summary>
public static class Accounts
{
    /// <summary>
    /// Groups are looked up by well-known SID rather than by name, so the lookup does not depend on
    /// the language of the Windows install.
    /// </summary>
    private const string AdminsSid = "S-1-5-32-544";
    private const string UsersSid = "S-1-5-32-545";

    /// <summary>Локальные учётные записи с выводом «обычный/администратор» и флагом «текущий в консоли».</summary>
    public static List<LocalAccount> List()
    {
        // Read once before the loop and compared case-insensitively with each SamAccountName to
        // set IsCurrent.
        var consoleUser = ConsoleUserName();
        var result = new List<LocalAccount>();
        using var context = new PrincipalContext(ContextType.Machine);
        using var adminGroup = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, AdminsSid);
        using var searcher = new PrincipalSearcher(new UserPrincipal(context));
        using var found = searcher.FindAll();
        foreach (var principal in found)
        {
            // Each principal from FindAll is disposed when the loop moves on, including ones
            // skipped by continue.
            using var owned = principal;
            if (principal is not UserPrincipal user)
                continue;
            var enabled = user.Enabled ?? false;
            // The RID is the last dash-separated part of the SID, so a SID ending in -1001 gives
            // 1001. A null SID gives null, which no RID check matches, so that account is not
            // skipped here.
            var rid = user.Sid?.Value.Split('-').LastOrDefault();
            if (!enabled || rid is "500" or "501" or "503" or "504")
                continue; // отключённые и встроенные учётки скрываем
            var isAdmin = false;
            try
            {
                // IsMemberOf can throw for accounts whose membership cannot be resolved, and the
                // empty catch below keeps such accounts listed as standard users.
                isAdmin = adminGroup is not null && user.IsMemberOf(adminGroup);
            }
            catch (Exception)
            {
            } // оставляет isAdmin = false для подключённых / недоступных аккаунтов

            result.Add(new LocalAccount(user.SamAccountName, user.DisplayName ?? "", isAdmin,
                string.Equals(user.SamAccountName, consoleUser, StringComparison.OrdinalIgnoreCase)));
        }

        // The console user sorts first, because true comes before false in descending order, and
        // the rest follow alphabetically by name.
        return result.OrderByDescending(a => a.IsCurrent).ThenBy(a => a.Name).ToList();
    }

    /// <summary>Переводит учётку из администраторов в обычные пользователи. Вернуть null при успехе.</summary>
    public static string? MakeStandard(string name)
    {
        using var ctx = new PrincipalContext(ContextType.Machine);
        // Checks against the filtered List, so disabled or built-in administrators do not count as
        // another administrator. The named account itself is excluded by a case-insensitive name
        // match.
        var others = List().Any(a => a.IsAdmin && !a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (!others)
            return
                "Это единственный администратор на компьютере. Сначала создайте учётную запись для себя (родителя) с правами администратора.";
        using var user = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, name);
        using var admins = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, AdminsSid);
        using var users = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, UsersSid);
        if (user is null || admins is null || users is null)
            return "Не удалось найти учётную запись.";
        // The account is added to Users before it is removed from Administrators, so a failure in
        // the second step still leaves it in Users.
        if (!user.IsMemberOf(users))
        {
            users.Members.Add(user);
            users.Save();
        }

        if (user.IsMemberOf(admins))
        {
            admins.Members.Remove(user);
            admins.Save();
        }

        return null;
    }

    /// <summary>Создаёт локального администратора для родителя (помещает его в группу Администраторы).
    /// Возвращает null при успехе, иначе сообщение о недопустимом имени/пароле или отказе.</summary>
    public static string? CreateParentAdmin(string name, string password)
    {
        name = name.Trim();
        // Rejects a trimmed name that is empty, longer than 20 characters, or contains any listed
        // character. For example, "mom@home" fails on the @.
        if (name.Length is > 20 or 0 || name.IndexOfAny("/\\[]:;|=,+*?<>\"@".ToCharArray()) >= 0)
            return "Имя: до 20 символов, без знаков / \\ [ ] : ; | = , + * ? < > \" @";
        if (password.Length < 6) return "Пароль — не короче 6 символов.";
        using var ctx = new PrincipalContext(ContextType.Machine);
        // An existing account with that name is reported, not overwritten, and the lookup result
        // is disposed before the new principal is built.
        using (var existing = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, name))
            if (existing is not null)
                return $"Учётная запись «{name}» уже есть — выберите другое имя.";
        using var user = new UserPrincipal(ctx)
        {
            SamAccountName = name,
            DisplayName = name,
            Name = name,
            Enabled = true,
            PasswordNeverExpires = true,
            Description = "Родитель (создано Таймычем)"
        };
        user.SetPassword(password);
        // The user must be saved to the machine store before it can be added as a member of
        // Administrators.
        user.Save();
        using var admins = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, AdminsSid);
        if (admins is null) return "Не найдена группа «Администраторы».";
        admins.Members.Add(user);
        admins.Save();
        return null;
    }

    /// <summary>Запущен ли мастер в режиме администратора.</summary>
    public static bool IsElevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    // WTS: имя пользователя текущей консольной сессии (а не учётки самого мастера).
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(nint h, uint session, int cls, out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    /// <summary>Имя пользователя, сидящего за физической консолью, или null.</summary>
    public static string? ConsoleUserName()
    {
        var session = WTSGetActiveConsoleSessionId();
        // 0xFFFFFFFF means no session is attached to the physical console, so there is no user to
        // report.
        if (session == 0xFFFFFFFF) return null;
        // A zero server handle selects the local machine. The buffer is allocated by WTS and freed
        // in finally after it has been copied into a managed string.
        if (!WTSQuerySessionInformation(nint.Zero, session, 5 /*WTSUserName*/, out var buffer, out _)) return null;
        try { return Marshal.PtrToStringUni(buffer); }
        finally { WTSFreeMemory(buffer); }
    }
}

/// <summary>Генерирует матрицу QR-кода в качестве <see cref="WpfMedia.DrawingImage"/> с помощью QRCoder.</summary>
public static class Qr
{
    /// <summary>Возвращает QR-код для <paramref name="text"/> как DrawingImage (тёмные модули — на белом полотне).</summary>
    public static WpfMedia.DrawingImage Make(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var matrix = data.ModuleMatrix;
        // The matrix is square, so one count serves both axes. Each module is one drawing unit, so
        // the image is size by size units before WPF scales it.
        var size = matrix.Count;

        var geometry = new WpfMedia.GeometryGroup { FillRule = WpfMedia.FillRule.Nonzero };
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                if (!matrix[y][x]) continue;
                // Each dark module is a square of side 1.02 at its grid position, overlapping its
                // right and lower neighbours slightly. The Nonzero rule fills those overlaps only
                // once.
                geometry.Children.Add(new WpfMedia.RectangleGeometry(new Wpf.Rect(x, y, 1.02, 1.02)));
            }
        }

        var group = new WpfMedia.DrawingGroup();
        // The white background is added first, so the dark modules are drawn on top of it.
        group.Children.Add(new WpfMedia.GeometryDrawing(WpfMedia.Brushes.White, null,
            new WpfMedia.RectangleGeometry(new Wpf.Rect(0, 0, size, size))));
        group.Children.Add(new WpfMedia.GeometryDrawing(
            new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb(0x1F, 0x29, 0x37)),
            null, geometry));

        // Freezing makes the drawing and the image immutable and usable from threads other than
        // the one that created them.
        group.Freeze();
        var image = new WpfMedia.DrawingImage(group);
        image.Freeze();
        return image;
    }
}

/// <summary>Параметры мастера настройки.</summary>
public sealed record SetupOptions(string ServiceExe, string Server, string State, string DemoPage)
{
    /// <summary>Путь к exe службы, или null.</summary>
    public string? ServiceExe { get; init; } = ServiceExe;
    /// <summary>Адрес сервера, или null.</summary>
    public string? Server { get; init; } = Server;
    /// <summary>Состояние, или null.</summary>
    public string? State { get; init; } = State;
    /// <summary>Тестовая страница, или null.</summary>
    public string? DemoPage { get; init; } = DemoPage;
}
