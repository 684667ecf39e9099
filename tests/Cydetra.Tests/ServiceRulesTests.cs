using Microsoft.Extensions.Logging.Abstractions;
using Cydetra.Service;
using Cydetra.Service.Enforcement;
using Cydetra.Service.Server;
using Cydetra.Service.State;

namespace Cydetra.Tests;

/// <summary>CliArgs, AgentStatus's texts, StateStore and Outbox.</summary>
public sealed class ServiceRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cydetra-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Cli_args()
    {
        // Options and the command may come in any order.
        Assert.Equal(new CliArgs("run", "http://s", "st.json", true, null), CliArgs.Parse(["--state", "st.json", "run", "--server", "http://s", "--console"]));
        Assert.Equal("help", CliArgs.Parse(["status", "-h"]).Command);
        // --server with no value after it is reported as an unknown parameter.
        Assert.Equal("Неизвестный параметр: --server", CliArgs.Parse(["pair", "--server"]).Error);
        Assert.Equal("Неизвестный параметр: run", CliArgs.Parse(["pair", "run", "x"]).Error);
        // A blank code counts as missing.
        Assert.Equal("Для uninstall-verify нужен --code", CliArgs.Parse(["uninstall-verify", "--code", " "]).Error);
        Assert.Equal("Неизвестный параметр: x", CliArgs.Parse(["uninstall-verify", "x"]).Error);
        var pair = CliArgs.Parse(["pair", "--json"]);
        Assert.True(pair.Json);
        Assert.Null(pair.Error);
    }

    [Fact]
    public void Agent_status_texts()
    {
        // Unpaired and revoked texts ignore the reason; in active mode an unknown reason is shown
        // as its own text.
        Assert.Equal("Таймыч не подключён к родителю", AgentStatus.TextFor("not_paired", "limit_reached"));
        Assert.Equal("Таймыч отключён родителем", AgentStatus.TextFor("revoked", "ok"));
        Assert.Equal("Лимит времени на сегодня исчерпан", AgentStatus.TextFor("active", "limit_reached"));
        Assert.Equal("что-то новое", AgentStatus.TextFor("active", "что-то новое"));
        // Russian plurals: 1 and 21 take "минута", 2 and 22 take "минуты", and 5, 11, 12 and 111
        // take "минут", since 11–14 never take the singular or few form.
        Assert.Equal(["1 минута", "2 минуты", "5 минут", "11 минут", "12 минут", "21 минута", "22 минуты", "111 минут"],
            new long[] { 1, 2, 5, 11, 12, 21, 22, 111 }.Select(AgentStatus.Minutes));
    }

    [Fact]
    public void State_store_saves_loads_and_sets_a_corrupt_file_aside()
    {
        // The sub directory does not exist yet; saving creates it.
        var path = Path.Combine(_dir, "sub", "state.json");
        var store = new StateStore(path, NullLogger.Instance);
        store.Update(s => s.DeviceId = "d1", saveNow: true);
        store.Update(s => s.UsedSec["2026-10-07"] = 42);
        // Without saveNow an update stays in memory, and another store reading the file doesn't
        // see it until SaveIfDirty.
        Assert.False(new StateStore(path, NullLogger.Instance).Read(s => s.UsedSec.ContainsKey("2026-10-07")));
        store.SaveIfDirty();
        var loaded = new StateStore(path, NullLogger.Instance);
        Assert.Equal(("d1", 42L), loaded.Read(s => (s.DeviceId, s.UsedSec["2026-10-07"])));

        // A file that won't parse is renamed to state.json.bad-*, and the store starts empty.
        File.WriteAllText(path, "{ битый");
        var fresh = new StateStore(path, NullLogger.Instance);
        Assert.Null(fresh.Read(s => s.DeviceId));
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "state.json.bad-*"));
    }

    [Fact]
    public void Outbox_keeps_the_newest_durable_messages_and_removes_only_a_matching_head()
    {
        var store = new StateStore(Path.Combine(_dir, "state.json"), NullLogger.Instance);
        var outbox = new Outbox(store);
        // 201 messages go in, but only 200 are kept, so the oldest (n = 0) is dropped.
        for (var i = 0; i <= 200; i++) outbox.SendDurable(new { n = i });
        Assert.Equal(200, store.Read(s => s.Outbox.Count));
        Assert.Equal("""{"n":1}""", outbox.PeekDurable());
        // Removal happens only when the text matches the head; a later message stays queued.
        outbox.RemoveDurable("""{"n":2}""");
        Assert.Equal("""{"n":1}""", outbox.PeekDurable());
        outbox.RemoveDurable("""{"n":1}""");
        Assert.Equal("""{"n":2}""", outbox.PeekDurable());
        // Ordinary messages are dropped while there is no connection.
        while (outbox.Reader.TryRead(out _)) { }
        outbox.Send(new { type = "usage" });
        Assert.False(outbox.Reader.TryRead(out _));
    }
}
