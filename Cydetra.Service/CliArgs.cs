/*
 * Turns the command-line words into an immutable CliArgs record. Parse reads the arguments once,
 * left to right. Command words and flags may come in any order, and --server, --state and --code
 * each take the next token as their value. Problems are stored in Error instead of being thrown,
 * so the caller decides what to print and how to exit.
 */
namespace Cydetra.Service;

/// <summary>Разбор аргументов командной строки: pair, status, uninstall-verify, run, watchdog.</summary>
public sealed record CliArgs(string? Command, string? Server, string? State,
    bool Console, string? Error, bool Json = false, string? Code = null)
{
    public const string Usage = """
        Таймыч — служба контроля времени Roblox.

        Использование:
          Cydetra.Service.exe pair [--json] [--server <база API>] [--state <путь к state.json>]
              Подключить ПК к родителю: показывает код и ссылку на бота @CydetraBot.
              --json — построчный JSON для мастера установки.
          Cydetra.Service.exe status [--state <путь>]
              Подключён ли ПК (JSON). Код выхода 0 — подключён, 1 — нет.
          Cydetra.Service.exe uninstall-verify --code <код> [--state <путь>]
              Проверить код удаления у сервера (без сети — по сохранённым правилам).
              Код выхода 0 — удалять можно, 3 — неверный код.
          Cydetra.Service.exe run --console [--server <база API>] [--state <путь к state.json>]
              Запустить в консоли с журналом (без установки службы).
          Cydetra.Service.exe watchdog [--state <путь>]
              Сторож службы (запускается Планировщиком заданий раз в минуту от имени SYSTEM).
          Cydetra.Service.exe
              Запуск как служба Windows (используется sc.exe).
        """;

    public static CliArgs Parse(string[] args)
    {
        string? command = null, server = null, state = null, code = null, error = null;
        var console = false;
        var json = false;

        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            switch (a)
            {
                // The guard means only the first command word counts. In "pair run", "run" fails
                // the guard, falls to default and becomes an unknown-parameter error.
                case "pair" or "run" or "status" or "uninstall-verify" or "watchdog" or "help" when command is null:
                    command = a;
                    break;
                // The help flags set the command to "help" even if a command word came first.
                case "--help" or "-h" or "/?":
                    command = "help";
                    break;
                case "--console":
                    console = true;
                    break;
                case "--json":
                    json = true;
                    break;
                // If --server is the last token, the guard fails and the flag is reported as
                // unknown. Otherwise ++i consumes its value so the loop does not parse it again.
                case "--server" when i + 1 < args.Length:
                    server = args[++i];
                    break;
                case "--state" when i + 1 < args.Length:
                    state = args[++i];
                    break;
                case "--code" when i + 1 < args.Length:
                    code = args[++i];
                    break;
                default:
                    // ??= keeps only the first unknown token's message. Parsing still continues
                    // past it.
                    error ??= "Неизвестный параметр: " + a;
                    break;
            }
        }

        // Example: args ["uninstall-verify"] leave code null, which produces this error. A parse
        // error found earlier takes precedence over it.
        if (command == "uninstall-verify" && string.IsNullOrWhiteSpace(code) && error is null)
            error = "Для uninstall-verify нужен --code";

        // Command stays null when no command word was given.
        return new CliArgs(command, server, state, console, error, json, code);
    }
}
