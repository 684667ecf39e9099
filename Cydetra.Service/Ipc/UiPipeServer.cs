/*
 * Runs a named-pipe server that carries newline-delimited JSON between the agent and any number of
 * UI processes. ExecuteAsync keeps one pipe instance waiting, and each accepted connection gets a
 * HandleClientAsync task that sends the current status, then answers one command per line through
 * Handle. Each client has a bounded outgoing queue drained by its PumpAsync, which carries both
 * its replies and the broadcasts from UiEvents. The _clients list links the connection tasks to
 * Broadcast.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Channels;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Cydetra.Core;
using Cydetra.Service.Enforcement;

namespace Cydetra.Service.Ipc;

/// <summary>
/// Локальная шина Agent↔UI: именованный канал. Каждый интерфейс
/// получает текущий статус при подключении и всё последующее, а его запросы
/// передаются Агенту.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UiPipeServer : BackgroundService
{
    private readonly string _pipeName;
    private readonly Enforcer _enforcer;
    private readonly ILogger<UiPipeServer> _log;

    private readonly List<Client> _clients = [];

    public UiPipeServer(IOptions<AgentOptions> options, Enforcer enforcer,
        UiEvents events, ILogger<UiPipeServer> log)
    {
        _pipeName = options.Value.PipeName;
        _enforcer = enforcer;
        _log = log;
        // Broadcast runs synchronously on whatever thread calls Publish or PublishStatus; it only
        // enqueues, so the publisher never waits on pipe writes.
        events.Published += (json, isStatus) => Broadcast(json, isStatus);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.LogInformation("Канал для интерфейса: \\\\.\\pipe\\{Pipe}", _pipeName);
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = CreatePipe();
            }
            catch (Exception e)
            {
                _log.LogError(e, "Не удалось создать канал {Pipe}", _pipeName);
                // The continuation swallows cancellation of the delay, so a stop request during
                // the 5-second back-off reaches the loop condition instead of throwing.
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ContinueWith(_ => { });
                continue;
            }

            try
            {
                await pipe.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                break;
            }
            catch (IOException)
            {
                await pipe.DisposeAsync();
                continue;
            }

            // Not awaited: the loop immediately creates the next instance, so another UI can
            // connect while this one is being served.
            _ = HandleClientAsync(pipe, ct);
        }
    }

    private NamedPipeServerStream CreatePipe()
    {
        // Вне Windows ACL нет: тот же канал без прав доступа (в Linux — сокет CoreFxPipe_<имя> во временной папке).
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
        // SYSTEM, администраторы и учётка самого процесса — полный доступ;
        // вошедшие пользователи (ребёнок) — чтение/запись статуса и запросов.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        using (var me = WindowsIdentity.GetCurrent())
        {
            security.AddAccessRule(new PipeAccessRule(me.User!,
                PipeAccessRights.FullControl, AccessControlType.Allow));
        }
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes
            | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            AccessControlType.Allow));

        // Creating the pipe with the security descriptor applies the rules from the start.
        // MaxAllowedServerInstances lets several pipes of this name exist at once: one per
        // connected UI plus the one waiting.
        return NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            inBufferSize: 4096, outBufferSize: 4096, pipeSecurity: security);
    }

    [SupportedOSPlatform("windows")]
    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        var client = new Client(pipe);
        // The client joins the broadcast list before the status snapshot is taken, so a status
        // published between the two steps still reaches its queue instead of being lost.
        lock (_clients) _clients.Add(client);
        _log.LogInformation("Интерфейс подключился к каналу (всего {Count})", _clients.Count);

        var writer = client.PumpAsync(ct);
        try
        {
            client.Enqueue(CydetraJson.Serialize(_enforcer.Status));

            // leaveOpen keeps the pipe alive after the reader is disposed, because the finally
            // block still awaits the writer that uses the same stream.
            using var reader = new StreamReader(pipe, new UTF8Encoding(false),
                detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
            string? line;
            while (!ct.IsCancellationRequested && (line = await ReadLineAsync(reader, ct)) is not null)
            {
                // ReadLineAsync returns 8193 characters when a line overflows, so this test ends
                // the connection. Empty lines, such as a bare \r\n, are skipped.
                if (line.Length > 8192) break;
                if (line.Length == 0) continue;
                client.Enqueue(Handle(line));
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Интерфейс закрылся — это его дело.
        }
        finally
        {
            // Order matters: removal stops new broadcasts, Complete ends the writer's ReadAllAsync
            // once the queue drains, and the writer is awaited before the pipe is disposed so it
            // never writes to a disposed stream.
            lock (_clients) _clients.Remove(client);
            client.Complete();
            try { await writer; } catch { /* соединение уже закрылось */ }
            await pipe.DisposeAsync();
            _log.LogInformation("Интерфейс отключился от канала");
        }
    }

    /// <summary>
    /// Строка канала без перевода строки. Читается не больше 8193 знаков, так что слишком длинная
    /// строка не копится в памяти целиком, а обрывается и закрывает соединение.
    /// </summary>
    private static async Task<string?> ReadLineAsync(StreamReader reader, CancellationToken ct)
    {
        var line = new StringBuilder();
        var next = new char[1];
        // Reading one character at a time never consumes past the newline and caps memory at 8193
        // characters per line.
        while (await reader.ReadAsync(next, ct) == 1)
        {
            if (next[0] == '\n') return line.ToString().TrimEnd('\r');
            if (line.Append(next[0]).Length > 8192) return line.ToString();
        }
        // At end of stream a trailing unterminated line is still returned; null means nothing is
        // left, which ends the caller's read loop.
        return line.Length > 0 ? line.ToString() : null;
    }

    /// <summary>Разбор сообщения интерфейса; битая команда не рвёт соединение.</summary>
    private string Handle(string line)
    {
        try
        {
            // JsonDocument.Parse throws JsonException on malformed text. TryGetProperty on a
            // non-object root and GetString on a non-string value throw InvalidOperationException.
            // Both land in the catch below and produce a single error reply.
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // A missing or null type falls to the default branch, giving «Неизвестная команда: »
            // with nothing after it.
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            switch (type)
            {
                case "get_state":
                    return CydetraJson.Serialize(_enforcer.Status);

                case "request":
                {
                    var reason = root.TryGetProperty("reason", out var r) ? r.GetString() ?? "" : "";
                    var (ok, arId, error) = _enforcer.SendRequest(reason);
                    return CydetraJson.Serialize(new { type = "request_result", ok, arId, error });
                }

                case "task_done":
                {
                    var taskId = root.TryGetProperty("task_id", out var tid) ? tid.GetString() ?? "" : "";
                    var (ok, error) = _enforcer.SendTaskDone(taskId);
                    return CydetraJson.Serialize(new { type = "task_done_result", ok, taskId, error });
                }

                case "offline_code":
                {
                    var code = root.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                    var (ok, remainingMin, error) = _enforcer.TryOfflineCode(code);
                    return CydetraJson.Serialize(new { type = "offline_code_result", ok, remainingMin, error });
                }

                default:
                    return CydetraJson.Serialize(new { type = "error", message = "Неизвестная команда: " + type });
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return CydetraJson.Serialize(new { type = "error", message = "Ожидается JSON одной строкой" });
        }
    }

    [SupportedOSPlatform("windows")]
    private void Broadcast(string json, bool isStatus)
    {
        lock (_clients)
        {
            // Enqueue never blocks: a full queue drops its oldest message, and a completed queue
            // silently rejects the write.
            foreach (var client in _clients) client.Enqueue(json);
        }
    }

    /// <summary>Один подключённый интерфейс и его очередь исходящих сообщений.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class Client(Stream stream)
    {
        /// <summary>
        /// Capacity 100 with DropOldest keeps memory bounded for a UI that stops reading.
        /// SingleReader matches the lone PumpAsync consumer, while many threads may write.
        /// </summary>
        private readonly Channel<string> _queue = Channel.CreateBounded<string>(
            new BoundedChannelOptions(100)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
            });

        public void Enqueue(string json) => _queue.Writer.TryWrite(json);
        public void Complete() => _queue.Writer.TryComplete();

        /// <summary>Сливает очередь в канал; у медленного интерфейса старые сообщения отбрасываются.</summary>
        public async Task PumpAsync(CancellationToken ct)
        {
            // No BOM and \n line endings keep each message one plain JSON line, matching how the
            // server reads. leaveOpen leaves disposing the pipe to HandleClientAsync.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false),
                bufferSize: 4096, leaveOpen: true) { NewLine = "\n" };
            await foreach (var json in _queue.Reader.ReadAllAsync(ct))
            {
                await writer.WriteLineAsync(json);
                await writer.FlushAsync(ct);
            }
        }
    }
}
