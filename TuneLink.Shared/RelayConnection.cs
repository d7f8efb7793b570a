/*
 * Connects to a relay over WSS, optionally with a bearer token and a SHA-256 certificate pin. A
 * background receive loop rebuilds fragmented messages and raises MessageReceived for JSON text or
 * FrameReceived for binary frames. A shared lifetime token ties connect, sends and the loop
 * together. Whichever comes first, CloseAsync or the loop ending, cancels that token and aborts
 * the socket, and Disconnected is raised once.
 */
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace TuneLink.Shared;

public sealed class RelayConnection : IAsyncDisposable
{
    private readonly ClientWebSocket socket = new();
    /// <summary>
    /// ClientWebSocket allows only one send in flight, so messages and frames from different
    /// callers queue here.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private Task? receiveTask;
    /// <summary>
    /// Stays 0 until Disconnected has been raised; Interlocked.Exchange makes the event fire at
    /// most once.
    /// </summary>
    private int notified;
    public event Action<WireMessage>? MessageReceived;
    public event Action<byte[]>? FrameReceived;
    public event Action<string>? Disconnected;

    public Task ConnectAsync(AppConfig config, CancellationToken token = default) => ConnectAsync(config, null, token);

    public async Task ConnectAsync(AppConfig config, string? accessToken, CancellationToken token = default)
    {
        var relay = new Uri(config.RelayUrl); if (relay.Scheme != "wss") throw new InvalidOperationException("仅允许加密 WSS 连接。");
        // The token must be 1 to 512 characters with no whitespace or control characters, so it
        // stays a single value after the Bearer prefix.
        if (accessToken is not null) { if (accessToken.Length is < 1 or > 512 || accessToken.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))) throw new InvalidOperationException("账号会话无效，请重新登录。"); socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken); }
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        // An empty pin keeps normal chain validation; malformed hex throws here.
        var expected = string.IsNullOrEmpty(config.CertificateSha256) ? null : Convert.FromHexString(config.CertificateSha256);
        socket.Options.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
        {
            if (certificate is null) return false;
            if (expected is null) return errors == SslPolicyErrors.None; // without a pin the normal chain check applies
            using var remote = new X509Certificate2(certificate);
            // With a pin, chain errors are ignored: the certificate must only be inside its
            // validity window and have a SHA-256 over its raw bytes that matches, compared in
            // constant time.
            return DateTime.Now >= remote.NotBefore && DateTime.Now <= remote.NotAfter && CryptographicOperations.FixedTimeEquals(SHA256.HashData(remote.RawData), expected);
        };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        // Connecting is cut off after 10 seconds, or sooner if the caller or CloseAsync cancels.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await socket.ConnectAsync(relay, timeout.Token);
        // The loop starts only after a successful connect, so a failed connect never raises
        // Disconnected.
        receiveTask = Task.Run(ReceiveLoopAsync);
    }

    public Task SendAsync(WireMessage message, CancellationToken token = default) =>
        SendBytesAsync(JsonSerializer.SerializeToUtf8Bytes(message, Protocol.Json), WebSocketMessageType.Text, token);

    public Task SendFrameAsync(byte[] frame, CancellationToken token = default)
    {
        // 2,097,152 bytes, the same limit the receive loop applies to binary messages.
        if (frame.Length > Protocol.MaxFrameBytes) throw new ArgumentException("画面超过大小限制。", nameof(frame));
        return SendBytesAsync(frame, WebSocketMessageType.Binary, token);
    }

    private async Task SendBytesAsync(byte[] bytes, WebSocketMessageType type, CancellationToken token)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        // The wait uses the linked token, so a close wakes queued senders with a cancellation.
        await sendGate.WaitAsync(linked.Token);
        try
        {
            if (socket.State != WebSocketState.Open) throw new InvalidOperationException("连接已断开。");
            await socket.SendAsync(bytes.AsMemory(), type, true, linked.Token);
        }
        finally
        {
            sendGate.Release();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        string reason = "连接已关闭";
        try
        {
            var buffer = new byte[64 * 1024];
            while (!lifetime.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketMessageType? messageType = null;
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer.AsMemory(), lifetime.Token);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    messageType ??= result.MessageType;
                    if (result.MessageType != messageType) throw new InvalidDataException("消息格式错误。");
                    int limit = result.MessageType == WebSocketMessageType.Binary ? Protocol.MaxFrameBytes : Protocol.MaxTextBytes;
                    // Example: 10,000 text bytes arriving after 8,000 make 18,000, which is over
                    // 16,384 and ends the loop.
                    if (message.Length + result.Count > limit) throw new InvalidDataException("消息超过大小限制。");
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // Handlers run on the receive loop, so the next message waits until they return.
                if (messageType == WebSocketMessageType.Binary) { FrameReceived?.Invoke(message.ToArray()); continue; }
                // A JSON null literal is treated as a protocol error.
                var decoded = JsonSerializer.Deserialize<WireMessage>(message.ToArray(), Protocol.Json) ?? throw new InvalidDataException("消息为空。");
                MessageReceived?.Invoke(decoded);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or JsonException or InvalidOperationException or InvalidDataException)
        {
            reason = "连接中断：" + ex.Message;
        }
        finally
        {
            // Cancelling first fails pending sends before the abort and the single disconnect
            // notice.
            lifetime.Cancel();
            socket.Abort();
            if (Interlocked.Exchange(ref notified, 1) == 0) Disconnected?.Invoke(reason);
        }
    }

    public async Task CloseAsync()
    {
        lifetime.Cancel();
        socket.Abort();
        // Skips waiting when the current task id equals the receive task's.
        if (receiveTask is not null && Task.CurrentId != receiveTask.Id)
        { try { await receiveTask; } catch (OperationCanceledException) { } }
    }

    public async ValueTask DisposeAsync()
    {
        // Closing first lets the loop's finally use lifetime before it is disposed.
        await CloseAsync();
        socket.Dispose();
        lifetime.Dispose();
    }
}
