using System.Threading.Channels;
using Cydetra.Core;
using Cydetra.Service.State;

namespace Cydetra.Service.Server;

/// <summary>
/// Исходящие сообщения на сервер. Две очереди:
///  — «обычная» (usage/ping) — ограниченный Channel: при переполнении старые usage-сообщения
///    бессмысленны, сбрасываем;
///  — «durable» (events/result) — только в state.json, переживает мигание и перезапуск,
///    уходит первой. Деньги не теряются.
/// </summary>
public sealed class Outbox
{
    /// <summary>
    /// Once the cap is passed, the oldest entries are dropped. With 201 entries, entry 0 is
    /// removed.
    /// </summary>
    private const int MaxDurable = 200;

    private readonly Channel<string> _channel = Channel.CreateBounded<string>(new BoundedChannelOptions(capacity: 64)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
    });

    private readonly StateStore _store;
    private volatile bool _connected;

    public Outbox(StateStore store)
    {
        _store = store;
    }

    public bool Connected
    {
        get => _connected;
        set => _connected = value;
    }

    /// <summary>Обычное сообщение: уходит только при наличии связи, потеря некритична.</summary>
    public void Send(object message)
    {
        // When there is no connection, the message is discarded rather than queued.
        if (_connected)
            _channel.Writer.TryWrite(CydetraJson.Serialize(message));
    }

    /// <summary>Критичное сообщение (events/result/request/available): лечь в state и разбудить отправщик.</summary>
    public void SendDurable(object message)
    {
        var json = CydetraJson.Serialize(message);
        _store.Update(s =>
        {
            s.Outbox.Add(json);
            if (s.Outbox.Count > MaxDurable)
                s.Outbox.RemoveRange(0, s.Outbox.Count - MaxDurable);
        }, saveNow: true);
        // The empty string is only a wake-up signal; SendLoopAsync skips it and reads the real
        // message from the state.
        _channel.Writer.TryWrite(""); // разбудить SendLoop
    }

    public string? PeekDurable() => _store.Read(s => s.Outbox.FirstOrDefault());

    public void RemoveDurable(string json) => _store.Update(s =>
    {
        // The head is removed only if it still matches what was sent, so a head that was trimmed
        // or replaced meanwhile is kept.
        if (s.Outbox.Count > 0 && s.Outbox[0] == json)
            s.Outbox.RemoveAt(0);
    }, saveNow: true);

    public ChannelReader<string> Reader => _channel.Reader;
}
