/*
 * Turns agent messages into what the child sees. Handle dispatches each message by its type: state
 * fields drive the timer pill, the last-minute countdown, the tray tooltip and closing the blocked
 * window, while other types add notification cards stacked in the lower-right corner. The request,
 * code and task windows send a command through the send delegate and wait up to five seconds for
 * the matching result, which Handle delivers through a pending completion source. Each window
 * field is set while its window is open and cleared by its Closed handler, so at most one window
 * of each kind exists. The methods create and change WPF windows, so they must be called on the UI
 * thread.
 */
using System.Text.Json;
using System.Windows;

namespace Cydetra.Ui;

/// <summary>
/// Всё, что видит ребёнок: трей, окна, таймер у игры, блокировка. Когда играть нельзя,
/// решает агент — UI только показывает его сообщения.
/// </summary>
public sealed class Presenter
{
    /// <summary>
    /// Completes with false when the message could not be written, for example while the pipe is
    /// down.
    /// </summary>
    private readonly Func<object, Task<bool>> _send;
    private readonly Tray _tray;
    private readonly TimerPill _pill = new();
    private BlockedWindow? _blocked;
    /// <summary>
    /// The countdown card is also kept in _cards, so it takes part in Layout.
    /// </summary>
    private CardWindow? _countdown;     // открытое окно «последняя минута»
    private readonly List<CardWindow> _cards = [];

    // Состояние из последнего state.
    public string? Mode { get; private set; }
    private bool _connected, _playing;
    private long _remaining;
    private string? _next, _now, _reason;
    /// <summary>
    /// MinValue lets the first blocked message always pass the 30-second throttle.
    /// </summary>
    private DateTime _blockedShownAt = DateTime.MinValue;
    private RequestWindow? _request;
    private CodeWindow? _code;
    private TasksWindow? _tasks;
    private JsonElement? _lastState;
    /// <summary>
    /// There is one source per kind, and each send replaces it, so only the most recent command of
    /// that kind receives its result.
    /// </summary>
    private TaskCompletionSource<JsonElement>? _pendingRequest, _pendingCode, _pendingTask;
    private bool _allowed = true;
    /// <summary>
    /// Starts at 1, so a blocked window shown before any state arrives still offers to ask.
    /// </summary>
    private int _requestsLeftHint = 1;     // из state.requests_left; 1 до первого state

    /// <summary>Режим отладки (--demo): кнопки работают без агента и pipe.</summary>
    public Func<string, string, (bool, string)?>? DemoReply { get; set; } // ("request"|"code"|"task", text) => (ok,text)

    public Presenter(Func<object, Task<bool>> send, Tray tray)
    {
        _send = send;
        _tray = tray;
        tray.AskRequested += ShowRequest;
        tray.CodeRequested += ShowCode;
        tray.TasksRequested += ShowTasks;
        // The tray's timer item shows the pill only while playing and allowed; OnState hides it
        // again on the next state if those stop holding.
        tray.TimerRequested += () => { if (_playing && _allowed) _pill.Show(); };
    }

    /// <summary>
    /// Returns null after five seconds with no result. Reading Result is safe here because t is
    /// known to have completed.
    /// </summary>
    private static async Task<JsonElement?> WaitAsync(Task<JsonElement> t)
    {
        // Ждём ответа агента не дольше 5 секунд.
        return await Task.WhenAny(t, Task.Delay(5000)) == t ? t.Result : null;
    }

    public void OnPipeConnection(bool connected)
    {
        // Only the mode is cleared, so the tooltip reads "не запущен". The other fields keep their
        // last values until get_state refreshes them after reconnecting.
        if (!connected)
        {
            Mode = null;
            _pill.Hide();
            UpdateTooltip();
        }
    }

