using System.Diagnostics;

namespace Cydetra.Core;

/// <summary>
/// ДОВЕРЕННОЕ время устройства: каноничное — UTC с сервера.
/// Синхронизация при дыхании/pairing/status; между ними — монотонные часы (Stopwatch) с момента
/// последней синхронизации. Без синка — системные часы.
/// Расхождение более 5 минут — clock_drift_suspected. Локальное время нужно только для
/// складывания дневных бюджетов — для этого берётся смещение сервера.
/// </summary>
public sealed class TrustedClock {
    private readonly Func<TimeSpan> _monotonic;
    private readonly Func<DateTime> _systemUtc;
    private readonly Func<DateTime> _systemLocal;
    /// <summary>Все публичные члены под блокировкой: синк и чтение идут из разных потоков.</summary>
    private readonly object _lock = new();

    private DateTime _serverUtc;
    private TimeSpan _monoAtSync;
    private bool _synced;
    private int? _utcOffsetSec;
    private bool _driftReported;

    /// <summary>
    /// Stopwatch.GetElapsedTime(0) is time since the stopwatch origin, unaffected by changes to the
    /// system clock.
    /// </summary>
    public TrustedClock() : this(
        () => Stopwatch.GetElapsedTime(0),
        () => DateTime.UtcNow,
        () => DateTime.Now) { }

    public TrustedClock(Func<TimeSpan> monotonic, Func<DateTime> systemUtc, Func<DateTime> systemLocal) {
        _monotonic = monotonic;
        _systemUtc = systemUtc;
        _systemLocal = systemLocal;
    }

    /// <summary>Был ли синк с сервера (monotonic-время отсчитывается только от него).</summary>
    public bool IsSynced { get { lock (_lock) return _synced; } }
    // Смещение от сервера (Sync) или первое известное (SetKnownOffset); null — неизвестно.
    public int? UtcOffsetSec { get { lock (_lock) return _utcOffsetSec; } }

    /// <summary>
    /// Trusted time is reckoned as serverUtc plus monotonic time elapsed since this call, so later
    /// changes to the system clock do not move it.
    /// </summary>
    public void Sync(DateTime serverUtc, int? utcOffsetSec) {
        lock (_lock) {
            _serverUtc = DateTime.SpecifyKind(serverUtc, DateTimeKind.Utc);
            _monoAtSync = _monotonic();
            _synced = true;
            // A null offset keeps the previous one instead of clearing it.
            if (utcOffsetSec.HasValue) _utcOffsetSec = utcOffsetSec.Value;
        }
    }

    /// <summary>Задаёт смещение, только если оно ещё неизвестно.</summary>
    public void SetKnownOffset(int utcOffsetSec) {
        lock (_lock) _utcOffsetSec ??= utcOffsetSec;
    }

    /// <summary>Канон: UTC.</summary>
    public DateTime UtcNow { get { lock (_lock) return _synced
        ? _serverUtc + (_monotonic() - _monoAtSync)
        : DateTime.SpecifyKind(_systemUtc(), DateTimeKind.Utc); } }

    /// <summary>"Как на часах": для дневных бюджетов. Fallback: системное локальное время.</summary>
    public DateTime LocalNow { get { lock (_lock) {
        // With a known offset, local time follows trusted UTC, or system UTC before any sync; e.g.
        // 21:00 UTC with offset 10800 gives 00:00 the next day.
        if (_utcOffsetSec is { } off)
            return DateTime.SpecifyKind((_synced ? _serverUtc + (_monotonic() - _monoAtSync) : _systemUtc()).AddSeconds(off), DateTimeKind.Unspecified);
        return DateTime.SpecifyKind(_systemLocal(), DateTimeKind.Unspecified);
    } } }

    /// <summary>Расхождение системных часов и доверенного (системные минус доверенные). 0 без синка.</summary>
    public TimeSpan Drift { get { lock (_lock) return _synced ? _systemUtc() - (_serverUtc + (_monotonic() - _monoAtSync)) : TimeSpan.Zero; } }

    /// <summary>
    /// Расхождение > 5 минут → одно событие clock_drift_suspected.
    /// Повтор подавляется до возврата в пределы порога; возврат внутрь порога взводит флаг снова.
    /// </summary>
    public bool CheckDrift(out TimeSpan drift) {
        // Drift is read under its own lock; the flag is then updated under a second lock, so the
        // two steps are not one atomic action.
        drift = Drift;
        var exceeds = drift.Duration() > DriftThreshold;
        lock (_lock) {
            // Reports only on the transition into excess, so one long drift gives one event.
            if (exceeds && !_driftReported) { _driftReported = true; return true; }
            if (!exceeds) _driftReported = false;
            return false;
        }
    }

    public static readonly TimeSpan DriftThreshold = TimeSpan.FromMinutes(5);
}
