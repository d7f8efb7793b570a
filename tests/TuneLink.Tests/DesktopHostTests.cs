/*
 * The desktop host's modes, each through the real exe under mono on the X display in DISPLAY
 * (Xvfb with jwm, as .ci/run starts them), with the user32 stand-in beside the exe.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TuneLink.Tests;

public sealed class DesktopHostTests
{
    private static readonly string Exe = Path.Combine(Repo.Output("TuneLink.DesktopHost", "net48"), "TuneLink.DesktopHost.exe");
    private readonly List<string> _seen = [];

    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        var (code, output) = Run("--self-test");
        Assert.Equal(0, code);
        Assert.Matches(new Regex(@"^PASS (\d+)/\1;", RegexOptions.Multiline), output);
    }

    [Fact]
    public void NativeCaptureTestPassesFourOfFour()
    {
        var (code, output) = Run("--native-capture-test");
        Assert.Equal(0, code);
        Assert.Contains("PASS 4/4;", output);
    }

    [Fact]
    public void ConsentPreviewRefusesAnUnknownMode() => Assert.Equal(2, Run("--consent-preview", "other").Code);

    [Fact]
    public async Task HostRunSharesTheScreenTakesInputAndStops()
    {
        using var host = Repo.Start("mono", null, Exe);
        var errors = host.StandardError.ReadToEndAsync();
        var screens = await Ask(host, """{"type":"screens","requestId":"1"}""", "screens");
        var screen = screens.GetProperty("screens")[0];
        var revision = screens.GetProperty("screenRevision").GetInt64();
        var start = await Ask(host, """{"type":"start","requestId":"2","sessionId":"s","authMode":"password","passwordAccessGranted":true,"allowControl":true,"maxWidth":320,"maxHeight":200}""");
        Assert.True(start.GetProperty("success").GetBoolean());

        var frame = await Next(host, "frame");
        var (width, height) = (screen.GetProperty("width").GetInt32(), screen.GetProperty("height").GetInt32());
        var scale = Math.Min(1, Math.Min(320.0 / width, 200.0 / height));
        var expected = ((int)Math.Round(width * scale), (int)Math.Round(height * scale));
        Assert.Equal(expected, (frame.GetProperty("width").GetInt32(), frame.GetProperty("height").GetInt32()));
        Assert.Equal(expected, JpegSize(Convert.FromBase64String(frame.GetProperty("data").GetString()!)));

        var input = await Ask(host, $$"""{"type":"input","requestId":"3","input":"keyDown","key":65,"screenId":0,"screenRevision":{{revision}}}""");
        Assert.True(input.GetProperty("success").GetBoolean());
        Assert.Equal("INVALID_OPTIONS", Code(await Ask(host, """{"type":"options","requestId":"4","fps":11}""")));
        Assert.True((await Ask(host, """{"type":"stop","requestId":"5"}""")).GetProperty("success").GetBoolean());
        if (!_seen.Contains("stopped")) await Next(host, "stopped");

        host.StandardInput.Close();
        Assert.True(host.WaitForExit(30_000));
        Assert.Equal(0, host.ExitCode);
        Assert.Contains("SendInput keyboard vk=65", await errors);
    }

    [Fact]
    public async Task HostRunRefusesMalformedCommandsASecondStartAndInputWithoutControlAndEndsWhenStdoutBreaks()
    {
        using var host = Repo.Start("mono", null, Exe);
        Assert.Equal("INVALID_COMMAND", Code(await Ask(host, """{"type":""")));
        Assert.Equal("INVALID_COMMAND", Code(await Ask(host, """{"type":"screens","requestId":"1","colour":"red"}""")));
        const string start = """{"type":"start","requestId":"2","sessionId":"s","authMode":"sameAccount","sameAccountAccessGranted":true}""";
        Assert.True((await Ask(host, start)).GetProperty("success").GetBoolean());
        Assert.Equal("BUSY", Code(await Ask(host, start)));
        Assert.Equal("CONTROL_DENIED", Code(await Ask(host, """{"type":"input","requestId":"3","input":"keyDown","key":65,"screenId":0,"screenRevision":1}""")));

        // With stdout broken, the next answer cannot be written and the run ends.
        host.StandardOutput.Close();
        host.StandardInput.WriteLine("""{"type":"screens","requestId":"4"}""");
        host.StandardInput.Flush();
        Assert.True(host.WaitForExit(30_000));
    }

    private static (int Code, string Output) Run(params string[] arguments)
    {
        using var process = Repo.Start("mono", null, [Exe, .. arguments]);
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(60_000)) process.Kill();
        return (process.ExitCode, output.Result);
    }

    private Task<JsonElement> Ask(Process host, string line, string type = "result")
    {
        host.StandardInput.WriteLine(line);
        host.StandardInput.Flush();
        return Next(host, type);
    }

    /// <summary>Reads lines until one of the given type, noting every type seen on the way.</summary>
    private async Task<JsonElement> Next(Process host, string type)
    {
        while (true)
        {
            var line = await host.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)) ?? throw new EndOfStreamException();
            var message = JsonDocument.Parse(line).RootElement;
            _seen.Add(message.GetProperty("type").GetString()!);
            if (_seen[^1] == type) return message;
        }
    }

    private static string? Code(JsonElement result) => result.GetProperty("code").GetString();

    /// <summary>Width and height from the JPEG's start-of-frame segment.</summary>
    private static (int, int) JpegSize(byte[] jpeg)
    {
        Assert.Equal([0xff, 0xd8], jpeg[..2]);
        for (var i = 2; ; i += 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]))
        {
            if (jpeg[i + 1] is 0xc0 or 0xc2) return (jpeg[i + 7] << 8 | jpeg[i + 8], jpeg[i + 5] << 8 | jpeg[i + 6]);
        }
    }
}
