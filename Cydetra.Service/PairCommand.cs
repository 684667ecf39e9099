using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Cydetra.Core;
using Cydetra.Service.Platform;
using Cydetra.Service.Server;
using Cydetra.Service.State;

namespace Cydetra.Service;

/// <summary>
/// Подключение ПК к родителю: POST /pair/start → показываем код и ссылку на бота →
/// поллим /pair/{pair_id} → сохраняем DeviceToken и OfflineSecret в зашифрованное состояние.
/// </summary>
public static class PairCommand
{
    /// <summary>Служебная ошибка подключения — ей соответствует код завершения 1.</summary>
    private sealed class PairException(string message) : Exception(message);

    /// <summary>Ответ сервера на /pair/start (snake_case в JSON).</summary>
    private sealed record PairStartResponse(
        string PairId, string Code, string ExpiresAt, string? Link);

    /// <summary>Ответ сервера на /pair/{pair_id}: ожидание или связано.</summary>
    private sealed record PairStatusResponse(
        string Status, string? DeviceId, string? DeviceToken, string? OfflineSecret);

    /// <summary>
    /// Полный цикл подключения. Возвращает код завершения: 0 — связали, 1 — ошибка или отмена.
    /// </summary>
    public static async Task<int> RunAsync(string serverBase, string statePath, bool json = false)
    {
        // В --json-режиме человеко-читаемые сообщения не выводятся, а события пишутся строками NDJSON
        // (`{"event":...}`) — мастер установки парсит построчно.
        void Emit(object o)
        {
            if (json) Console.WriteLine(JsonSerializer.Serialize(o));
        }
        void Say(string text) { if (!json) Console.WriteLine(text); }

        using var cts = new CancellationTokenSource();
        // Ctrl+C cancels the token instead of ending the process, so the loop can print
        // "cancelled" and return 1.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        // Проверяем, что база API — корректный адрес, чтобы ошибка не появилась позже внутри HTTP-вызова.
        var baseUri = new Uri(serverBase.TrimEnd('/') + "/");
        // All HTTP calls go through this list of bases; the baseUri above is kept only for display
        // and for what gets saved.
        var bases = ServerHttp.Bases(serverBase);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Cydetra/" + MachineInfo.AgentVersion);

        // Создание хранилища на запрещённом каталоге падает с UnauthorizedAccessException,
        // чей голый StackTrace пугал родителя в мастере установки.
        StateStore store;
        // Only UnauthorizedAccessException is caught here; other failures to open the state file
        // pass through to the caller.
        try
        {
            store = new StateStore(statePath, NullLogger.Instance);
        }
        catch (UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Нет доступа к {statePath}. Запустите команду от имени администратора.");
            Emit(new { @event = "error", message = "Нет доступа к данным Таймыча — запустите установку от имени администратора" });
            return 1;
        }
        Say($"Сервер: {baseUri}");

        try
        {
            // Each pass asks for a fresh code and polls it; a null from PollAsync means the server
            // answered 410 and the loop starts over.
            PairStatusResponse linked;
            // Код из 6 символов; при истечении запрашиваем новый — счастливый путь занимает один проход.
            while (true)
            {
                var start = await StartAsync(http, bases, cts.Token);
                Emit(new { @event = "code", code = start.Code, link = start.Link, expires_at = start.ExpiresAt });
                Say("");
                // The six-character code is shown in two halves, for example "ABC123" appears as
                // "ABC 123"; StartAsync has already rejected any other length.
                Say($"  Код подключения: {start.Code[..3]} {start.Code[3..]}");
                if (start.Link is not null)
                    Say($"  Откройте ссылку на телефоне родителя: {start.Link}");
                Say("  В боте @CydetraBot нажмите «Старт».");
                Say("");
                Say("Ждём подтверждения родителя… (Ctrl+C — отмена)");

                var status = await PollAsync(http, bases, start.PairId, cts.Token);
                if (status is not null) { linked = status; break; }

                Say("Код истёк или уже использован — получаю новый.");
            }

            // Nothing is written to the state file until the server confirms the link, so
            // cancelling or failing leaves the earlier pairing in place.
            Save(store, linked, baseUri.ToString().TrimEnd('/'));
            Emit(new { @event = "linked", device_id = linked.DeviceId });
            Say($"Готово! ПК подключён к Таймычу (устройство {linked.DeviceId}).");
            Say($"Состояние сохранено: {store.Path}");
            Say("Если служба Cydetra уже работает, она подхватит подключение в течение 10 секунд.");
            return 0;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Say("Отменено.");
            return 1;
        }
        catch (PairException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Emit(new { @event = "error", message = ex.Message });
            return 1;
        }
    }

