/*
 * Entry point: parses the command line and either runs a one-shot console command and exits with
 * its code, or builds a host that runs the agent as a Windows service or console process. Argument
 * errors print usage to standard error and return 2. For the host, options are bound from
 * configuration and then overridden by --server and --state. A single StateStore is created from
 * the resulting path. The detector and enforcer are registered as singletons and reused as hosted
 * services, so each role has one shared instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cydetra.Service;
using Cydetra.Service.Detection;
using Cydetra.Service.Enforcement;
using Cydetra.Service.Ipc;
using Cydetra.Service.Server;
using Cydetra.Service.State;

// Output contains Cyrillic text, so the encoding is set before anything is printed.
Console.OutputEncoding = System.Text.Encoding.UTF8;
var cli = CliArgs.Parse(args);
if (cli.Error is not null)
{
    Console.Error.WriteLine(cli.Error);
    Console.Error.WriteLine("""
        Selreto — служба контроля времени Roblox.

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
        """);
    return 2;
}

// Commands without a case here, such as run and the empty default, fall through to host setup.
switch (cli.Command)
{
    case "help":
        Console.WriteLine("""
            Selreto — служба контроля времени Roblox.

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
            """);
        return 0;
    case "pair":
        // Missing --server or --state fall back to the defaults; here the state path is passed as
        // given, while the host path below makes it absolute.
        return await PairCommand.RunAsync(cli.Server ?? AgentOptions.DefaultServer, cli.State ?? AgentOptions.DefaultStatePath, cli.Json);
    case "status":
        return AdminCommands.Status(cli.State ?? AgentOptions.DefaultStatePath);
    case "watchdog":
        return Watchdog.Run(cli.State ?? AgentOptions.DefaultStatePath);
    case "uninstall-verify":
        return await AdminCommands.UninstallVerifyAsync(cli.Server, cli.State ?? AgentOptions.DefaultStatePath, cli.Code);
}

// The content root is the executable's folder rather than the working directory, which for a
// Windows service is not the install folder.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = [],                                  // не даём Host перехватить --flags
    ContentRootPath = AppContext.BaseDirectory
});

// When the service manager starts the process it runs as the service named Cydetra; from a console
// it runs as a normal process.
builder.Services.AddWindowsService(o => o.ServiceName = "Cydetra");
builder.Logging.AddSimpleConsole(o =>
{
    o.SingleLine = true;
    o.TimestampFormat = "HH:mm:ss ";
});

// Binding runs first and PostConfigure afterwards, so command-line values override the
// configuration file.
builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Cydetra"));
builder.Services.PostConfigure<AgentOptions>(o =>
{
    if (cli.Server is not null) o.ServerBase = cli.Server;
    // A relative --state path is resolved against the current directory when the options are first
    // built.
    if (cli.State is not null) o.StatePath = Path.GetFullPath(cli.State);
});

// The factory reads the final options value, so the store uses the overridden path.
builder.Services.AddSingleton<StateStore>(sp =>
    new StateStore(sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value.StatePath,
                   sp.GetRequiredService<ILogger<StateStore>>()));

builder.Services.AddSingleton<Cydetra.Core.TrustedClock>();
builder.Services.AddSingleton<SignatureVerifier>();
builder.Services.AddSingleton<RobloxDetector>();
builder.Services.AddSingleton<UiEvents>();
builder.Services.AddSingleton<Outbox>();
builder.Services.AddSingleton<INetworkBlocker, NoopNetworkBlocker>();
builder.Services.AddSingleton<Enforcer>();

// Resolving the existing singleton means the hosted service and every class that injects the
// detector or the enforcer share one instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<RobloxDetector>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<Enforcer>());
builder.Services.AddHostedService<ServerClient>();
builder.Services.AddHostedService<UiPipeServer>();
builder.Services.AddHostedService<TamperGuard>();

// Runs until the host stops; a normal shutdown exits with 0.
await builder.Build().RunAsync();
return 0;
