/*
 * Launches an update script as a hidden background process and reports the outcome through its
 * exit code. Main picks a mode from the first argument and asks one of two builders for a start
 * description. Official mode wraps a downloaded script in a PowerShell command that checks its
 * SHA-256 before running it. Local mode runs a named script through a chosen shell. Both builders
 * validate their paths through GetExistingPath, and any rejection yields null, which Main turns
 * into exit code 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

internal static class UpdateLauncher
{
    private const string LocalScriptName = "update-live-assistant-local.ps1";
    private const string PowerShellOptions = "-NoLogo -NoProfile -NonInteractive";

    /// <summary>
    /// Exit codes: 2 for bad arguments or rejected paths, 3 if starting fails or throws, 0 once the
    /// process has started.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            return 2;
        }

        try
        {
            ProcessStartInfo startInfo = args[0] == "--official"
                ? BuildOfficialCommand(args[1], args[2])
                : args[0] == "--local"
                    ? BuildLocalCommand(args[1], args[2])
                    : null;
            if (startInfo == null)
            {
                return 2;
            }

            // The child process is never waited on, so 0 says nothing about whether the update
            // succeeded.
            using (Process process = Process.Start(startInfo))
            {
                return process == null ? 3 : 0;
            }
        }
        catch (Exception)
        {
            return 3;
        }
    }

    private static ProcessStartInfo BuildOfficialCommand(string runnerFile, string sha256)
    {
        runnerFile = GetExistingPath(runnerFile, "handoff-code");
        // Requires exactly 64 lowercase hex digits; \z, unlike $, also rejects a trailing newline.
        if (runnerFile == null || !Regex.IsMatch(sha256, @"\A[0-9a-f]{64}\z"))
        {
            return null;
        }

        string runnerDirectory = Path.GetDirectoryName(runnerFile);
        FileInfo runnerInfo = new FileInfo(runnerFile);
        // The parent folder must start with the expected prefix, and the file may be at most 64
        // KiB.
        if (!Path.GetFileName(runnerDirectory).StartsWith("live-assistant-update-", StringComparison.OrdinalIgnoreCase) ||
            runnerInfo.Length > 65536)
        {
            return null;
        }

        // Doubling single quotes keeps the path a single PowerShell literal, so a'b becomes
        // 'a''b'.
        string fileLiteral = "'" + runnerFile.Replace("'", "''") + "'";
        // The same byte array is hashed and then decoded as UTF-16 and run, so the file is read
        // only once. A mismatch in the case-insensitive comparison ends with exit 1.
        string checker =
            "$source = [IO.File]::ReadAllBytes(" + fileLiteral + ")\n" +
            "$sha = [Security.Cryptography.SHA256]::Create()\n" +
            "try { $digest = [BitConverter]::ToString($sha.ComputeHash($source)).Replace('-', '') } finally { $sha.Dispose() }\n" +
            "if ($digest -ine '" + sha256 + "') { exit 1 }\n" +
            "& ([ScriptBlock]::Create([Text.Encoding]::Unicode.GetString($source)))";
        // The fixed path under the system directory means PowerShell is not looked up through
        // PATH.
        string executable = Path.Combine(
            Environment.SystemDirectory,
            "WindowsPowerShell", "v1.0", "powershell.exe");
        // -EncodedCommand expects Base64 of UTF-16LE text.
        string encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(checker));

        return Hidden(executable,
            PowerShellOptions + " -EncodedCommand " + encodedCommand,
            runnerDirectory);
    }

    private static ProcessStartInfo BuildLocalCommand(string shell, string script)
    {
        shell = GetExistingPath(shell, "pwsh.exe");
        script = GetExistingPath(script, LocalScriptName);
        if (shell == null || script == null)
        {
            return null;
        }

        string scriptDirectory = Path.GetDirectoryName(script);
        // Runs from the parent of the script's folder.
        string projectDirectory = Path.GetDirectoryName(scriptDirectory);
        string arguments = PowerShellOptions + " -File \"" + script + "\" -Background";
        return Hidden(shell, arguments, projectDirectory);
    }

    private static string GetExistingPath(string path, string filename)
    {
        // Returns the normalized full path only if the path is rooted, has no double quote,
        // exists, and ends in the given file name, compared case-insensitively.
        if (path.IndexOf('"') != -1 || !Path.IsPathRooted(path))
        {
            return null;
        }

        string fullPath = Path.GetFullPath(path);
        if (!string.Equals(Path.GetFileName(fullPath), filename, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(fullPath))
        {
            return null;
        }

        return fullPath;
    }

    private static ProcessStartInfo Hidden(string executable, string arguments, string workingDirectory)
    {
        return new ProcessStartInfo(executable, arguments)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };
    }
}
