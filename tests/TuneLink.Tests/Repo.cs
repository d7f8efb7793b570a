/*
 * Finds the checkout and the programs the solution built, and starts them as child processes with
 * redirected streams.
 */
using System.Diagnostics;

namespace TuneLink.Tests;

internal static class Repo
{
#if DEBUG
    internal const string Configuration = "Debug";
#else
    internal const string Configuration = "Release";
#endif

    internal static string Root { get; } = FindRoot(AppContext.BaseDirectory);

    /// <summary>The output folder of a project of the solution, e.g. Output("UpdateLauncher", "net48").</summary>
    internal static string Output(string project, string framework) => Path.Combine(Root, project, "bin", Configuration, framework);

    internal static Process Start(string file, string? workingDirectory, params string[] arguments)
    {
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingDirectory ?? Root,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return Process.Start(info)!;
    }

    private static string FindRoot(string directory) =>
        File.Exists(Path.Combine(directory, "TuneLink.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/'))!);
}
