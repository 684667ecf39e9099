/*
 * Integration tests that start the built service as a separate dotnet process. Each test has its
 * own StubServer, temporary state file and UI pipe name, and checks what the service prints, what
 * it sends to the server inbox and what arrives over the pipe. Pairing goes through
 * StubServer.Pair or the pair command, Post pushes policy and messages, and WaitInbox waits for
 * what the device sent. The shared Service collection stops xUnit from running these tests at the
 * same time as ServiceJobTests.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cydetra.Service;
using Cydetra.Service.State;

namespace Cydetra.Tests;

/// <summary>Pairing, the uninstall check, the server link and the UI pipe, run against the server stand-in.</summary>
[Collection("Service")]
public sealed class ServerLinkTests : IDisposable
{
    private const string Service = "Cydetra.Service.dll";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server, directory and
    /// pipe.
    /// </summary>
    private readonly StubServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("cydetra-").FullName;
    /// <summary>
    /// Passed in as Cydetra__PipeName, the .NET environment-variable form of a Cydetra:PipeName
    /// configuration key.
    /// </summary>
    private readonly string _pipe = "cydetra-test-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Games started by a test, which Dispose kills if the service left them running.
    /// </summary>
    private readonly List<Process> _games = [];
    private string State => Path.Combine(_dir, "state.json");

    public void Dispose()
    {
        // A game that the service was not told to close is closed here.
        foreach (var g in _games) { if (!g.HasExited) g.Kill(); g.Dispose(); }
        _server.Dispose();
        // Deleted last, after the games started from copies inside it have been killed.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// run --console keeps the service's log on its output, which WaitFor and Output read.
    /// </summary>
    private Proc Host() => new(Service, ["run", "--console", "--state", State],
        new Dictionary<string, string> { ["Cydetra__PipeName"] = _pipe });

    private static string Type(JsonElement m) => m.GetProperty("type").GetString()!;

    /// <summary>
    /// The until time is local time one hour ahead, written in the seconds-precision text form, so
    /// the grant is still live when the service applies it.
    /// </summary>
    private static string Grant() =>
        $$"""{"overrides":[{"kind":"grant","until":"{{DateTime.Now.AddHours(1):yyyy-MM-ddTHH:mm:ss}}"}]}""";

    private Process StartRoblox()
    {
        // A copy of /bin/sleep under the game's executable name, so the service treats it as the
        // game. Its 300-second argument keeps it alive past any test unless something closes it.
        var roblox = Path.Combine(_dir, "RobloxPlayerBeta");
        File.Copy("/bin/sleep", roblox, true);
        _games.Add(Process.Start(roblox, "300"));
        return _games[^1];
    }

    [Fact]
    public void Pair_shows_the_code_and_saves_the_link()
    {
        using var pair = new Proc(Service, ["pair", "--server", _server.Api, "--state", State]);
        // The code is the text after the colon with spaces removed. Posting it to link/ completes
        // the pairing on the server side.
        var code = pair.WaitFor("Код подключения:").Split(':')[1].Replace(" ", "");
        _server.Post("link/" + code);
        pair.WaitFor("Готово! ПК подключён к Таймычу");
        Assert.True(pair.Exited(10_000));
        Assert.Equal(0, pair.ExitCode);
        var status = Proc.Run(Service, "status", "--state", State);
        Assert.Equal(0, status.Exit);
        Assert.Contains("\"paired\":true", status.Output);
    }

    [Fact]
    public void Pair_without_a_server_fails()
    {
        // FreePort gives a port with no listener, so contacting the server fails and the command
        // exits 1.
        var (exit, output) = Proc.Run(Service, "pair", "--server", $"http://127.0.0.1:{StubServer.FreePort()}/v1", "--state", State);
        Assert.Equal(1, exit);
        Assert.Contains("Не удалось связаться с сервером Таймыча", output);
        // No device id may be saved after a failed pairing.
        Assert.False(File.Exists(State) && File.ReadAllText(State).Contains("device_id\":\""));
    }

    [Fact]
    public void Uninstall_verify_asks_the_server()
    {
        // Pair writes a paired state and returns the server's JSON, which is read here for the
        // uninstall code.
        var code = _server.Pair(State).GetProperty("uninstall_code").GetString()!;
        var wrong = Proc.Run(Service, "uninstall-verify", "--code", "000000", "--state", State);
        // Exit 3 means a wrong code, and verified:true shows the server was the one asked.
        Assert.Equal(3, wrong.Exit);
        Assert.Contains("\"verified\":true", wrong.Output);
        // The right code still passes with a space between its halves. A server-verified uninstall
        // leaves the state revoked, so status then exits 1.
        Assert.Equal(0, Proc.Run(Service, "uninstall-verify", "--code", code[..3] + " " + code[3..], "--state", State).Exit);
        var status = Proc.Run(Service, "status", "--state", State);
        Assert.Equal(1, status.Exit);
        Assert.Contains("\"revoked\":true", status.Output);
    }

    [Fact]
    public void Uninstall_verify_without_the_server_checks_the_saved_hash()
    {
        // A paired state whose server port has no listener, with a policy holding only the SHA-256
        // hex of the uninstall code.
        File.WriteAllText(State, $$$"""
            {"device_id":"d1","device_token_protected":"{{{StateStore.Protect(Encoding.UTF8.GetBytes("t"))}}}",
             "server_base":"http://127.0.0.1:{{{StubServer.FreePort()}}}/v1",
             "policy":{"type":"policy","uninstall_code_sha256":"{{{AdminCommands.Sha256Hex("123456")}}}"}}
            """);
        var wrong = Proc.Run(Service, "uninstall-verify", "--code", "654321", "--state", State);
        Assert.Equal(3, wrong.Exit);
        var right = Proc.Run(Service, "uninstall-verify", "--code", "123456", "--state", State);
        Assert.Equal(0, right.Exit);
        // verified:false marks a code checked against the saved hash rather than by the server.
        Assert.Contains("\"verified\":false", right.Output);

        // A paired state whose token this machine can't decrypt is no reason to skip the code.
        File.WriteAllText(State, Regex.Replace(File.ReadAllText(State), "device_token_protected\":\"[^\"]+", "device_token_protected\":\"eA=="));
        // A token this machine can't decrypt gives exit 4, which is neither the accepted 0 nor the
        // mismatch 3.
        Assert.Equal(4, Proc.Run(Service, "uninstall-verify", "--code", "654321", "--state", State).Exit);
    }

    [Fact]
    public void Run_connects_and_enforces_the_parents_policy()
    {
        var device = _server.Pair(State).GetProperty("device_id").GetString()!;
        using var host = Host();
        // The service greets with hello and then reports usage.
        _server.WaitInbox(device, m => Type(m) == "hello");
        _server.WaitInbox(device, m => Type(m) == "usage");

        // The grant lets the game run, so usage switches to playing once the game starts.
        _server.Post(device + "/policy", Grant());
        var game = StartRoblox();
        _server.WaitInbox(device, m => Type(m) == "usage" && m.GetProperty("playing").GetBoolean());
        // Count of inbox messages so far, used below to skip earlier not-playing reports.
        var seen = _server.Inbox(device).Count;

        // block_until_lifted makes the service close the game within 15 seconds and log that it
        // did.
        _server.Post(device + "/policy", """{"overrides":[{"kind":"block_until_lifted"}]}""");
        Assert.True(game.WaitForExit(15_000), host.Output);
        host.WaitFor("Roblox закрыт");
        // Because of &&, seen drops only when a not-playing usage message is checked. The wait
        // therefore ends only after more such messages have been checked than the inbox held
        // before the block.
        _server.WaitInbox(device, m => Type(m) == "usage" && !m.GetProperty("playing").GetBoolean() && seen-- <= 0);
    }

    [Fact]
    public void Parent_messages_go_to_the_log_and_the_pipe_and_pings_are_answered()
    {
        var device = _server.Pair(State).GetProperty("device_id").GetString()!;
        using var host = Host();
        _server.WaitInbox(device, m => Type(m) == "hello");
        // UiPipe connects to the service's pipe and receives the server messages it forwards, read
        // by type.
        using var ui = new UiPipe(_pipe);

        // Each parent message reaches the pipe and also a log line showing its sender, request id
        // or task id, and the reward.
        _server.Post(device + "/send", """{"type":"message","text":"Иди ужинать","from":"parent"}""");
        Assert.Equal("Иди ужинать", ui.Next("message").GetProperty("text").GetString());
        host.WaitFor("Сообщение от родителя (parent): Иди ужинать");
        _server.Post(device + "/send", """{"type":"request_answer","local_id":"r1","status":"approved","minutes":30,"by":"Мама"}""");
        Assert.Equal(30, ui.Next("request_answer").GetProperty("minutes").GetInt32());
        host.WaitFor("Ответ на просьбу r1: approved 30 мин (Мама)");
        _server.Post(device + "/send", """{"type":"task_answer","task_id":"t1","status":"approved","minutes":20,"stars":2,"by":"Мама"}""");
        Assert.Equal("t1", ui.Next("task_answer").GetProperty("task_id").GetString());
        host.WaitFor("Ответ по заданию t1: approved +20 мин +2 звёзд (Мама)");

        // The service pings within 45 seconds, and a second later the log must not show the server
        // closing the connection.
        _server.WaitInbox(device, m => Type(m) == "ping", 45);
        Thread.Sleep(1000);
        Assert.DoesNotContain("Сервер закрыл соединение", host.Output);
    }

    [Fact]
    public void Revoke_stops_the_link_until_a_new_pairing()
    {
        var device = _server.Pair(State).GetProperty("device_id").GetString()!;
        using var host = Host();
        _server.WaitInbox(device, m => Type(m) == "hello");
        using var ui = new UiPipe(_pipe);

        // The service logs the revoke as WebSocket close 4401, tells the UI and saves the state as
        // revoked.
        _server.Post(device + "/revoke");
        host.WaitFor("Сервер отклонил токен (WebSocket 4401)");
        Assert.Contains("Ограничений больше нет", ui.Next("revoked").GetProperty("text").GetString());
        Assert.Contains("\"revoked\":true", Proc.Run(Service, "status", "--state", State).Output);

        // Pairing the same state again makes the still-running service connect under the new
        // device id within 30 seconds, without a restart.
        var again = _server.Pair(State).GetProperty("device_id").GetString()!;
        _server.WaitInbox(again, m => Type(m) == "hello", 30);
    }

    [Fact]
    public void A_token_refused_at_connect_marks_the_state_revoked()
    {
        // A token the server never issued, so the connect request gets HTTP 401.
        File.WriteAllText(State, $$"""
            {"device_id":"d1","device_token_protected":"{{StateStore.Protect(Encoding.UTF8.GetBytes("unknown"))}}","server_base":"{{_server.Api}}"}
            """);
        using var host = Host();
        host.WaitFor("Сервер отклонил токен (HTTP 401)");
        host.WaitFor("ПК отключён родителем");
        Assert.Contains("\"revoked\":true", Proc.Run(Service, "status", "--state", State).Output);
    }

    [Fact]
    public void Ui_pipe_requests_tasks_and_offline_codes()
    {
        var device = _server.Pair(State).GetProperty("device_id").GetString()!;
        using var host = Host();
        _server.WaitInbox(device, m => Type(m) == "hello");
        // A policy with one open task; the log line confirms the service took the new rules.
        _server.Post(device + "/policy", """{"tasks":[{"id":"t1","title":"Уроки","reward_min":20,"status":"open"}]}""");
        host.WaitFor("Получены правила v2");
        using var ui = new UiPipe(_pipe);

        ui.Send(new { type = "get_state" });
        // Next with a predicate skips state messages sent before the task list arrived.
        Assert.Equal("t1", ui.Next("state", m => m.GetProperty("tasks").GetArrayLength() > 0).GetProperty("tasks")[0].GetProperty("id").GetString());

        // A play request succeeds locally and reaches the server inbox with its reason.
        ui.Send(new { type = "request", reason = "Доиграть уровень" });
        Assert.True(ui.Next("request_result").GetProperty("ok").GetBoolean());
        _server.WaitInbox(device, m => Type(m) == "request" && m.GetProperty("reason").GetString() == "Доиграть уровень");

        // An unknown task id is refused, while a known one is accepted and forwarded.
        ui.Send(new { type = "task_done", task_id = "nope" });
        Assert.False(ui.Next("task_done_result").GetProperty("ok").GetBoolean());
        ui.Send(new { type = "task_done", task_id = "t1" });
        Assert.True(ui.Next("task_done_result").GetProperty("ok").GetBoolean());
        _server.WaitInbox(device, m => Type(m) == "task_done" && m.GetProperty("task_id").GetString() == "t1");

        // The server issues a 30-minute code. Its first use succeeds and is reported with its
        // minutes, and the second is refused because its counter is spent.
        var code = _server.Get(device + "/offline-code?minutes=30").GetProperty("code").GetString();
        ui.Send(new { type = "offline_code", code });
        Assert.True(ui.Next("offline_code_result").GetProperty("ok").GetBoolean());
        _server.WaitInbox(device, m => Type(m) == "offline_code_used" && m.GetProperty("minutes").GetInt32() == 30);
        ui.Send(new { type = "offline_code", code });
        Assert.False(ui.Next("offline_code_result").GetProperty("ok").GetBoolean());

        // A line over 8192 characters ends the connection even before its newline arrives.
        ui.Write(new string('x', 9000));
        // The service drops the pipe, so reading the next message hits end of stream.
        Assert.Throws<EndOfStreamException>(() => ui.Next("none"));
    }

    [Fact]
    public void The_ui_gets_warning_minutes_and_requests_left_under_its_names()
    {
        var device = _server.Pair(State).GetProperty("device_id").GetString()!;
        using var host = Host();
        _server.WaitInbox(device, m => Type(m) == "hello");
        using var ui = new UiPipe(_pipe);
        // A grant ending four minutes from now, plus a day record with two requests left.
        _server.Post(device + "/policy", $$$"""
            {"overrides":[{"kind":"grant","until":"{{{DateTime.Now.AddMinutes(4):yyyy-MM-ddTHH:mm:ss}}}"}],
             "day":{"date":"{{{DateTime.Now:yyyy-MM-dd}}}","requests_left":2}}
            """);
        // requests_left reaches the UI under that name once the day record is applied.
        Assert.Equal(2, ui.Next("state", m => m.GetProperty("requests_left").ValueKind == JsonValueKind.Number).GetProperty("requests_left").GetInt32());

        StartRoblox();
        // With about four minutes left while the game runs, the warning gives the 5-minute mark
        // and the remaining seconds, 200 to 240 after the time spent since posting.
        var warning = ui.Next("warning");
        Assert.Equal(5, warning.GetProperty("minutes").GetInt32());
        Assert.InRange(warning.GetProperty("remaining_sec").GetInt64(), 200, 240);
    }
}