    /// <summary>POST /pair/start с информацией об устройстве и пользователе.</summary>
    private static async Task<PairStartResponse> StartAsync(
        HttpClient http, IReadOnlyList<string> bases, CancellationToken ct)
    {
        var request = new
        {
            fingerprint = MachineInfo.MachineId(),
            device_name = Environment.MachineName,
            os = MachineInfo.OsText(),
            agent_version = MachineInfo.AgentVersion,
            tz = MachineInfo.TimeZoneIana(),
            utc_offset_sec = MachineInfo.UtcOffsetSec(),
            roblox_username = WindowsSession.InteractiveUser().User,
        };
        string json = CydetraJson.Serialize(request);
        HttpResponseMessage resp;
        try
        {
            resp = await ServerHttp.SendAsync(http, bases,
                b => new HttpRequestMessage(HttpMethod.Post, b + "pair/start")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                }, 6, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new PairException($"Не удалось связаться с сервером Таймыча ({ex.Message}). Проверьте интернет.");
        }

        using (resp)
        {
            // 426 — версия агента устарела: сервер просит обновиться.
            if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
                throw new PairException("Версия Таймыча устарела — скачайте новую.");
            if (!resp.IsSuccessStatusCode)
                throw new PairException($"Сервер отказал в подключении: HTTP {(int)resp.StatusCode}.");
            var start = await resp.Content.ReadFromJsonAsync<PairStartResponse>(CydetraJson.Options, ct);
            // Start.Code?.Length gives null when the code is missing, so a missing code and a
            // wrong length both fail the check against 6.
            if (start is null || string.IsNullOrEmpty(start.PairId) || start.Code?.Length != 6)
                throw new PairException("Сервер прислал непонятный ответ на /pair/start.");
            return start;
        }
    }

    /// <summary>Поллит /pair/{pair_id} каждые 2 секунды. Возвращает null, если код истёк.</summary>
    private static async Task<PairStatusResponse?> PollAsync(
        HttpClient http, IReadOnlyList<string> bases, string pairId, CancellationToken ct)
    {
        // Only network errors and timeouts advance the base; for example with two bases, fails
        // 0,1,2 pick bases 0,1,0. Non-success replies retry the same base.
        var fails = 0; // неудачные попытки — по ним перебираем базы
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            try
            {
                var @base = bases[fails % bases.Count];
                // The base is joined with a leading "/", while StartAsync appends "pair/start" to
                // the base directly.
                using var resp = await http.GetAsync(@base + "/pair/" + Uri.EscapeDataString(pairId), ct);
                // Returning null makes RunAsync ask for a new code instead of treating this as an
                // error.
                if (resp.StatusCode == HttpStatusCode.Gone) return null; // истёк — вернуться за новым кодом
                // A server error does not end polling; it goes on every 2 seconds until 410, a
                // link, or cancellation.
                if (!resp.IsSuccessStatusCode) continue;

                var status = await resp.Content.ReadFromJsonAsync<PairStatusResponse>(CydetraJson.Options, ct);
                // Связано только когда есть все три поля — защита от частично заполненного ответа.
                if (status?.Status == "linked" && status.DeviceToken is not null && status.OfflineSecret is not null)
                    return status;
            }
            catch (HttpRequestException) { fails++; }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { fails++; }
        }
    }

    /// <summary>Шифрует токен и офлайн-секрет и пишет их в state.json.</summary>
    private static void Save(StateStore store, PairStatusResponse linked, string serverBase)
    {
        var token = StateStore.Protect(Encoding.UTF8.GetBytes(linked.DeviceToken!));
        // The offline secret arrives as base64 and is stored as raw bytes before encryption, while
        // the token is stored as its UTF-8 text.
        var secret = StateStore.Protect(Convert.FromBase64String(linked.OfflineSecret!));

        store.Update(s =>
        {
            s.DeviceId = linked.DeviceId;
            s.DeviceTokenProtected = token;
            s.OfflineSecretProtected = secret;
            s.ServerBase = serverBase;
            s.PairedAtUtc = DateTime.UtcNow;
            s.Revoked = false;
            // Подключение может быть перевязкой ПК к другому родителю — старые правила и сигналы отменены.
            s.Policy = null;
            // The grant counter is reset together with LocalGrants, so grants from a new secret
            // start again from zero.
            s.LastOfflineCounter = 0;
            s.LocalGrants.Clear();
            s.Outbox.Clear();
        }, saveNow: true);
    }
}