    public void Handle(JsonElement m)
    {
        // Messages with a missing or unknown type are ignored.
        switch (Str(m, "type"))
        {
            case "state":
                OnState(m);
                break;
            case "warning":
                OnWarning(m);
                break;
            case "blocked":
                OnBlocked(Str(m, "reason"), Str(m, "next_allowed_at"));
                break;
            case "message":
                AddCard(new CardWindow("message", "💬 " + (Str(m, "from") ?? "Родитель"),
                    Str(m, "text") ?? "", Mood.Happy,
                    buttons: [("Понятно", "Primary", null)]));
                break;
            case "request_answer":
                AddCard(new CardWindow("answer",
                    Format.AnswerText(Str(m, "status"), Int(m, "minutes"), Str(m, "by")),
                    Str(m, "status") == "approved" ? "" : Str(m, "note") ?? "",
                    Str(m, "status") == "approved" ? Mood.Happy : Mood.Calm,
                    TimeSpan.FromSeconds(20),
                    [("Хорошо", "Primary", null)]));
                // The answer has arrived, so the request window, if it is still open, is no longer
                // needed.
                _request?.Close();
                break;
            case "revoked":
                AddCard(new CardWindow("revoked", "Таймыч отключён",
                    Str(m, "text") ?? "Родитель отключил Таймыч на этом компьютере.",
                    Mood.Calm, buttons: [("Понятно", "Primary", null)]));
                break;
            case "request_result":
                // The null check covers results that arrive when nothing is pending. TrySetResult
                // ignores a second result for the same source.
                _pendingRequest?.TrySetResult(m);
                break;
            case "offline_code_result":
                _pendingCode?.TrySetResult(m);
                break;
            case "task_done_result":
                _pendingTask?.TrySetResult(m);
                break;
            case "task_answer":
                OnTaskAnswer(m);
                break;
        }
    }

    private void OnTaskAnswer(JsonElement m)
    {
        string? title = Str(m, "title");
        string? by = Str(m, "by") ?? "Родитель";
        switch (Str(m, "status"))
        {
            case "approved":
                var parts = new List<string>();
                // A part is added only when its count is positive, and a missing field reads as 0.
                if (Int(m, "minutes") > 0) parts.Add("+" + Format.Minutes(Int(m, "minutes")) + " игры");
                if (Int(m, "stars") > 0) parts.Add($"+{Int(m, "stars")} ⭐");
                AddCard(new CardWindow("task", $"⭐ Засчитано: «{title}»",
                    $"{by}: " + string.Join(" и ", parts) + ". Так держать!",
                    Mood.Happy, TimeSpan.FromSeconds(20), [("Ура!", "Primary", null)]));
                break;
            case "rejected":
                AddCard(new CardWindow("task", "Задание не засчитано",
                    $"«{title}» — {by} говорит, что ещё не готово. Доделай и отметь снова.",
                    Mood.Sad, TimeSpan.FromSeconds(20), [("Хорошо", "Primary", null)]));
                break;
            default:
                // Any other status only puts the note into the tasks window, and only if that
                // window is open.
                if (Str(m, "note") is { } note && _tasks is { } t) t.ShowStatus(note);
                break;
        }
    }

    /// <summary>
    /// True only when the last state holds a tasks array with at least one entry whose status is
    /// "open". OnBlocked uses this to decide whether to offer the tasks button.
    /// </summary>
    private bool HasOpenTasks() =>
        _lastState is { } m && m.TryGetProperty("tasks", out var arr) && arr.ValueKind == JsonValueKind.Array
        && arr.EnumerateArray().Any(x => Str(x, "status") == "open");

    // ---------- состояние ----------

