/*
 * Starts the tray UI in one of four modes chosen from command-line flags, matched without regard
 * to case: an elevated pairing window, an uninstall-guard window whose exit code is read by the
 * process that launched it, a scripted demo, or the normal client. In the normal mode a
 * per-session mutex allows a single instance, the tray and a Presenter are created, and named-pipe
 * events are posted onto the dispatcher before they reach the Presenter. The Demo class feeds the
 * same Presenter hand-built JSON messages, either cycling through screens on a timer or showing
 * one screen by name. OnExit disposes whatever pipe, tray and mutex startup created.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Cydetra.Ui.Setup;

namespace Cydetra.Ui;

public partial class App : Application
{
    /// <summary>
    /// Held for the life of the process so that a second normal launch in the same session finds
    /// the mutex already created and quits. It stays null in demo, setup and uninstall modes.
    /// </summary>
    private Mutex? _single;
    private Tray? _tray;
    private PipeClient? _pipe;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The lowercased copy is used only to match flags. Values are read from e.Args so paths
        // and server names keep their case, and both arrays have the same length, so indexes line
        // up.
        var args = e.Args.Select(a => a.ToLowerInvariant()).ToArray();

        string? Next(string name)
        {
            // Returns the argument after the named flag, or null when the flag is absent or is the
            // last argument; for example, a trailing --server yields null.
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < e.Args.Length ? e.Args[i + 1] : null;
        }

        // Окно привязки с правами администратора: UI перезапускает себя с этим флагом.
        if (args.Contains("--setup"))
        {
            // The service exe falls back to the default path when it is not given, while server,
            // state and demo page stay null if absent.
            var window = new SetupWindow(new SetupOptions(
                Next("--service-exe") ?? SetupWindow.DefaultServiceExe(),
                Next("--server"),
                Next("--state"), Next("--setup-demo")));
            // Exit code 0 means pairing completed, and 1 means the window closed unpaired.
            window.Closed += (_, _) => Shutdown(window.Paired ? 0 : 1);
            window.Show();
            return;
        }

        // Защита от снятия: окно с кодом выхода, по которому Служба понимает,
        // разрешено ли снятие Таймыча. В демо (--setup-demo) окно покажется
        // и без связи с сервером, чтобы его можно было посмотреть.
        if (args.Contains("--uninstall"))
        {
            var options = new SetupOptions(
                Next("--service-exe") ?? SetupWindow.DefaultServiceExe(),
                Next("--server"), Next("--state"), Next("--setup-demo"));
            // Outside the demo, an unpaired machine has nothing to guard, so the process exits at
            // once with 0, the same code as an allowed removal.
            if (options.DemoPage is null && !UninstallWindow.IsPaired(options))
            {
                Shutdown(0);
                return;
            }

            var window = new UninstallWindow(options);
            // Exit code 3 reports that removal was refused.
            window.Closed += (_, _) => Shutdown(window.Allowed ? 0 : 3);
            window.Show();
            return;
        }

        int demoAt = Array.IndexOf(args, "--demo");
        bool demo = demoAt >= 0;
        if (!demo)
        {
            // Initial ownership plus the session id in a Local\ name limits the check to one
            // instance per logon session; first is false when another process already created this
            // mutex.
            _single = new Mutex(true, $@"Local\Cydetra.Ui.{System.Diagnostics.Process.GetCurrentProcess().SessionId}",
                out bool first);
            if (!first)
            {
                Shutdown();
                return;
            }
        }

        // В демо выход из трея разрешён.
        _tray = new Tray(demo || args.Contains("--allow-exit"));
        _tray.ExitRequested += () => Shutdown();
        // Relaunches this executable elevated with --setup. The Win32Exception catch swallows a
        // failed start, such as a declined elevation prompt, and leaves the tray running.
        _tray.PairRequested += () =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    Environment.ProcessPath!, "--setup")
                { UseShellExecute = true, Verb = "runas" });
            }
            catch (System.ComponentModel.Win32Exception) { }
        };

        if (demo)
        {
            // The send function is a stub that always completes with true, so the demo needs no
            // pipe.
            var p = new Presenter(_ => Task.FromResult(true), _tray);
            // The screen name comes from the lowercased arguments and defaults to all when --demo
            // is the last argument.
            string screen = demoAt + 1 < args.Length ? args[demoAt + 1] : "all";
            Demo.Run(p, screen);
            return;
        }

        _pipe = new PipeClient("cydetra-ui");
        var presenter = new Presenter(_pipe.SendAsync, _tray);
        // Pipe events are posted through the dispatcher so that the Presenter handles them on the
        // UI thread.
        _pipe.Message += m => Dispatcher.BeginInvoke(() => presenter.Handle(m));
        _pipe.ConnectionChanged += c => Dispatcher.BeginInvoke(() => presenter.OnPipeConnection(c));
        // Sets the disconnected state before Start, so the Presenter shows it until the pipe
        // reports a connection.
        presenter.OnPipeConnection(false);
        _pipe.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each field may be null depending on which startup path ran, which is why every call is
        // null-conditional.
        _pipe?.Dispose();
        _tray?.Dispose();
        _single?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>
/// Демо экранов без ввода: `all` каждые 4 секунды показывает следующий экран по кругу,
/// имя конкретного экрана показывает только его.
/// Код 735298 существует только тут, на сервере он недостижим.
/// </summary>
internal static class Demo
{
    public const string Now = "2026-10-07T17:48:00";

    public static void Run(Presenter p, string screen)
    {
        // Canned replies by kind: task and request always succeed, and any other kind succeeds
        // only for the demo code.
        p.DemoReply = (kind, value) => kind switch
        {
            "task" => (true, "Отправлено! Родитель проверит и засчитает"),
            "request" => (true, "Просьба отправлена родителю"),
            _ when value == "735298" => (true, "Код принят: +30 минут к времени на сегодня"),
            _ => (false, "Неверный или уже использованный код"),
        };

        if (screen == "all")
        {
            int i = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // i is shared by the first call and every tick, and the modulo wraps it, so with 16
            // screens the 17th display shows Screens[0] again.
            timer.Tick += (_, _) => Show(p, Screens[i++ % Screens.Length]);
            timer.Start();
            // Shows the first screen right away, because the first tick fires only after 4
            // seconds.
            Show(p, Screens[i++ % Screens.Length]);
            return;
        }

        Show(p, screen);
    }

    /// <summary>
    /// Serializes an anonymous object into a JsonElement with its property names unchanged, so demo
    /// messages reach Handle in the same parsed-JSON form as pipe messages.
    /// </summary>
    static System.Text.Json.JsonElement J(object o) =>
        System.Text.Json.JsonSerializer.SerializeToElement(o);

    /// <summary>
    /// Builds a state message in which only remaining time, allowance, playing flag, reason and
    /// next allowed time vary; everything else is fixed sample data.
    /// </summary>
    static object State(long remaining, bool allowed = true, bool playing = true,
        string reason = "ok", string? next = null) => new
        {
            type = "state",
            mode = "active",
            allowed,
            reason,
            remaining_sec = remaining,
            next_allowed_at = next,
            child_name = "Лев",
            playing,
            warnDefault = 2700,
            demoCode = true,
            local_time = Now,
            tasks = new object[]
            {
                new { id = "t1", title = "Сделать уроки", emoji = "📚", reward_min = 20, reward_stars = 2, repeat = "daily", status = "open" },
                new { id = "t2", title = "Убрать комнату", emoji = "🧹", reward_min = 15, reward_stars = 2, repeat = "daily", status = "pending" },
                new { id = "t3", title = "Тренировка", emoji = "🏃", reward_min = 15, reward_stars = 2, repeat = "daily", status = "approved" },
                new { id = "t4", title = "Почитать 20 минут", emoji = "📖", reward_min = 10, reward_stars = 1, repeat = "daily", status = "open" },
            },
            game = new { stars = 42, level = "Знаток", level_emoji = "🎓", toNext = 4 },
        };

    /// <summary>Обратный отсчёт warn1; следующий экран его останавливает.</summary>
    static DispatcherTimer? _countdown;

    public static void Show(Presenter p, string s)
    {
        _countdown?.Stop();
        // An unknown screen name matches no case, so only the countdown stop above takes effect.
        switch (s)
        {
            case "timer":
                p.Handle(J(State(780)));
                break;
            case "warn10":
                p.Handle(J(State(600)));
                p.Handle(J(new { type = "warning", minutes = 10, remaining_sec = 600, text = "Осталось 10 минут" }));
                break;
            case "warn5":
                p.Handle(J(State(300)));
                p.Handle(J(new { type = "warning", minutes = 5, remaining_sec = 300, text = "Осталось 5 минут" }));
                break;
            case "warn1":
                p.Handle(J(State(60)));
                p.Handle(J(new { type = "warning", minutes = 1, remaining_sec = 60, text = "Осталось 1 минута" }));
                // Часы бегут, чтобы был виден обратный отсчёт до нуля.
                long t = 60;
                // Each tick subtracts 7 seconds, clamped at zero: 60, 53, 46 … 11, 4, 0, so the
                // timer stops itself on the ninth tick. In all mode the next screen arrives after
                // 4 seconds and stops it first.
                var live = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                live.Tick += (_, _) =>
                {
                    t = Math.Max(0, t - 7);
                    p.Handle(J(State(t)));
                    if (t == 0) live.Stop();
                };
                live.Start();
                // Stored so that the next Show call can stop it.
                _countdown = live;
                break;
            case "blocked-limit":
                // Each blocked screen sends a state with no time left, not allowed and not
                // playing, followed by the blocked message with the same reason.
                p.Handle(J(State(0, false, false, "limit_reached", "2026-10-08T16:00:00")));
                p.Handle(J(new { type = "blocked", reason = "limit_reached", next_allowed_at = "2026-10-08T16:00:00" }));
                break;
            case "blocked-stop":
                p.Handle(J(State(0, false, false, "parent_stop", "2026-10-10T10:00:00")));
                p.Handle(J(new { type = "blocked", reason = "parent_stop", next_allowed_at = "2026-10-10T10:00:00" }));
                break;
            case "blocked-early":
                p.Handle(J(State(0, false, false, "before_window", "2026-10-07T16:00:00")));
                // The state's next_allowed_at differs from the blocked message's value.
                p.Handle(J(new { type = "blocked", reason = "before_window", next_allowed_at = "2026-10-07T18:30:00" }));
                break;
            case "request":
                // The request and code screens call the Presenter directly instead of feeding it a
                // message.
                p.ShowRequest();
                break;
            case "answer-ok":
                p.Handle(J(new { type = "request_answer", status = "approved", minutes = 30, @by = "Мама" }));
                break;
            case "answer-no":
                p.Handle(J(new { type = "request_answer", status = "denied", minutes = 0, @by = "Папа" }));
                break;
            case "message":
                p.Handle(J(new { type = "message", text = "Иди ужинать, всё остывает!", from = "Мама" }));
                break;
            case "code":
                p.ShowCode();
                break;
            case "tasks":
                // Playing is set to false before the task list opens.
                p.Handle(J(State(780, playing: false)));
                p.ShowTasks();
                break;
            case "task-ok":
                p.Handle(J(new { type = "task_answer", task_id = "t1", title = "Сделать уроки", status = "approved", minutes = 20, stars = 2, @by = "Мама" }));
                break;
            case "task-no":
                p.Handle(J(new { type = "task_answer", task_id = "t1", title = "Убрать комнату", status = "rejected", minutes = 0, stars = 0, @by = "Папа" }));
                break;
            case "revoked":
                p.Handle(J(new { type = "revoked", text = "Таймыч отключён родителем. Ограничений больше нет." }));
                break;
        }
    }

    public static readonly string[] Screens =
    {
        "timer", "warn10", "warn5", "warn1",
        "blocked-limit", "blocked-stop", "blocked-early",
        "request", "answer-ok", "answer-no", "message", "code", "revoked",
        "tasks", "task-ok", "task-no",
    };
}
