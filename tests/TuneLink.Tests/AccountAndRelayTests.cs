/*
 * Sign-in and the relay through AccountClient and RelayConnection against the stand-ins. Each
 * phone may ask for one code a minute, so every test signs in with a phone of its own.
 */
using System.Net.WebSockets;
using TuneLink.Shared;

namespace TuneLink.Tests;

public sealed class AccountAndRelayTests(StandIns standIns) : IClassFixture<StandIns>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task SignInSendsCodeLogsInRefreshesAndLogsOut()
    {
        using var account = new AccountClient(standIns.Config);
        var user = await SignIn(account, "13800000001");
        Assert.Equal("138****0001", user.PhoneMasked);
        Assert.Equal(user, await account.RefreshAsync());
        Assert.Equal(43, account.AccessToken?.Length);
        await account.LogoutAsync();
        Assert.Null(account.AccessToken);
        Assert.Null(await account.RefreshAsync());
    }

    [Fact]
    public async Task AccountClientErrorPaths()
    {
        const string phone = "13800000002";
        using var account = new AccountClient(standIns.Config);
        await account.SendCodeAsync(phone);
        string wrongCode = standIns.CodeFor(phone) == "000000" ? "000001" : "000000";
        var wrong = await Assert.ThrowsAsync<AccountServiceException>(() => account.LoginAsync(phone, wrongCode));
        Assert.Equal("验证码不正确或已失效，请重新获取。", wrong.Message);

        // A second client has no deadline of its own until the server's 429 gives it one.
        using var again = new AccountClient(standIns.Config);
        var limited = await Assert.ThrowsAsync<AccountServiceException>(() => again.SendCodeAsync(phone));
        Assert.Equal("请求过于频繁，请稍后再试。", limited.Message);
        Assert.InRange(limited.RetryAfterSeconds, 1, 60);
        Assert.InRange(again.CodeRetryAfterSeconds, limited.RetryAfterSeconds - 1, limited.RetryAfterSeconds);

        // A disposed client can make no request, so these messages come from the checks before one.
        var disposed = new AccountClient(standIns.Config);
        disposed.Dispose();
        Assert.Equal("请输入有效的中国大陆手机号。", (await Assert.ThrowsAsync<AccountServiceException>(() => disposed.SendCodeAsync("12800000000"))).Message);
        Assert.Equal("请输入有效的中国大陆手机号。", (await Assert.ThrowsAsync<AccountServiceException>(() => disposed.LoginAsync("1380000000", "123456"))).Message);
        Assert.Equal("请输入6位短信验证码。", (await Assert.ThrowsAsync<AccountServiceException>(() => disposed.LoginAsync(phone, "12345"))).Message);
    }

    [Fact]
    public async Task RelayCarriesMessagesAndFramesBetweenConnections()
    {
        using var account = new AccountClient(standIns.Config);
        await SignIn(account, "13800000003");
        var message = new TaskCompletionSource<WireMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var frame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        int disconnects = 0;
        await using var first = new RelayConnection();
        await using var second = new RelayConnection();
        first.FrameReceived += bytes => frame.TrySetResult(bytes);
        first.Disconnected += _ => Interlocked.Increment(ref disconnects);
        second.MessageReceived += received => message.TrySetResult(received);
        await first.ConnectAsync(standIns.Config, account.AccessToken);
        await second.ConnectAsync(standIns.Config);

        await first.SendAsync(new WireMessage { Type = "chat", Message = "hello" });
        var received = await message.Task.WaitAsync(Wait);
        Assert.Equal(("chat", "hello"), (received.Type, received.Message));
        await second.SendFrameAsync(ScreenFramePacket.Encode(2, 5, [0xff, 0xd8, 1, 0xff, 0xd9]));
        Assert.True(ScreenFramePacket.TryDecode(await frame.Task.WaitAsync(Wait), out var decoded));
        Assert.Equal((2, 5L, 5), (decoded!.ScreenId, decoded.ScreenRevision, decoded.Jpeg.Length));

        // A text message over 16 KB ends the receiving loop as a broken connection, and closing it raises nothing.
        var broken = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        second.Disconnected += reason => broken.TrySetResult(reason);
        await first.SendAsync(new WireMessage { Type = "chat", Message = new string('x', 20_000) });
        Assert.Equal("连接中断：消息超过大小限制。", await broken.Task.WaitAsync(Wait));
        await second.CloseAsync();

        await using var stranger = new RelayConnection();
        var refused = await Assert.ThrowsAsync<WebSocketException>(() => stranger.ConnectAsync(standIns.Config, new string('A', 43)));
        Assert.Contains("401", refused.Message);
        await using var wrongPin = new RelayConnection();
        var config = new AppConfig { RelayUrl = standIns.Config.RelayUrl, CertificateSha256 = new string('0', 64) };
        await Assert.ThrowsAsync<WebSocketException>(() => wrongPin.ConnectAsync(config));

        await first.CloseAsync();
        await first.CloseAsync();
        Assert.Equal(1, disconnects);
    }

    private async Task<AccountUser> SignIn(AccountClient account, string phone)
    {
        await account.SendCodeAsync(phone);
        return await account.LoginAsync(phone, standIns.CodeFor(phone));
    }
}
