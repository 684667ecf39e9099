/*
 * Implements the status and uninstall-verify console commands. Each opens the saved state through
 * TryOpen, reads the fields it needs, prints one JSON object to standard output and returns a
 * process exit code. Status works out pairing from the device id, whether a protected token is
 * stored, and the revoked flag. Uninstall verification asks the paired server first, and when the
 * server accepts the code it marks the state revoked. When the server gives no decisive answer, it
 * compares a SHA-256 hex digest of the code with the last stored policy hash.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cydetra.Service.Platform;
using Cydetra.Service.Server;
using Cydetra.Service.State;

namespace Cydetra.Service;

/// <summary>Консольные команды для мастера установки.</summary>
public static class AdminCommands
{
    /// <summary>
    /// Exit codes returned to the setup wizard; 2 is not used here, because the entry point returns
    /// it for argument errors.
    /// </summary>
    public const int ExitOk = 0;
    public const int ExitNotPaired = 1;
    public const int ExitWrongCode = 3;
    public const int ExitNoAccess = 4;

    /// <summary>
    /// Serializes with default options, so property names appear exactly as written in the
    /// anonymous objects, one JSON object per line.
    /// </summary>
    private static void Print(object o) => Console.WriteLine(JsonSerializer.Serialize(o));

    /// <summary>status: подключён ли ПК по сохранённому состоянию (JSON).</summary>
    public static int Status(string statePath)
    {
        // TryOpen has already printed the reason when access is denied, so only the exit code is
        // returned here.
        if (!TryOpen(statePath, out var store)) return ExitNoAccess;

        // The token is only checked for presence here, not decrypted, so status works even when
        // the token cannot be read.
        var (deviceId, revoked, hasToken) = store.Read(s => (s.DeviceId, s.Revoked, s.DeviceTokenProtected is not null));
        // All three conditions are required: a device id and a token with Revoked set gives false
        // and exit code 1.
        bool paired = deviceId is not null && hasToken && !revoked;

        Print(new
        {
            paired,
            deviceId,
            revoked,
            agentVersion = MachineInfo.AgentVersion
        });
        return paired ? ExitOk : ExitNotPaired;
    }

    /// <summary>
    /// uninstall-verify: 0 — код верный, можно удалять; 3 — неверный код. Если связь с сервером недоступна,
    /// проверяем по последнему полученному от сервера хэшу и помечаем ответ "verified":false.
    /// </summary>
    public static async Task<int> UninstallVerifyAsync(string? serverOverride, string statePath, string code)
    {
        // Only digits are kept, so input such as "12 34-56" becomes "123456" before it is sent or
        // hashed.
        code = new string(code.Where(char.IsDigit).ToArray());
        if (!TryOpen(statePath, out var store)) return ExitNoAccess;

        // The policy hash is null until a policy with a code has been received; it is only used by
        // the offline fallback below.
        var s = store.Read(x => new { x.DeviceId, x.Revoked, x.ServerBase, UninstallCodeSha256 = x.Policy?.UninstallCodeSha256, HasToken = x.DeviceTokenProtected is not null });
        string? token;
        // A decryption failure becomes a null token, so the next check can tell an unreadable
        // token (HasToken true) from an absent one.
        try { token = store.DeviceToken; } catch (CryptographicException) { token = null; }
        // Токен есть, но расшифровать его не удалось: ПК всё ещё подключён, без кода не удаляем.
        if (token is null && s.HasToken && s.DeviceId is not null && !s.Revoked)
        {
            Print(new { ok = false, reason = "Нет доступа к данным Таймыча — запустите от имени администратора" });
            return ExitNoAccess;
        }

        if (s.DeviceId is null || token is null || s.Revoked)
        {
            // Если ревокация уже была — родитель уже дал код (или ПК отвязан) — удаляем без повторной проверки.
            Print(new { ok = true, reason = "ПК не подключён к родителю — код не нужен" });
            return ExitOk;
        }

        // Код проверяет только тот сервер, к которому ПК был подключён: ему и принадлежит токен устройства.
        var bases = ServerHttp.Bases(s.ServerBase ?? AgentOptions.DefaultServer);
        // A request that exceeds the 15-second timeout surfaces as TaskCanceledException and is
        // handled below like a lost connection.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Cydetra/" + MachineInfo.AgentVersion);
        // The device token is sent as the bearer credential, so the server checks the code against
        // this particular device.
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        string? error;
        try
        {
            var body = JsonSerializer.Serialize(new { code });
            // The factory builds a fresh request for each base address, because an
            // HttpRequestMessage cannot be sent twice.
            using var resp = await ServerHttp.SendAsync(http, bases,
                b => new HttpRequestMessage(HttpMethod.Post, b + "agent/uninstall/verify")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                },
                4, CancellationToken.None);

            if (resp.IsSuccessStatusCode)
            {
                // Saved at once, so a later status reports not paired and a repeated verify skips
                // the server and returns 0.
                store.Update(st => st.Revoked = true, saveNow: true);      // снимаем защиту
                Print(new { ok = true, reason = "Код верный — Selreto будет удалён", verified = true });
                return ExitOk;
            }
            if (resp.StatusCode == HttpStatusCode.Forbidden)
            {
                Print(new { ok = false, reason = "Неверный код удаления. Родитель видит его в боте: Настройки → Код удаления", verified = true });
                return ExitWrongCode;
            }
            // 401 means the server no longer accepts this device token, which is treated as the PC
            // already being disconnected.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                Print(new { ok = true, reason = "Родитель уже отключил этот ПК — код не нужен", verified = true });
                return ExitOk;
            }
            // Any other status, for example 500, is kept only as text and falls through to the
            // offline check.
            error = $"HTTP {(int)resp.StatusCode}";
        }
        catch (HttpRequestException ex) { error = ex.Message; }
        catch (TaskCanceledException) { error = "таймаут"; }

        // Сервер не подтвердил код — оффлайн-проверка по последнему известному хэшу, помечена как недостоверная.
        if (s.UninstallCodeSha256 is not { } hash)
        {
            // With no stored hash there is nothing to compare, so removal is refused with exit
            // code 3 and the network error is reported.
            Print(new { ok = false, reason = "Нет связи с сервером, а код удаления ещё не получен. Подключите интернет и попробуйте снова", verified = false, error });
            return ExitWrongCode;
        }
        // The comparison ignores case, so a stored hash in upper- or lowercase hex matches the
        // lowercase digest.
        var valid = string.Equals(Sha256Hex(code), hash, StringComparison.OrdinalIgnoreCase);
        Print(valid
            ? new { ok = valid, reason = "Код верный (проверен без интернета) — Selreto будет удалён", verified = false }
            : new { ok = valid, reason = "Неверный код удаления", verified = false });
        return valid ? ExitOk : ExitWrongCode;
    }

    /// <summary>
    /// Returns 64 lowercase hex characters computed from the UTF-8 bytes of the input.
    /// </summary>
    public static string Sha256Hex(string s) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>
    /// Only UnauthorizedAccessException is caught; other failures reach the caller. On false the
    /// out value is null and must not be used.
    /// </summary>
    internal static bool TryOpen(string statePath, out StateStore store)
    {
        try
        {
            store = new StateStore(statePath, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            Print(new { ok = false, reason = "Нет доступа к данным Таймыча — запустите от имени администратора" });
            store = null!;
            return false;
        }
    }
}
