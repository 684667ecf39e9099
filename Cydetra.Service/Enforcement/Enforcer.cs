using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cydetra.Core;
using Cydetra.Core.Policy;
using Cydetra.Core.Protocol;
using Cydetra.Service.Detection;
using Cydetra.Service.Ipc;
using Cydetra.Service.Server;
using Cydetra.Service.State;

namespace Cydetra.Service.Enforcement;

/// <summary>
/// Сердце службы: раз в секунду считает число (политика + локальное + время + интернет) и по нему
/// закрывает Roblox, считает время и ведёт предупреждения. Детекция и загрузка политики — не здесь,
/// им тут только реагируют.
/// </summary>
public sealed class Enforcer(
    StateStore store,
    TrustedClock clock,
    RobloxDetector detector,
    Outbox outbox,
    UiEvents ui,
    INetworkBlocker network,
    ILogger<Enforcer> log) : BackgroundService
{
    private readonly object _lock = new(); // обработка, политика и сброс — только по одному
    private volatile AgentStatus _status = new();
    private readonly Queue<DateTime> _codeFailures = new(); // недавние неверные коды — защита от подбора
    private string? _today;
    private bool _playing;
    private int _tick;
    private const int UsageEverySec = 30;
    private const int SaveEverySec = 10;
    private bool? _networkBlocked;
    private int? _warnedMin;
    private string? _warning;
    private long _lastRemaining;
    private string? _lastEndsReason;
    private string? _lastMode;
    private static readonly TimeSpan CodeFailureWindow = TimeSpan.FromMinutes(10);
    private ulong _lastAwake; // время без учёта сна на прошлом тике
    private const int MaxCodeFailures = 5;

    // Сколько секунд бодрствования прошло с прошлой проверки. Эти часы не идут во сне,
    // поэтому штатный тик — ~1 c, а если служба стояла при включённом ПК — столько, сколько она стояла.
    // Если в это время шла игра, разница засчитывается как она — иначе остановка службы превращалась бы в бесплатное время.
    [DllImport("kernel32.dll")]
    private static extern bool QueryUnbiasedInterruptTime(out ulong time);

    private long AwakeGapSec()
    {
        if (!OperatingSystem.IsWindows() || !QueryUnbiasedInterruptTime(out var now)) return 0;
        var prev = _lastAwake;
        _lastAwake = now;
        // QueryUnbiasedInterruptTime counts in 100-ns units, so dividing by 10,000,000 gives whole
        // seconds; e.g. a difference of 450,000,000 is 45 s. The first call and a backwards step
        // both give 0, so the first tick after start never counts a gap.
        return prev != 0 && now >= prev ? (long)((now - prev) / 10_000_000UL) : 0;
    }

    public AgentStatus Status => _status;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        Startup();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await WaitAsync(timer, ct))
        {
            // A failure on one tick is logged and the loop carries on, so one bad second never
            // stops enforcement.
            try { lock (_lock) Tick(); }
            catch (Exception e) when (e is not ExecutionEngineException)
            {
                log.LogError(e, "Ошибка в цикле контроля");
            }
        }
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        await base.StopAsync(ct);
        // Running=false is written only on an orderly stop; Startup reads it to detect a crash.
        store.Update(s => s.Running = false, saveNow: true);
        log.LogInformation("Служба остановлена, состояние сохранено");
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    // --- вычисленные раз в секунду (все под _lock) ---

    private void Startup()
    {
        var (wasRunning, offset, hadToken) = store.Read(s => (s.Running, s.Policy?.UtcOffsetSec, s.DeviceTokenProtected is not null));
        if (offset is { } saved) clock.SetKnownOffset(saved);
        // Running is still true only when the last run ended without StopAsync. It is reported
        // only for paired devices, and Running is set to true again right after so the next crash
        // is caught too.
        if (wasRunning && hadToken) Security(SecurityMessage.AgentKilled, "Прошлый запуск службы завершился аварийно (служба была остановлена или ПК выключен без завершения работы)");
        store.Update(s => s.Running = true);
        log.LogInformation("Контроль запущен. Файл состояния: {Path}", store.Path);
    }

    /// <summary>Одна секунда контроля: считает, решает, закрывает Roblox, обновляет статус.</summary>
    private void Tick()
    {
        _tick++;
        var now = LocalTime.TruncateToSecond(clock.LocalNow);

        var today = LocalTime.DateText(now);
        if (_today != today)
        {
            if (_today is not null) log.LogInformation("Новые сутки {Date}: счётчик времени обнулён", today);
            _today = today;
            _warnedMin = null;
            // Старые дни из счётчика нужны только для журнала — выкидываем, чтобы не копились.
            store.Update(s =>
            {
                // Dates are compared as ordinal text, which works only because DateText gives a
                // fixed-width, year-first form. Usage is kept for 30 days; local bonuses only for
                // today and yesterday.
                foreach (var d in s.UsedSec.Keys.Where(d => string.CompareOrdinal(d, LocalTime.DateText(now.AddDays(-30))) < 0).ToList()) s.UsedSec.Remove(d);
                foreach (var d in s.LocalBonusMin.Keys.Where(d => string.CompareOrdinal(d, LocalTime.DateText(now.AddDays(-2))) < 0).ToList()) s.LocalBonusMin.Remove(d);
            }, saveNow: false);
        }

        // Локальные распоряжения истекают сами — выметаем, чтобы не копились и действовали как надо.
        if (_tick % 60 == 0)
        {
            // Runs about once a minute. Grants with an unparseable Until are kept, because
            // TryParse fails before the time comparison.
            store.Update(s => s.LocalGrants.RemoveAll(g => LocalTime.TryParse(g.Until, out var until) && until <= now),
                saveNow: false);
        }

        var procs = detector.Current;
        var playingNow = procs.Any(p => !p.Auxiliary);

        var awake = AwakeGapSec();
        var (mode, policy, own, grants, localBonus) = store.Read(s => (
            s.DeviceTokenProtected is null ? AgentStatus.ModeNotPaired : s.Revoked ? AgentStatus.ModeRevoked : AgentStatus.ModeActive,
            s.Policy, s.UsedSec.GetValueOrDefault(today), s.LocalGrants.ToList(), s.LocalBonusMin.GetValueOrDefault(today)));
        // Своё время — из локального счётчика, время других устройств — из последней политики.
        var others = Others(policy, today);
        var used = own + others;

        if (mode != _lastMode)
        {
            log.LogInformation("Режим: {Mode} — {Text}", mode, AgentStatus.TextFor(mode, Decision.Reasons.Ok));
            if (mode == AgentStatus.ModeRevoked) ui.Publish(new { type = "revoked", text = "Таймыч отключён родителем. Ограничений больше нет." });
            _lastMode = mode;
        }
        // When the device is unpaired or revoked the network is unblocked and time is neither
        // counted nor enforced. _playing is still updated so that, once active again, a gap is
        // only charged if play was seen before it.
        if (mode != AgentStatus.ModeActive)
        {
            SetNetwork(false);
            _playing = playingNow;
            Publish(mode, new(true, Decision.Reasons.Ok, null, null, null, 0), policy, used, playingNow, now);
            return;
        }

        // Если служба стояла при включённом ПК, а игра шла и до, и после, это время засчитываем сразу.
        if (awake > 20 && _playing && playingNow)
        {
            // The gap already includes the normal one-second tick, which the own++ below adds, so
            // only awake - 1 is added here; a 45 s gap adds 44 s now and 1 s later.
            own += awake - 1;
            used += awake - 1;
            store.Update(s => s.UsedSec[today] = own);
            log.LogWarning("Служба не работала {Gap} с при включённом ПК, шла игра — время засчитано", awake);
            // A marker file next to the state file suppresses only the parent report; the time is
            // still counted.
            if (!File.Exists(Path.Combine(Path.GetDirectoryName(store.Path)!, "tamper-suspended.json")))
                Security(SecurityMessage.AgentSuspended, $"Таймыч не работал {AgentStatus.Minutes(Math.Max(1, awake / 60))} при включённом компьютере — время засчитано как игра");
        }

        var decision = Evaluate(now, today, policy, used, grants, localBonus);

        // Any detected process, auxiliary ones included, is closed when play is denied. Only
        // non-auxiliary processes count as play.
        if (procs.Count > 0 && !decision.Allowed)
        {
            Kill(procs, decision);
            playingNow = false;
        }
        else if (playingNow)
        {
            own++;
            used++;
            store.Update(s => s.UsedSec[today] = own, saveNow: false);
        }

        // _playing changes only here and in the inactive branch, so each start or stop sends usage
        // exactly once.
        if (playingNow != _playing)
        {
            _playing = playingNow;
            log.LogInformation(playingNow ? "Игра началась (сыграно сегодня {Used} с)" : "Игра закончилась (сыграно сегодня {Used} с)", used);
            outbox.Send(Usage(today, own, others, playingNow)); // начало/конец игры — сразу, чтобы родитель видел активность
        }
        else if (playingNow && _tick % UsageEverySec == 0)
        {
            outbox.Send(Usage(today, own, others, playingNow));
        }

        Warn(decision, playingNow, policy?.WarnMinutes ?? [10, 5, 1]);
        SetNetwork(!decision.Allowed);

        if (clock.CheckDrift(out var drift))
            Security(SecurityMessage.ClockChanged, $"Системные часы расходятся с расчётными на {Math.Round(drift.TotalMinutes)} мин");

        Publish(mode, decision, policy, used, playingNow, now);
        if (_tick % SaveEverySec == 0) store.SaveIfDirty();
    }

    /// <summary>Решение с учётом бонуса родителя и локальных распоряжений — то, что видит и ребёнок, и родитель.</summary>
    private static Decision Evaluate(DateTime now, string today, PolicyMessage? policy, long used, List<Override> grants, int localBonus)
    {
        var bonus = (policy?.Day.Date == today ? policy.Day.BonusMin : 0) + localBonus;
        var all = (policy?.Overrides ?? []).Concat(grants).ToList();
        return PolicyEngine.Evaluate(now, policy?.Rules ?? new(), all, used, bonus);
    }

    private void Publish(string mode, Decision d, PolicyMessage? policy, long used, bool playing, DateTime now)
    {
        _status = new AgentStatus
        {
            Mode = mode, Allowed = d.Allowed, Reason = d.Reason, ReasonText = AgentStatus.TextFor(mode, d.Reason),
            RemainingSec = d.RemainingSec, EndsAt = LocalTime.ToText(d.EndsAt), EndsReason = d.EndsReason,
            NextAllowedAt = LocalTime.ToText(d.NextAllowedAt), ChildName = policy?.ChildName, Warning = _warning,
            Playing = playing, UsedSec = used, Connected = outbox.Connected, LocalTime = LocalTime.ToText(now),
            Tasks = policy?.Tasks ?? [], Game = policy?.Game,
            RequestsLeft = policy?.Day.Date == LocalTime.DateText(now) ? policy.Day.RequestsLeft : null,
        };
        ui.PublishStatus(_status);
    }

    // --- предупреждения ---

    private void Warn(Decision d, bool playing, int[] warnMinutes)
    {
        // Запрет, переход на распоряжение или на лимит иного источника, а также прибавка времени сбрасывают
        // предупреждение — иначе «Осталось 5 минут» молча продолжило бы жить поверх нового, более щедрого распоряжения.
        if (!d.Allowed || d.EndsReason != _lastEndsReason || d.RemainingSec > _lastRemaining + 60)
        {
            _warnedMin = null;
            _warning = null;
        }
        // While play is denied this is stored as null, so the first allowed tick always counts as
        // a change and starts warnings from scratch.
        _lastEndsReason = d.Allowed ? d.EndsReason : null;
        _lastRemaining = d.RemainingSec;

        if (!d.Allowed || !playing) return;
        // Only thresholds below the last one shown qualify, so each threshold fires at most once
        // per window. If several are crossed at once, e.g. 4 min left with [10, 5, 1], a single
        // warning is shown and _warnedMin becomes 5.
        var due = warnMinutes.Where(w => w > 0 && d.RemainingSec <= w * 60L && w < (_warnedMin ?? int.MaxValue)).ToList();
        if (due.Count == 0) return;
        _warnedMin = due.Min();
        // The minutes are rounded up, so 61 s shows as 2 minutes and anything under 60 s shows as
        // 1.
        var mins = Math.Max(1, (d.RemainingSec + 59) / 60);
        _warning = $"Осталось {AgentStatus.Minutes(mins)}";
        var endsAt = LocalTime.ToText(d.EndsAt);
        log.LogInformation("Предупреждение: {Text} (конец в {EndsAt})", _warning, endsAt);
        ui.Publish(new { type = "warning", minutes = _warnedMin, remainingSec = d.RemainingSec, endsAt, message = _warning });
    }

    // --- блокировка ---

    private void Kill(IReadOnlyList<RobloxProcess> procs, Decision d)
    {
        var killed = 0;
        foreach (var p in procs)
        {
            try
            {
                using var proc = System.Diagnostics.Process.GetProcessById(p.Pid);
                // A PID from an earlier scan may now belong to another program, so the process is
                // killed only if its name still matches.
                if (!string.Equals(proc.ProcessName + ".exe", p.Name, StringComparison.OrdinalIgnoreCase)) continue; // PID переиспользован
                proc.Kill(entireProcessTree: true);
                killed++;
                log.LogWarning("Roblox закрыт: {Name} (PID {Pid}) — {Reason}", p.Name, p.Pid, AgentStatus.TextFor(AgentStatus.ModeActive, d.Reason));
            }
            catch (ArgumentException) { } // уже завершился
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception e) { log.LogWarning("Не удалось закрыть {Name} (PID {Pid}): {Error}", p.Name, p.Pid, e.Message); }
        }
        // A rescan is asked for even when nothing was killed, so the next tick sees the processes
        // that are really left.
        detector.RequestRescan();
        if (killed > 0) ui.Publish(new { type = "blocked", reason = d.Reason, reasonText = AgentStatus.TextFor(AgentStatus.ModeActive, d.Reason), nextAllowedAt = LocalTime.ToText(d.NextAllowedAt) });
    }

    private void SetNetwork(bool blocked)
    {
        // Calls go to the blocker only when the state changes. The first call always goes through,
        // because the start value is null.
        if (_networkBlocked == blocked) return;
        _networkBlocked = blocked;
        network.SetBlocked(blocked);
    }

    /// <summary>Событие для родителя — дошедшее и недошедшее, поэтому идёт в постоянную очередь.</summary>
    public void ReportSecurity(string kind, string details) => Security(kind, details);

    private void Security(string kind, string details)
    {
        log.LogWarning("Событие безопасности {Kind}: {Details}", kind, details);
        outbox.SendDurable(new SecurityMessage { Kind = kind, Details = details, At = LocalTime.UtcText(clock.UtcNow) });
    }

    private static UsageMessage Usage(string date, long own, long others, bool playing) =>
        new() { Date = date, UsedSec = own + others, OwnSec = own, Playing = playing };

    /// <summary>Сколько по этим суткам насчитал сервер другими устройствами — из последней политики.</summary>
    private static long Others(PolicyMessage? p, string today) =>
        p is not null && p.Day.Date == today && p.Day.OwnSec is not null ? Math.Max(0, p.Day.OthersSec) : 0;

    // --- команды родителя, код, просьба и задание ---

    /// <summary>Новые правила от родителя — применяются сразу, не дожидаясь следующего опроса.</summary>
    public void ApplyPolicy(PolicyMessage p)
    {
        // The clock is synced before the lock is taken, so the policy's date is worked out from
        // the corrected time.
        if (LocalTime.TryParseUtc(p.ServerTime, out var serverUtc)) clock.Sync(serverUtc, p.UtcOffsetSec);
        lock (_lock)
        {
            var today = LocalTime.DateText(clock.LocalNow);
            store.Update(s =>
            {
                s.Policy = p;
                // Больше из политики время не считается — Tick берёт его из своего счётчика. Здесь оно
                // только поднимает счётчик, если сервер насчитал этому устройству больше.
                if (p.Day.Date == today) s.UsedSec[today] = Math.Max(s.UsedSec.GetValueOrDefault(today), p.Day.OwnSec ?? p.Day.UsedSec);
            });
        }
        log.LogInformation("Получены правила v{Version}: распоряжений {Count}, бонус {Bonus} мин, сыграно на сервере {Used} с (на других устройствах {Others} с)",
            p.Version, p.Overrides.Count, p.Day.BonusMin, p.Day.UsedSec, p.Day.OthersSec);
    }

    public UsageMessage CurrentUsage()
    {
        var today = LocalTime.DateText(clock.LocalNow);
        var (own, policy) = store.Read(s => (s.UsedSec.GetValueOrDefault(today), s.Policy));
        return Usage(today, own, Others(policy, today), _playing);
    }

    /// <summary>
    /// Офлайн-код: проверяется по секрету из последней политики и, если подошёл, даёт минуты: к лимиту
    /// дня, если играть можно или лимит исчерпан, иначе — распоряжение на эти минуты от текущего момента.
    /// </summary>
    public (bool Ok, int Minutes, string Message) TryOfflineCode(string code)
    {
        lock (_lock) // счётчик кодов и локальные распоряжения — под общей блокировкой
        {
            // Секрет — из последней политики, счётчик — наибольший из своего и известного серверу.
            var (secret, lastUsed) = store.Read(s => (s.Policy?.OfflineSecret, Math.Max(s.LastOfflineCounter, s.Policy?.OfflineUsedMax ?? 0)));
            // Отвязан — секретом больше не пользуемся, даже если он остался в файле.
            var secretBytes = store.Read(s => s.Revoked) ? null
                : secret is not null ? Convert.FromBase64String(secret) : store.OfflineSecret;
            if (secretBytes is null) return (false, 0, "Таймыч не подключён к родителю — код не нужен");

            var now = LocalTime.TruncateToSecond(clock.LocalNow);
            while (_codeFailures.Count > 0 && now - _codeFailures.Peek() > CodeFailureWindow) _codeFailures.Dequeue();
            if (_codeFailures.Count >= MaxCodeFailures) return (false, 0, "Слишком много неверных попыток. Попробуйте через 10 минут");

            // Only wrong codes count toward the lockout.
            if (OfflineCodes.Find(secretBytes, code, lastUsed, OfflineCodes.Window) is not { } found) { _codeFailures.Enqueue(now); return (false, 0, "Неверный или уже использованный код"); }

            var today = LocalTime.DateText(now);
            var (policy, own, grants, localBonus) = store.Read(s => (s.Policy, s.UsedSec.GetValueOrDefault(today), s.LocalGrants.ToList(), s.LocalBonusMin.GetValueOrDefault(today)));
            // Если играть можно или исчерпан лимит дня — минуты идут к лимиту. Когда время уже перевалило
            // за лимит (например, другими устройствами), добираем разницу, чтобы код дал ровно свои минуты.
            var offlineUsed = own + Others(policy, today);
            var decision = Evaluate(now, today, policy, offlineUsed, grants, localBonus);
            if (decision.Allowed || decision.Reason == Decision.Reasons.LimitReached)
            {
                var add = found.Minutes;
                if (decision.Reason == Decision.Reasons.LimitReached)
                {
                    var rules = policy?.Rules ?? new Rules();
                    var bonus = policy?.Day.Date == today ? policy.Day.BonusMin : 0;
                    // Minutes over the limit already spent are turned into extra bonus. For
                    // example, a 60 min limit with 5 bonus minutes and 4,200 s used gives over =
                    // 300 s, so a 10-minute code adds 15 minutes and leaves exactly 10 to play.
                    var over = offlineUsed - (rules.LimitFor(now) + bonus + localBonus) * 60L;
                    // Rounding up to whole minutes means the child may get up to 59 s more than
                    // the code's minutes, never less.
                    if (over > 0) add += (int)((over + 59) / 60); // добрать ровно до лимита
                }
                store.Update(s =>
                {
                    s.LocalBonusMin[today] = s.LocalBonusMin.GetValueOrDefault(today) + add;
                    s.LastOfflineCounter = found.Counter;
                });
                outbox.SendDurable(new OfflineCodeUsedMessage { Counter = found.Counter, Minutes = found.Minutes });
                log.LogInformation("Принят код без интернета №{Counter}: +{Minutes} мин к лимиту дня", found.Counter, found.Minutes);
                return (true, found.Minutes, $"Код принят: +{AgentStatus.Minutes(found.Minutes)} к времени на сегодня");
            }

            // When play is blocked for some other reason than the limit, the code becomes a grant
            // that starts now and runs for its minutes.
            var until = now.AddMinutes(found.Minutes);
            store.Update(s =>
            {
                s.LocalGrants.Add(Override.NewGrant(until));
                s.LastOfflineCounter = found.Counter;
            });
            outbox.SendDurable(new OfflineCodeUsedMessage { Counter = found.Counter, Minutes = found.Minutes });
            log.LogInformation("Принят код без интернета №{Counter}: +{Minutes} мин до {Until}", found.Counter, found.Minutes, LocalTime.ToText(until));
            return (true, found.Minutes, $"Код принят: можно играть {AgentStatus.Minutes(found.Minutes)}, до {until:HH:mm}");
        }
    }

    public (bool Ok, string Message) SendTaskDone(string taskId)
    {
        var (linked, policy) = store.Read(s => (s.DeviceTokenProtected is not null && !s.Revoked, s.Policy));
        if (!linked) return (false, "Таймыч не подключён к родителю");
        var task = policy?.Tasks.FirstOrDefault(t => t.Id == taskId);
        if (task is null) return (false, "Такого задания нет");
        // Tasks already approved or waiting for review can't be sent again; any other status may
        // be sent.
        if (task.Status is "approved") return (false, "Это задание сегодня уже засчитано");
        if (task.Status is "pending") return (false, "Родитель ещё не ответил — подожди немного");

        outbox.SendDurable(new TaskDoneMessage { TaskId = taskId });
        // Локально показываем «на проверке» сразу, не дожидаясь следующего опроса политики.
        store.Update(s =>
        {
            if (s.Policy is null) return;
            // The record is copied with a changed Tasks list instead of being edited in place.
            s.Policy = s.Policy with { Tasks = [.. s.Policy.Tasks.Select(t => t.Id == taskId ? t with { Status = "pending" } : t)] };
        });
        log.LogInformation("Ребёнок отметил задание {Id}: {Title}", taskId, task.Title);
        return (true, outbox.Connected ? "Отправлено! Родитель проверит и засчитает" : "Нет связи — отметка уйдёт родителю, когда появится интернет");
    }

    /// <summary>
    /// Просьба о доп. времени: уходит родителю через постоянную очередь, решает он.
    /// </summary>
    public (bool Ok, string? LocalId, string Message) SendRequest(string? reason)
    {
        var (linked, policy) = store.Read(s => (s.DeviceTokenProtected is not null && !s.Revoked, s.Policy));
        if (!linked) return (false, null, "Таймыч не подключён к родителю");

        // Дневной лимит просьб — из последней политики; на сервере лимит — главный.
        var today = LocalTime.DateText(clock.LocalNow);
        // A missing or stale figure for remaining requests does not block the request; the server
        // makes the final check.
        if (policy?.Day.Date == today && policy.Day.RequestsLeft is { } left && left <= 0)
            return (false, null, "Просьбы на сегодня закончились");

        // Отправляем причину ровно такой, какой она ушла бы на сервер, чтобы показанный ребёнку текст
        // совпадал с тем, что увидит родитель.
        var text = (reason ?? "").Trim();
        // The text is trimmed first, then cut to 200 characters, so what is logged and returned
        // matches what is sent.
        if (text.Length > 200) text = text[..200];
        var local = Guid.NewGuid().ToString();
        outbox.SendDurable(new RequestMessage { LocalId = local, Reason = text });
        log.LogInformation("Просьба ребёнка {Id}: {Reason}", local, text);
        return (true, local, outbox.Connected ? "Просьба отправлена родителю" : "Нет связи — просьба уйдёт родителю, когда появится интернет");
    }
}
