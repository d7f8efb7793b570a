/*
 * Runs the host over standard input and output. A reader thread hands each line, one JSON
 * HostCommand, to the UI thread, which answers through JsonOutput. One session runs at a time:
 * start asks the local user unless the command carries a password or same-account grant, then
 * shows the sharing window, binds input to the session and sends frames at the options' rate.
 * Every end of a session (stop command, stop button, closing, Ctrl+Alt+F12) sends "stopped" once.
 * The message loop ends when standard input closes or standard output breaks.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using TuneLink.Customer;
using TuneLink.Shared;

namespace TuneLink.DesktopHost;

internal sealed class HostContext : ApplicationContext
{
    /// <summary>
    /// WM_HOTKEY and the MOD_ALT and MOD_CONTROL modifiers from the Win32 API.
    /// </summary>
    private const int WindowsMessageHotKey = 0x0312;
    private const uint ModifierAlt = 0x0001, ModifierControl = 0x0002;
    private const int StopHotKeyId = 1;
    private readonly MessageWindow _ui;
    private readonly JsonOutput _output;
    private readonly InputController _input = new(SystemInformation.VirtualScreen);
    private readonly System.Windows.Forms.Timer _frames = new();
    private CaptureOptions _options = new();
    private int _screenId;
    /// <summary>
    /// Starts at 1, as frame packets need, and grows whenever another screen is chosen.
    /// </summary>
    private long _screenRevision = 1;
    /// <summary>
    /// Set from the start command on, consent included, so a second start meanwhile is BUSY.
    /// </summary>
    private string? _sessionId;
    private CancellationTokenSource? _session;
    private ConsentWindow? _consent;
    private SharingWindow? _window;
    private bool _hotkey;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    internal HostContext()
    {
        _ui = new MessageWindow(EndSession);
        // Creates the hidden window now, so the reader thread can post to it from the first line.
        _ = _ui.Handle;
        // Mono's console writer swallows write errors; a plain writer over stdout lets JsonOutput
        // see a broken pipe and end the run.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)));
        _output = new JsonOutput(() => Post(ExitThread));
        _frames.Tick += (_, _) => SendFrame();
        new Thread(ReadCommands) { IsBackground = true }.Start();
    }

    private void ReadCommands()
    {
        try
        {
            while (Console.In.ReadLine() is { } line)
            {
                Post(() => Handle(line));
            }
        }
        catch (Exception exception) when (exception is IOException or System.Text.DecoderFallbackException) { }
        Post(ExitThread);
    }

    /// <summary>
    /// Runs the action on the UI thread; once the hidden window is gone, nothing runs.
    /// </summary>
    private void Post(Action action)
    {
        try { _ui.BeginInvoke(action); }
        catch (Exception exception) when (exception is InvalidOperationException or ObjectDisposedException) { }
    }

    private void Handle(string line)
    {
        HostCommand? command = null;
        try
        {
            command = JsonSerializer.Deserialize<HostCommand>(line, JsonOutput.Json) ?? throw new JsonException();
            switch (command.Type)
            {
                case "screens":
                    Send(new
                    {
                        type = "screens",
                        requestId = command.RequestId,
                        screenRevision = _screenRevision,
                        screens = Screen.AllScreens.Select((screen, index) => new ScreenInfo
                        { Id = index, Name = screen.DeviceName, Width = screen.Bounds.Width, Height = screen.Bounds.Height, IsPrimary = screen.Primary })
                    });
                    return;
                case "start":
                    Start(command);
                    return;
                case "options":
                    _options = CaptureOptions.From(command, _options);
                    _frames.Interval = 1000 / _options.Fps;
                    break;
                case "screen":
                    var screenId = command.ScreenId ?? -1;
                    var bounds = ScreenBounds(screenId);
                    _screenId = screenId;
                    _input.SetScreen(bounds, _screenId, ++_screenRevision);
                    break;
                case "control":
                    var session = RequireSession();
                    _input.SetAllowed(command.Enabled == true, session.Token);
                    _window?.SetAllowed(command.Enabled == true);
                    break;
                case "input":
                    var message = new WireMessage
                    {
                        Type = "input", Input = command.Input, Button = command.Button, X = command.X, Y = command.Y,
                        Key = command.Key, Delta = command.Delta, ScreenId = command.ScreenId ?? -1, ScreenRevision = command.ScreenRevision
                    };
                    if (!_input.CanApply(message, _session?.Token ?? CancellationToken.None))
                    {
                        throw new HostFailure("CONTROL_DENIED", "对方没有鼠标和键盘操作权限。");
                    }
                    _input.Apply(message);
                    break;
                case "stop":
                    RequireSession();
                    EndSession();
                    break;
                default:
                    throw new HostFailure("INVALID_COMMAND", "未知的命令。");
            }
            Send(new { type = "result", requestId = command.RequestId, success = true });
        }
        catch (Exception exception) when (exception is JsonException or HostFailure)
        {
            var failure = exception as HostFailure ?? new HostFailure("INVALID_COMMAND", "命令无法解析。");
            Send(new { type = "result", requestId = command?.RequestId ?? "", success = false, code = failure.Code, message = failure.Message });
        }
    }

    private void Start(HostCommand command)
    {
        if (_sessionId is not null) throw new HostFailure("BUSY", "已有进行中的协助会话。");
        if (string.IsNullOrEmpty(command.SessionId)) throw new HostFailure("INVALID_COMMAND", "缺少会话编号。");
        var options = CaptureOptions.From(command, _options);
        var screenId = command.ScreenId ?? _screenId;
        var bounds = ScreenBounds(screenId);
        var allowControl = command.AllowControl;
        var passwordAccessGranted = command.HasPasswordGrant;
        var session = _session = new CancellationTokenSource();
        _sessionId = command.SessionId;
        if (!command.HasPasswordGrant && !command.HasSameAccountGrant)
        {
            // The dialog's modal loop keeps handling commands: a stop meanwhile closes it.
            using var consent = _consent = new ConsentWindow(allowPassword: command.AuthMode == "password");
            var agreed = consent.ShowDialog() == DialogResult.OK && !session.IsCancellationRequested;
            _consent = null;
            if (!agreed)
            {
                _sessionId = null;
                session.Cancel();
                throw new HostFailure("DENIED", "本机用户拒绝了远程连接请求。");
            }
            allowControl &= consent.AllowControl;
            passwordAccessGranted = consent.PasswordAccessGranted;
        }
        _options = options;
        _screenId = screenId;
        _input.BindSession(session.Token);
        _input.SetScreen(bounds, screenId, _screenRevision);
        _input.SetAllowed(allowControl, session.Token);
        _hotkey = RegisterHotKey(_ui.Handle, StopHotKeyId, ModifierControl | ModifierAlt, (uint)Keys.F12);
        _window = new SharingWindow(command.PeerName ?? "对方", allowControl, _hotkey);
        _window.StopRequested += EndSession;
        _window.ControlChanged += allowed =>
        {
            _input.SetAllowed(allowed, session.Token);
            Send(new { type = "control", sessionId = command.SessionId, allowControl = allowed });
        };
        _window.Show();
        _frames.Interval = 1000 / options.Fps;
        _frames.Start();
        Send(new { type = "result", requestId = command.RequestId, success = true, allowControl, passwordAccessGranted });
    }

    private CancellationTokenSource RequireSession() =>
        _sessionId is null ? throw new HostFailure("NO_SESSION", "没有进行中的协助会话。") : _session!;

    private static Rectangle ScreenBounds(int screenId) =>
        Screen.AllScreens.ElementAtOrDefault(screenId)?.Bounds ?? throw new HostFailure("INVALID_SCREEN", "没有这个屏幕。");

    private void SendFrame()
    {
        if (_sessionId is null || Screen.AllScreens.ElementAtOrDefault(_screenId) is not { } screen)
        {
            return;
        }
        var size = ScreenCapture.OutputSize(screen.Bounds, _options.MaxWidth, _options.MaxHeight);
        var jpeg = ScreenCapture.CaptureJpeg(screen.Bounds, _options.MaxWidth, _options.MaxHeight, _options.Quality);
        // A full queue drops this frame; the next tick sends a fresh one.
        _output.TryFrame(new
        {
            type = "frame",
            sessionId = _sessionId,
            screenId = _screenId,
            screenRevision = _screenRevision,
            width = size.Width,
            height = size.Height,
            mime = "image/jpeg",
            data = Convert.ToBase64String(jpeg)
        });
    }

    /// <summary>
    /// Ends the session once, from whichever path comes first; closing the sharing window calls
    /// back here through StopRequested and finds nothing left to end.
    /// </summary>
    private void EndSession()
    {
        if (_sessionId is not { } sessionId)
        {
            return;
        }
        _sessionId = null;
        _session!.Cancel();
        _consent?.Close();
        _frames.Stop();
        if (_hotkey)
        {
            UnregisterHotKey(_ui.Handle, StopHotKeyId);
            _hotkey = false;
        }
        var window = _window;
        _window = null;
        window?.Close();
        Send(new { type = "stopped", sessionId });
    }

    private void Send(object value) => _ = _output.SendAsync(value);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            EndSession();
            _frames.Dispose();
            _output.Dispose();
            _ui.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// A window that is never shown: commands reach the UI thread through it, and so does the
    /// stop hotkey's WM_HOTKEY.
    /// </summary>
    private sealed class MessageWindow(Action hotkey) : Control
    {
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WindowsMessageHotKey)
            {
                hotkey();
            }
            base.WndProc(ref message);
        }
    }
}
