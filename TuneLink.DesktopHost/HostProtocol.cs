/*
 * Defines the host command record, builds validated capture settings from it, and writes outgoing
 * messages as JSON lines on standard output. CaptureOptions.From takes each field from the
 * command, then the previous settings, then a default, and throws a coded HostFailure when a
 * result is out of range. JsonOutput serializes on the caller's thread into a bounded queue, and
 * one background pump drains that queue to the console, flushing after every line.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace TuneLink.DesktopHost;

internal sealed record HostCommand
{
    public string Type { get; init; } = "";
    public string RequestId { get; init; } = "";
    public string? SessionId { get; init; }
    public string? PeerName { get; init; }
    public string? PeerUid { get; init; }
    public int? ScreenId { get; init; }
    public long ScreenRevision { get; init; }
    public int? Quality { get; init; }
    public int? MaxWidth { get; init; }
    public int? MaxHeight { get; init; }
    public int? Fps { get; init; }
    public bool? Enabled { get; init; }
    public bool AllowControl { get; init; }
    public string? Mode { get; init; }
    public string? AuthMode { get; init; }
    public bool PasswordAccessGranted { get; init; }
    public bool SameAccountAccessGranted { get; init; }
    public string? Input { get; init; }
    public string? Button { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public int Key { get; init; }
    public int Delta { get; init; }
    /// <summary>
    /// A grant counts only when its flag matches the declared AuthMode, so PasswordAccessGranted
    /// set alongside AuthMode "sameAccount" gives false.
    /// </summary>
    internal bool HasPasswordGrant => AuthMode == "password" && PasswordAccessGranted;
    internal bool HasSameAccountGrant => AuthMode == "sameAccount" && SameAccountAccessGranted;
}

internal sealed record CaptureOptions(int Quality = 50, int MaxWidth = 1280, int MaxHeight = 720, int Fps = 3)
{
    internal static CaptureOptions From(HostCommand command, CaptureOptions? previous = null)
    {
        // Example: with a previous Fps of 5 and a command Fps of null, the result is 5; with no
        // previous settings, it is 3.
        var options = new CaptureOptions(command.Quality ?? previous?.Quality ?? 50,
            command.MaxWidth ?? previous?.MaxWidth ?? 1280,
            command.MaxHeight ?? previous?.MaxHeight ?? 720,
            command.Fps ?? previous?.Fps ?? 3);
        // The check runs after merging, so an out-of-range previous value that the command does
        // not override is rejected too. The bounds are inclusive: for example, MaxWidth 2560
        // throws INVALID_OPTIONS.
        if (options.Quality is < 20 or > 85 || options.MaxWidth is < 160 or > 1920 || options.MaxHeight is < 90 or > 1080 || options.Fps is < 1 or > 10)
            throw new HostFailure("INVALID_OPTIONS", "画质、尺寸或帧率超出范围。");
        return options;
    }
}

internal sealed class HostFailure(string code, string message) : Exception(message)
{
    internal string Code { get; } = code;
}

internal sealed class JsonOutput : IDisposable
{
    /// <summary>
    /// Under Web defaults, names are camelCase. When deserializing, unknown members throw, and JSON
    /// nested deeper than 8 levels fails.
    /// </summary>
    internal static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    { MaxDepth = 8, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    private readonly Task _pump;
    private readonly Action _broken;
    /// <summary>
    /// When the eight slots are full, SendAsync waits for space, while TryFrame returns false and
    /// the message is dropped.
    /// </summary>
    private readonly Channel<string> _queue = Channel.CreateBounded<string>(new BoundedChannelOptions(8)
    { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly CancellationTokenSource _closed = new();
    internal JsonOutput(Action broken) { _broken = broken; _pump = Task.Run(PumpAsync); }
    internal async ValueTask SendAsync(object value, CancellationToken token = default)
    {
        // After Dispose, messages are discarded without notice.
        if (_closed.IsCancellationRequested) return;
        try { await _queue.Writer.WriteAsync(JsonSerializer.Serialize(value, Json), token); }
        catch (ChannelClosedException) { _broken(); }
    }
    /// <summary>
    /// Returning false lets a caller skip a frame instead of blocking.
    /// </summary>
    internal bool TryFrame(object value) => !_closed.IsCancellationRequested && _queue.Writer.TryWrite(JsonSerializer.Serialize(value, Json));
    private async Task PumpAsync()
    {
        try
        {
            await foreach (var line in _queue.Reader.ReadAllAsync(_closed.Token))
            {
                await Console.Out.WriteLineAsync(line.AsMemory(), _closed.Token);
                await Console.Out.FlushAsync(_closed.Token);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException) { _broken(); }
    }
    /// <summary>
    /// The writer is completed first so later writes fail. Cancelling then stops the pump, and
    /// lines still in the queue may never be written.
    /// </summary>
    public void Dispose() { _queue.Writer.TryComplete(); _closed.Cancel(); }
}
