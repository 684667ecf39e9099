using System.Collections.Concurrent;
using System.Diagnostics;

namespace Cydetra.Tests;

/// <summary>Starts a built program beside the tests (dotnet NAME.dll) as a user would, and reads its output.</summary>
public sealed class Proc : IDisposable
{
    private readonly Process _p;
    private readonly ConcurrentQueue<string> _lines = new();

    public Proc(string dll, IEnumerable<string> args, IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        _p = Process.Start(psi)!;
        _p.OutputDataReceived += (_, e) => { if (e.Data is not null) _lines.Enqueue(e.Data); };
        _p.ErrorDataReceived += (_, e) => { if (e.Data is not null) _lines.Enqueue(e.Data); };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    public string Output => string.Join("\n", _lines);

    /// <summary>Runs a command to its end: exit code and everything it printed.</summary>
    public static (int Exit, string Output) Run(string dll, params string[] args) => RunEnv(dll, null, args);

    public static (int Exit, string Output) RunEnv(string dll, IDictionary<string, string>? env, params string[] args)
    {
        using var p = new Proc(dll, args, env);
        if (!p._p.WaitForExit(60_000)) throw new TimeoutException(p.Output);
        p._p.WaitForExit();
        return (p._p.ExitCode, p.Output);
    }

    public bool Exited(int ms) => _p.WaitForExit(ms);
    public int ExitCode => _p.ExitCode;

    /// <summary>An orderly stop, as the service manager or systemd asks for it (SIGTERM).</summary>
    public void Terminate() => Process.Start("kill", ["-TERM", _p.Id.ToString()])!.WaitForExit();

    /// <summary>Waits until a printed line holds the text; fails with the whole output otherwise.</summary>
    public string WaitFor(string text, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (_lines.FirstOrDefault(l => l.Contains(text)) is { } line) return line;
            Thread.Sleep(100);
        }
        throw new Xunit.Sdk.XunitException($"no \"{text}\" in:\n{Output}");
    }

    public void Dispose()
    {
        try { if (!_p.HasExited) _p.Kill(entireProcessTree: true); _p.WaitForExit(5000); } catch (InvalidOperationException) { }
        _p.Dispose();
    }
}
