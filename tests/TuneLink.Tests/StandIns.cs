/*
 * Starts the built account and relay stand-ins as a child process for the sign-in and relay tests,
 * reads the SMS codes it prints, and ends it by its PID.
 */
using System.Diagnostics;
using TuneLink.Shared;

namespace TuneLink.Tests;

public sealed class StandIns : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = [];

    public StandIns()
    {
        process = Repo.Start("dotnet", null, Path.Combine(Repo.Output("stubs/TuneLink.Stubs", "net10.0"), "TuneLink.Stubs.dll"));
        process.OutputDataReceived += (_, line) => { if (line.Data is not null) lock (lines) lines.Add(line.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        WaitFor("Application started");
    }

    /// <summary>The example's settings: the stand-ins' addresses and the pin of their certificate.</summary>
    public AppConfig Config { get; } = AppConfig.Load(Path.Combine(Repo.Root, "examples/SharedExample/appsettings.json"));

    /// <summary>The code that the stand-in printed for the phone's latest SMS.</summary>
    public string CodeFor(string phone) => WaitFor($"SMS {phone} ")[^6..];

    private string WaitFor(string text)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline && !process.HasExited; Thread.Sleep(50))
            lock (lines)
                if (lines.LastOrDefault(line => line.Contains(text)) is { } found) return found;
        throw new TimeoutException($"the stand-ins printed no \"{text}\"");
    }

    public void Dispose()
    {
        process.Kill(entireProcessTree: true);
        process.WaitForExit();
        process.Dispose();
    }
}
