/*
 * Runs as a hosted loop that keeps one outgoing WebSocket session to the server. Each pass reads
 * the token, the revoked flag and the stored base from StateStore. With no usable token it waits,
 * rereading the state file every 10 s. Otherwise it connects and runs a receive loop and a send
 * loop until one of them ends, then backs off before the next pass. Received messages go to
 * Enforcer, TrustedClock or UiEvents. Outgoing messages come from Outbox, whose Connected flag
 * this class turns on and off around each session. A rejected token is written to state as
 * Revoked, and that flag keeps later passes idle.
 */
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Cydetra.Core;
using Cydetra.Core.Protocol;
using Cydetra.Service.Enforcement;
using Cydetra.Service.Ipc;
using Cydetra.Service.Platform;
using Cydetra.Service.State;

namespace Cydetra.Service.Server;

/// <summary>
/// Исходящий WebSocket на сервер.
/// Цикл: подключиться → при 401 или коде закрытия 4401 — отметка revoked без ретраев →
/// приём policy/pong/text/ответов → отправка: сначала durable-очередь из state, потом usage + ping раз в 30 с.
/// Переподключение: 1, 2, 5, 10, 30 с.
/// </summary>
public sealed class ServerClient : BackgroundService
{
    /// <summary>
    /// The index is capped at the last entry, so every wait after the fifth failure in a row is 30
    /// s.
    /// </summary>
    private static readonly int[] BackoffSec = [1, 2, 5, 10, 30];
    private static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan IdleCheck = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A server close with this status is handled the same way as an HTTP 401 on connect.
    /// </summary>
    private const int RevokedCloseCode = 4401;

    private readonly IOptions<AgentOptions> _options;
    private readonly StateStore _store;
    private readonly TrustedClock _clock;
    private readonly Enforcer _enforcer;
    private readonly Outbox _outbox;
    private readonly UiEvents _ui;
    private readonly ILogger<ServerClient> _log;

    public ServerClient(IOptions<AgentOptions> options, StateStore store, TrustedClock clock,
        Enforcer enforcer, Outbox outbox, UiEvents ui, ILogger<ServerClient> log)
    {
        _options = options;
        _store = store;
        _clock = clock;
        _enforcer = enforcer;
        _outbox = outbox;
        _ui = ui;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // attempt counts failures in a row. It picks which base to try and which backoff to use,
        // and it goes back to 0 after a successful connect. idleLogged limits the idle message to
        // one log line per idle stretch.
        var attempt = 0;
        var idleLogged = false;
        while (!ct.IsCancellationRequested)
        {
            var (token, revoked, serverBase) = ReadCredentials();
            if (token is null || revoked)
            {
                if (!idleLogged)
                {
                    _log.LogInformation(revoked
                        ? "ПК отключён родителем — связь с сервером не нужна. Для повторного подключения выполните: Cydetra.Service.exe pair"
                        : "ПК не подключён к родителю. Выполните: Cydetra.Service.exe pair");
                    idleLogged = true;
                }
                // Свежие учётные данные может записать CLI pair в этот же файл (другой процесс) — подхватываем.
                if (!await Delay(IdleCheck, ct))
                    break;
                // Replaces the in-memory state with the file contents, so credentials written by a
                // pair run in another process are seen on the next pass.
                _store.Reload();
                continue;
            }

            idleLogged = false;
            // The configured option takes priority over the stored base. With the primary and
            // fallback bases, attempt 0 uses the primary and attempt 1 uses the fallback,
            // alternating after that.
            var bases = ServerHttp.Bases(_options.Value.ServerBase ?? serverBase ?? "https://primary.example/v1");
            var uri = WsUri(bases[attempt % bases.Count]);
            using var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
            ws.Options.SetRequestHeader("User-Agent", "Cydetra/" + MachineInfo.AgentVersion);
            // Needed so that HttpStatusCode can be read in the catch block below.
            ws.Options.CollectHttpResponseDetails = true;
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            try
            {
                _log.LogInformation("Подключаюсь к {Uri}", uri);
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // When the 15 s limit hits and ct is not cancelled, the cancellation falls
                    // through to the general catch. The failure is then logged and backed off like
                    // any other.
                    connectCts.CancelAfter(TimeSpan.FromSeconds(15));
                    await ws.ConnectAsync(uri, connectCts.Token);
                }
                _log.LogInformation("Соединение с сервером установлено");
                attempt = 0;
                // While this is true, Outbox.Send queues ordinary messages. The finally block
                // clears it, so nothing ordinary piles up while offline.
                _outbox.Connected = true;
                await RunSessionAsync(ws, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A 401 skips the backoff. Revoke sets Revoked, and the next pass enters the idle
                // branch.
                if (ws.HttpStatusCode == HttpStatusCode.Unauthorized)
                {
                    Revoke("HTTP 401");
                    continue;
                }
                if (ws.HttpStatusCode == HttpStatusCode.UpgradeRequired)
                    _log.LogError("Сервер сообщает, что версия Таймыча устарела (HTTP 426) — нужно обновление");
                else
                    _log.LogWarning("Нет связи с сервером: {Error}", ex.InnerException?.Message ?? ex.Message);
            }
            finally
            {
                _outbox.Connected = false;
            }

            // Checked after every session, whether it ended normally or with an error. The value
            // is the close code the server sent, if any.
            if (ws.CloseStatus == (WebSocketCloseStatus)RevokedCloseCode)
            {
                Revoke("WebSocket 4401");
                continue;
            }

            // With attempt 0 the wait is 1 s and attempt becomes 1. With attempt 7 the wait is 30
            // s.
            var wait = BackoffSec[Math.Min(attempt, BackoffSec.Length - 1)];
            attempt++;
            _log.LogInformation("Переподключение через {Delay} с (попытка {Attempt})", wait, attempt);
            if (!await Delay(TimeSpan.FromSeconds(wait), ct))
                break;
        }
    }

