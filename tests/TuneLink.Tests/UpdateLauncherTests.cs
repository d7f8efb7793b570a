/*
 * Runs UpdateLauncher.exe under mono with the PowerShell 7 tool in .tools: both modes, their
 * rejections (exit 2) and a start that fails (exit 3).
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace TuneLink.Tests;

[UnsupportedOSPlatform("windows")]
public sealed class UpdateLauncherTests : IDisposable
{
    private static readonly string Pwsh = Path.Combine(Repo.Root, ".tools", "pwsh");
    private readonly string _temp = Directory.CreateTempSubdirectory("launcher-").FullName;

    [Fact]
    public void LocalModeStartsTheScriptInBackgroundFromItsParentFolder()
    {
        var shell = Link(Path.Combine(_temp, "shell", "pwsh.exe"), Pwsh);
        var script = Write(Path.Combine(_temp, "project", "scripts", "update-live-assistant-local.ps1"),
            "param([switch]$Background)\n\"$Background $((Get-Location).Path)\" | Set-Content (Join-Path $PSScriptRoot 'ran.txt')\n");

        Assert.Equal(0, Launch(_temp, "--local", shell, script));
        Assert.Equal($"True {Path.Combine(_temp, "project")}", WaitForText(Path.Combine(_temp, "project", "scripts", "ran.txt")));
    }

    [Fact]
    public void OfficialModeRunsTheRunnerOnlyWhenItsSha256Matches()
    {
        // The launcher's fixed path is relative under Mono, so it resolves under its working
        // directory; this powershell.exe runs pwsh and records the checker's exit code.
        Write(Path.Combine(_temp, "WindowsPowerShell", "v1.0", "powershell.exe"), $"#!/bin/sh\n'{Pwsh}' \"$@\"\necho $? > exit-code\n");
        File.SetUnixFileMode(Path.Combine(_temp, "WindowsPowerShell", "v1.0", "powershell.exe"), (UnixFileMode)0b111_101_101);
        var runner = Runner("live-assistant-update-1");

        Assert.Equal(0, Launch(_temp, "--official", runner, new string('0', 64)));
        Assert.Equal("1", WaitForText(Path.Combine(_temp, "live-assistant-update-1", "exit-code")));
        Assert.False(File.Exists(Path.Combine(_temp, "live-assistant-update-1", "ran.txt")));

        File.Delete(Path.Combine(_temp, "live-assistant-update-1", "exit-code"));
        Assert.Equal(0, Launch(_temp, "--official", runner, Sha256(runner)));
        Assert.Equal("0", WaitForText(Path.Combine(_temp, "live-assistant-update-1", "exit-code")));
        Assert.Equal("runner ran", WaitForText(Path.Combine(_temp, "live-assistant-update-1", "ran.txt")));
    }

    [Fact]
    public void RejectedArgumentsExit2AndAFailedStartExits3()
    {
        var runner = Runner("live-assistant-update-2");
        var sha = Sha256(runner);
        var renamed = Write(Path.Combine(_temp, "live-assistant-update-3", "handoff-code.ps1"), "x");
        var unprefixed = Write(Path.Combine(_temp, "update-4", "handoff-code"), "x");
        var quoted = Write(Path.Combine(_temp, "live-assistant-update-\"5", "handoff-code"), "x");
        string[][] rejected =
        [
            ["--official", runner],
            ["--install", runner, sha],
            ["--official", runner, sha.ToUpperInvariant()],
            ["--official", renamed, Sha256(renamed)],
            ["--official", unprefixed, Sha256(unprefixed)],
            ["--official", Path.GetRelativePath(_temp, runner), sha],
            ["--official", quoted, Sha256(quoted)],
        ];
        foreach (var arguments in rejected) Assert.Equal(2, Launch(_temp, arguments));

        // No WindowsPowerShell folder under this working directory: the start itself fails.
        Assert.Equal(3, Launch(Path.GetDirectoryName(runner)!, "--official", runner, sha));
    }

    public void Dispose() => Directory.Delete(_temp, true);

    private static int Launch(string workingDirectory, params string[] arguments)
    {
        using var process = Repo.Start("mono", workingDirectory, [Path.Combine(Repo.Output("UpdateLauncher", "net48"), "UpdateLauncher.exe"), .. arguments]);
        Assert.True(process.WaitForExit(30_000));
        return process.ExitCode;
    }

    /// <summary>A handoff-code file: PowerShell text in UTF-16LE that writes ran.txt beside it.</summary>
    private string Runner(string folder)
    {
        var path = Path.Combine(_temp, folder, "handoff-code");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Encoding.Unicode.GetBytes("Set-Content (Join-Path (Get-Location) 'ran.txt') 'runner ran'"));
        return path;
    }

    private static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    private static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private static string Link(string path, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.CreateSymbolicLink(path, target);
        return path;
    }

    private static string WaitForText(string path)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; Thread.Sleep(200))
        {
            try { if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } text) return text; }
            catch (IOException) { }
        }
        throw new TimeoutException(path);
    }
}
