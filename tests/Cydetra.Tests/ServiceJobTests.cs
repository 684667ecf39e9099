/*
 * Runs the built service's command-line jobs against state files in a temporary directory. Each
 * test checks exit codes, printed text and what the state file holds afterwards. No server is
 * involved: PairedState writes a paired state with no server base. Its policy's day limits and
 * all-day windows leave only the given overrides to decide.
 */
using System.Diagnostics;

namespace Cydetra.Tests;

/// <summary>The service's console jobs, through the built program as Program.cs joins them.</summary>
[Collection("Service")]
public sealed class ServiceJobTests : IDisposable
{
    private const string Service = "Cydetra.Service.dll";
    private readonly string _dir = Directory.CreateTempSubdirectory("cydetra-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Limits of 60 minutes and windows from 00:00 to 23:59 on both day types; the overrides JSON
    /// array is inserted as given. It is internal so other test classes can reuse it.
    /// </summary>
    internal static string PairedState(string overrides = "[]") => $$$"""
        {"device_id":"d1","device_token_protected":"AAAA","revoked":false,
         "policy":{"type":"policy","version":1,"server_time":"","utc_offset_sec":0,"child_name":"Лев",
           "rules":{"weekday_limit_min":60,"weekend_limit_min":60,"weekday_window":["00:00","23:59"],"weekend_window":["00:00","23:59"],"vacation_mode":false},
           "overrides":{{{overrides}}},"warn_minutes":[10,5,1],"tasks":[]}}
        """;

    [Fact]
    public void Help_unknown_argument_and_missing_code()
    {
        // Every help spelling exits 0 with the usage text.
        foreach (var flag in new[] { "help", "--help", "-h", "/?" })
        {
            var (exit, output) = Proc.Run(Service, flag);
            Assert.Equal(0, exit);
            Assert.Contains("Использование:", output);
        }
        // An unknown argument exits 2 and is named before the usage text. uninstall-verify without
        // --code also exits 2.
        var unknown = Proc.Run(Service, "bogus");
        Assert.Equal(2, unknown.Exit);
        Assert.Contains("Неизвестный параметр: bogus", unknown.Output);
        Assert.Contains("Использование:", unknown.Output);
        var noCode = Proc.Run(Service, "uninstall-verify");
        Assert.Equal(2, noCode.Exit);
        Assert.Contains("Для uninstall-verify нужен --code", noCode.Output);
    }

    [Fact]
    public void Status_says_paired_only_for_a_paired_state()
    {
        // A missing state file reads as unpaired, with exit 1.
        var missing = Proc.Run(Service, "status", "--state", Path.Combine(_dir, "none.json"));
        Assert.Equal(1, missing.Exit);
        Assert.Contains("\"paired\":false", missing.Output);

        var path = Path.Combine(_dir, "state.json");
        File.WriteAllText(path, PairedState());
        var paired = Proc.Run(Service, "status", "--state", path);
        Assert.Equal(0, paired.Exit);
        // The assertion depends on the order of the status JSON fields.
        Assert.Contains("\"paired\":true,\"deviceId\":\"d1\",\"revoked\":false,\"agentVersion\":", paired.Output);
    }

    [Fact]
    public void Watchdog_on_an_unpaired_state_has_nothing_to_guard()
    {
        // With nothing paired the watchdog exits 0.
        Assert.Equal(0, Proc.Run(Service, "watchdog", "--state", Path.Combine(_dir, "none.json")).Exit);
    }

    [Fact]
    public void Run_closes_Roblox_while_the_policy_blocks()
    {
        var path = Path.Combine(_dir, "state.json");
        // block_until_lifted blocks play at any hour, even inside the all-day windows.
        File.WriteAllText(path, PairedState("""[{"kind":"block_until_lifted"}]"""));
        var roblox = Path.Combine(_dir, "RobloxPlayerBeta");
        File.Copy("/bin/sleep", roblox);
        // Read and execute for the owner, so the copy can be started.
        File.SetUnixFileMode(roblox, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var game = Process.Start(roblox, "300");

        using var host = new Proc(Service, ["run", "--console", "--state", path],
            new Dictionary<string, string> { ["Cydetra__PipeName"] = "cydetra-test-" + Guid.NewGuid().ToString("N") });
        // The mode line shows the policy has loaded before the test checks that the game is
        // closed.
        host.WaitFor("Режим: active");
        Assert.True(game.WaitForExit(15_000), host.Output);
        // The log names the process with .exe appended even on this Unix run.
        host.WaitFor("Roblox закрыт: RobloxPlayerBeta.exe");
    }

    [Fact]
    public void An_orderly_stop_writes_that_the_service_is_not_running()
    {
        var path = Path.Combine(_dir, "state.json");
        File.WriteAllText(path, PairedState());
        using (var host = new Proc(Service, ["run", "--console", "--state", path],
            new Dictionary<string, string> { ["Cydetra__PipeName"] = "cydetra-test-" + Guid.NewGuid().ToString("N") }))
        {
            host.WaitFor("Режим: active");
            // Terminate sends SIGTERM, an orderly stop, unlike the kill in Dispose.
            host.Terminate();
            Assert.True(host.Exited(15_000), host.Output);
        }
        // The state is read after the using block has disposed the host. An orderly stop leaves
        // running:false in it.
        Assert.Contains("\"running\":false", File.ReadAllText(path));
    }
}