    private (string? Token, bool Revoked, string? ServerBase) ReadCredentials()
    {
        try
        {
            // DeviceToken decrypts with DPAPI. If that throws, it is treated as having no token,
            // so the loop idles.
            return (_store.DeviceToken, _store.Read(s => s.Revoked), _store.Read(s => s.ServerBase));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Не удалось расшифровать токен устройства — выполните pair заново");
            return (null, false, null);
        }
    }

    public static Uri WsUri(string serverBase)
    {
        var b = new UriBuilder(serverBase.TrimEnd('/') + "/agent/ws");
        b.Scheme = b.Scheme == "http" ? "ws" : b.Scheme == "https" ? "wss" : b.Scheme;
        // A non-default port such as 8443 is kept.
        b.Port = b.Uri.IsDefaultPort ? -1 : b.Port; // у wss порт 443 не нужно дублировать явно
        return b.Uri;
    }

    private async Task RunSessionAsync(ClientWebSocket ws, CancellationToken stopping)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        var receive = ReceiveLoopAsync(ws, cts.Token);
        var send = SendLoopAsync(ws, cts.Token);
        // Whichever loop finishes first cancels the other through the shared token. The loser's
        // cancellation or socket error is then swallowed.
        var first = await Task.WhenAny(receive, send);
        cts.Cancel();
        try { await Task.WhenAll(receive, send); }
        catch (OperationCanceledException) when (!stopping.IsCancellationRequested) { }
        catch (WebSocketException) { }
        // On service stop this throws OperationCanceledException, which ExecuteAsync treats as the
        // signal to exit.
        stopping.ThrowIfCancellationRequested();
        // Passes the first loop's own exception to ExecuteAsync, where it is logged and followed
        // by a backoff.
        if (first.IsFaulted)
            throw first.Exception!.InnerException!;
        if (ws.State == WebSocketState.CloseReceived)
        {
            try
            {
                // Answering the server's close frame completes the close handshake. Errors are
                // ignored because the connection is ending either way.
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch { /* ignore */ }
        }
        _log.LogWarning("Сервер закрыл соединение: {Status} {Description}", (int?)ws.CloseStatus, ws.CloseStatusDescription);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Fragments collect in one reused stream until EndOfMessage. Going past 1 MiB throws and
        // ends the session. Binary messages are assembled and then discarded.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var result = await ws.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
                return;
            message.Write(buffer, 0, result.Count);
            if (message.Length > 1024 * 1024)
                throw new InvalidDataException("Слишком большое сообщение от сервера");
            if (!result.EndOfMessage)
                continue;
            var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            // Resets the stream for the next message while keeping its capacity. GetBuffer avoids
            // a copy, and Length limits the read to the valid bytes.
            message.SetLength(0);
            if (result.MessageType != WebSocketMessageType.Text)
                continue;
            Handle(json);
        }
    }

    private void Handle(string json)
    {
        // Parse and handler errors are logged here so that one bad message does not end the
        // session. A null result means the message type is unknown.
        try
        {
            switch (MessageParser.ParseServerMessage(json))
            {
                case PolicyMessage policy:
                    _enforcer.ApplyPolicy(policy);
                    break;
                case PongMessage pong:
                    // The server time syncs the trusted clock. A value that cannot be parsed is
                    // skipped.
                    if (LocalTime.TryParseUtc(pong.ServerTime, out var serverUtc))
                        _clock.Sync(serverUtc, null);
                    break;
                case ServerTextMessage text:
                    _log.LogInformation("Сообщение от родителя ({From}): {Text}", text.From, text.Text);
                    _ui.Publish(text);
                    break;
                case TaskAnswerMessage ans:
                    _log.LogInformation("Ответ по заданию {Id}: {Status} +{Minutes} мин +{Stars} звёзд ({By})",
                        ans.TaskId, ans.Status, ans.Minutes, ans.Stars, ans.By);
                    _ui.Publish(ans);
                    break;
                case RequestAnswerMessage ans:
                    _log.LogInformation("Ответ на просьбу {Id}: {Status} {Minutes} мин ({By})",
                        ans.LocalId, ans.Status, ans.Minutes, ans.By);
                    _ui.Publish(ans);
                    break;
                case null:
                    _log.LogDebug("Неизвестное сообщение сервера: {Json}", json);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Не удалось обработать сообщение сервера: {Json}", json);
        }
    }

    private async Task SendLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var (user, isAdmin) = WindowsSession.InteractiveUser();
        // Hello and the current usage go first on every new connection, before anything queued.
        await SendAsync(ws, CydetraJson.Serialize(new HelloMessage
        {
            AgentVersion = MachineInfo.AgentVersion,
            Tz = MachineInfo.TimeZoneIana(),
            UtcOffsetSec = MachineInfo.UtcOffsetSec(),
            WindowsUser = user,
            IsAdminUser = isAdmin,
            LocalTime = LocalTime.ToText(LocalTime.TruncateToSecond(_clock.LocalNow)),
        }), ct);
        await SendAsync(ws, CydetraJson.Serialize(_enforcer.CurrentUsage()), ct);

        var lastPing = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            // 1) durable-очередь (из state) — переживает мигание и перезапуск; уходит первой
            while (_outbox.PeekDurable() is { } durable)
            {
                // The message is removed only after its send completes. If the session breaks in
                // between, it stays at the head and is sent again next session. RemoveDurable
                // checks that the head still matches, so a queue trimmed in the meantime loses
                // nothing wrongly.
                await SendAsync(ws, durable, ct);
                _outbox.RemoveDurable(durable);
            }
            // 2) обычная очередь (usage/ping)
            while (_outbox.Reader.TryRead(out var message))
                if (message.Length > 0)
                    await SendAsync(ws, message, ct);

            // Ping — раз в 30 с.
            var pingIn = PingEvery - (DateTime.UtcNow - lastPing);
            if (pingIn <= TimeSpan.Zero)
            {
                await SendAsync(ws, CydetraJson.Serialize(new PingMessage()), ct);
                lastPing = DateTime.UtcNow;
                continue;
            }
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(pingIn);
            try
            {
                // Returns when the channel has data, including a durable wake-up, or when the ping
                // is due. A timeout cancels only the linked token, so the catch swallows it. A
                // service stop is thrown on to the caller.
                await _outbox.Reader.WaitToReadAsync(wait.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // таймаут ожидания → на следующем витке сработает ping
            }
        }
    }

    /// <summary>
    /// Each message goes as one text frame. Only SendLoopAsync calls this, so there is never more
    /// than one send pending on the socket.
    /// </summary>
    private static Task SendAsync(ClientWebSocket ws, string json, CancellationToken ct) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, endOfMessage: true, ct);

    private void Revoke(string why)
    {
        _log.LogWarning("Сервер отклонил токен ({Why}): Таймыч отключён родителем, ограничения сняты", why);
        // Saved at once, so the revoked mark survives a restart. From then on ExecuteAsync idles
        // until a reloaded state no longer shows Revoked.
        _store.Update(s => s.Revoked = true, saveNow: true);
    }

    /// <summary>
    /// Turns cancellation into false so callers can leave their loop without catching.
    /// </summary>
    private static async Task<bool> Delay(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
