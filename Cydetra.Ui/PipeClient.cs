/*
 * Keeps a line-delimited JSON link to a local named pipe on a background loop started by Start.
 * Each successful connect creates a new writer, raises ConnectionChanged and asks for state, then
 * raises Message with a cloned root for each nonempty line that parses. Any failure clears the
 * writer, reports disconnection and retries after three seconds until Dispose cancels. SendAsync
 * writes through whichever writer is current, and both events are raised from the background loop,
 * not the UI thread.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Cydetra.Ui;

/// <summary>
/// Клиент named pipe \\.\pipe\cydetra-ui.
/// Молча переподключается каждые 3 секунды, пока агент не запущен.
/// </summary>
public sealed class PipeClient(string name = "cydetra-ui") : IDisposable
{
    private readonly string _name = name;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Lets only one WriteLineAsync run at a time, so concurrent sends cannot interleave their
    /// lines.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Null while disconnected; SendAsync reads this to decide whether it can write.
    /// </summary>
    private StreamWriter? _writer;

    public event Action<JsonElement>? Message;
    public event Action<bool>? ConnectionChanged;
    public bool Connected { get; private set; }

    public void Start() => Task.Run(LoopAsync);

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", _name,
                    PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes,
                    PipeOptions.Asynchronous, TokenImpersonationLevel.None, HandleInheritability.None);
                // If no server appears within 2000 ms, this throws a timeout. The general catch
                // treats that like any other failure and waits before the next attempt.
                await pipe.ConnectAsync(2000, _cts.Token);
                using var reader = new StreamReader(pipe, new UTF8Encoding(false));
                _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                SetConnected(true);
                // The first message asks the agent for its full state, so the UI fills in right
                // after connecting.
                await SendAsync(new { type = "get_state" });
                // ReadLineAsync returns null when the agent closes its end, which ends this loop
                // and leads to a reconnect.
                while (!_cts.IsCancellationRequested && await reader.ReadLineAsync(_cts.Token) is { } line)
                {
                    if (line.Length == 0) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        // The root is cloned because the document is disposed when this block
                        // ends, while handlers may keep the element.
                        Message?.Invoke(doc.RootElement.Clone());
                    }
                    catch (JsonException) { /* битая строка — пропускаем, не рвём соединение */ }
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // Only cancellation from Dispose stops the loop. Every other exception falls
                // through to a retry.
                break;
            }
            catch (Exception)
            {
                // Агент не запущен или упал — просто пробуем позже, без окон и звуков.
            }
            _writer = null;
            SetConnected(false);
            try { await Task.Delay(3000, _cts.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void SetConnected(bool v)
    {
        // Raises the event only on a real change, so repeated failed connects report
        // "disconnected" just once.
        if (Connected == v) return;
        Connected = v;
        ConnectionChanged?.Invoke(v);
    }

    public async Task<bool> SendAsync(object message)
    {
        var w = _writer;
        // When disconnected, this returns false instead of queueing or throwing; callers treat
        // false as "agent not running".
        if (w is null) return false;
        await _writeLock.WaitAsync();
        try
        {
            await w.WriteLineAsync(JsonSerializer.Serialize(message));
            return true;
        }
        catch (Exception)
        {
            // Any write error, such as a broken pipe, is also reported as false.
            return false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose()
    {
        // Cancelling ends the connect, read or delay in progress and stops the loop; the pipe and
        // reader are released by its using declarations.
        _cts.Cancel();
        _cts.Dispose();
    }
}