    private void OnState(JsonElement m)
    {
        // The state is kept beyond this call, so it is cloned; ShowTasks and HasOpenTasks read it
        // later.
        _lastState = m.Clone();
        _tasks?.Update(m);
        Mode = Str(m, "mode");
        // Bool treats a missing field as false, so a state without "allowed" counts as not
        // allowed.
        _connected = Bool(m, "connected");
        _allowed = Bool(m, "allowed");
        _playing = Bool(m, "playing");
        _remaining = Long(m, "remaining_sec");
        _next = Str(m, "next_allowed_at");
        _now = Str(m, "local_time");
        _reason = Str(m, "reason");
        // Only a numeric value overwrites the hint; otherwise the previous value stays.
        if (m.TryGetProperty("requests_left", out var rl) && rl.ValueKind == JsonValueKind.Number)
            _requestsLeftHint = rl.GetInt32();

        // Becoming allowed again removes the blocked window without the child having to close it.
        if (_allowed && _blocked is not null) _blocked.Close();

        // Таймер у игры — только пока реально идёт время.
        if (Mode == "active" && _playing && _allowed && _remaining > 0)
        {
            _pill.SetRemaining(_remaining);
            if (!_pill.IsVisible) _pill.Show();
        }
        else if (_pill.IsVisible)
        {
            _pill.Hide();
        }

        // Окно «последняя минута» открыто — обновляем его отсчёт или закрываем.
        if (_countdown is not null)
        {
            // The countdown closes at zero or when play stops being allowed; otherwise it shows
            // fresh m:ss, for example 45 seconds gives "0:45".
            if (!_allowed || _remaining <= 0) _countdown.Close();
            else _countdown.SetBig(Format.Remaining(_remaining));
        }

        // The pairing item appears in the tray only when the PC is not paired.
        _tray.SetPairVisible(Mode == "not_paired");
        UpdateTooltip();
    }

    private void UpdateTooltip()
    {
        _tray.SetText(Format.Tooltip(Mode, _connected, _allowed, _remaining, _next, _now));
    }

    // ---------- предупреждения об окончании игры ----------

    private void OnWarning(JsonElement m)
    {
        // Новое предупреждение заменяет прошлые.
        foreach (var old in _cards.Where(c => c.Kind == "warning").ToList()) old.Close();

        int minutes = Int(m, "minutes");
        // More than one minute gives a card that closes after 10 seconds. One minute, zero or a
        // missing value gives the countdown card, which has no timeout.
        if (minutes > 1)
        {
            AddCard(new CardWindow("warning", "Осталось " + Format.Minutes(minutes),
                Format.WarningText(minutes), Mood.Alert, TimeSpan.FromSeconds(10)));
        }
        else
        {
            // Минута и меньше — отдельное окно с обратным отсчётом.
            var card = new CardWindow("warning", "Последняя минута!",
                "Успей сохраниться и попрощаться с друзьями", Mood.Alert);
            long rem = Long(m, "remaining_sec");
            // Without a positive remaining_sec, the countdown starts at 60 seconds, shown as
            // "1:00".
            card.SetBig(Format.Remaining(rem > 0 ? rem : 60));
            _countdown = card;
            // Закрыли вручную — просто забываем про окно отсчёта.
            card.Closed += (_, _) => { if (ReferenceEquals(_countdown, card)) _countdown = null; };
            AddCard(card);
        }
    }

    // ---------- блокировка ----------

    private void OnBlocked(string? reason, string? next)
    {
        // The countdown is closed even when the blocked window is already showing.
        _countdown?.Close();
        if (_blocked is not null) return;      // уже висит
        // Повторно показываем окно блокировки не чаще раза в 30 секунд.
        if (DateTime.UtcNow - _blockedShownAt < TimeSpan.FromSeconds(30)) return;
        _blockedShownAt = DateTime.UtcNow;
        // If the message has no time, the one from the last state is used. Asking is offered from
        // the requests_left hint, and tasks only when an open task exists.
        _blocked = new BlockedWindow(reason, next ?? _next, _now,
            canAsk: _requestsLeftHint > 0,
            ask: ShowRequest, code: ShowCode,
            tasks: HasOpenTasks() ? ShowTasks : null);
        // Clearing the field on close lets a later blocked message open the window again, subject
        // to the throttle.
        _blocked.Closed += (_, _) => _blocked = null;
        _blocked.Show();
        _blocked.Activate();
    }

    // ---------- окна с кнопками ----------

    private void AddCard(CardWindow card)
    {
        _cards.Add(card);
        // When a card closes it leaves the list and the stack is laid out again, so no gap
        // remains.
        card.Closed += (_, _) => { _cards.Remove(card); Layout(); };
        card.SizeChanged += (_, _) => Layout();
        card.Show();
        Layout();
    }

    /// <summary>Окна встают в правом нижнем углу, один над другим; таймер — под ними.</summary>
    private void Layout()
    {
        var area = SystemParameters.WorkArea;
        // The pill, when visible, reserves 60 px at the bottom of the work area; otherwise a 4 px
        // margin is kept.
        double bottom = area.Bottom - (_pill.IsVisible ? 60 : 4);
        foreach (var c in _cards)
        {
            // Before the first measure ActualHeight is 0, so 160 is assumed; SizeChanged lays out
            // again once the real height is known.
            double h = c.ActualHeight > 0 ? c.ActualHeight : 160;
            c.Left = area.Right - c.Width;
            c.Top = bottom - h;
            // Each card overlaps the one below it by 16 px. For example, with bottom at 1000 and a
            // 200 px card, its Top is 800 and the next card's bottom is 816.
            bottom -= h - 16;
        }
    }

    public void ShowRequest()
    {
        // A second click brings the open window forward instead of opening another one.
        if (_request is not null) { _request.Activate(); return; }
        _request = new RequestWindow(async reason =>
        {
            // A demo reply answers directly, without touching the agent or the pipe.
            if (DemoReply?.Invoke("request", reason) is { } d) return d;
            _pendingRequest = new TaskCompletionSource<JsonElement>();
            // The source is created before sending, so a fast result cannot arrive while no source
            // exists yet.
            if (!await _send(new { type = "request", reason })) return (false, "Таймыч не запущен — просьбу не отправить");
            if (await WaitAsync(_pendingRequest.Task) is not { } r)
                return (false, "Таймыч не ответил, попробуй ещё раз");
            // The agent's ok flag and error text are passed back to the window unchanged; a
            // missing error becomes an empty string.
            return (Bool(r, "ok"), Str(r, "error") ?? "");
        });
        _request.Closed += (_, _) => _request = null;
        _request.Show();
        _request.Activate();
    }

    public void ShowCode()
    {
        if (_code is not null) { _code.Activate(); return; }
        _code = new CodeWindow(async code =>
        {
            if (DemoReply?.Invoke("code", code) is { } d) return d;
            _pendingCode = new TaskCompletionSource<JsonElement>();
            if (!await _send(new { type = "offline_code", code })) return (false, "Таймыч не запущен — код не проверить");
            if (await WaitAsync(_pendingCode.Task) is not { } r)
                return (false, "Таймыч не ответил, попробуй ещё раз");
            return (Bool(r, "ok"), Str(r, "error") ?? "");
        });
        _code.Closed += (_, _) => _code = null;
        _code.Show();
        _code.Activate();
    }

    public void ShowTasks()
    {
        if (_tasks is not null) { _tasks.Activate(); return; }
        _tasks = new TasksWindow(async id =>
        {
            if (DemoReply?.Invoke("task", id) is { } d) return d;
            _pendingTask = new TaskCompletionSource<JsonElement>();
            if (!await _send(new { type = "task_done", task_id = id })) return (false, "Таймыч не запущен — отметку не отправить");
            if (await WaitAsync(_pendingTask.Task) is not { } r)
                return (false, "Таймыч не ответил, попробуй ещё раз");
            return (Bool(r, "ok"), Str(r, "error") ?? "");
        });
        // The new window is filled at once from the last state, instead of waiting for the next
        // one.
        if (_lastState is { } last) _tasks.Update(last);
        _tasks.Closed += (_, _) => _tasks = null;
        _tasks.Show();
        _tasks.Activate();
    }

    // ---------- мелочи ----------

    private static string? Str(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Bool(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns 0 when the property is missing or is not a number.
    /// </summary>
    private static long Long(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    /// <summary>
    /// A missing property gives 0 here too, which callers read as "none".
    /// </summary>
    private static int Int(JsonElement m, string name) => (int)Long(m, name);
}
