/*
 * The Shared library's short example: signs in with an SMS code, sends a message and a screen frame
 * between two relay connections, then signs out. Usage: SharedExample PHONE, then type the code.
 */
using TuneLink.Shared;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: SharedExample PHONE");
    return 2;
}
var config = AppConfig.Load();
using var account = new AccountClient(config);
try
{
    await account.SendCodeAsync(args[0]);
    Console.Write($"SMS code sent to {args[0]}; type it: ");
    var user = await account.LoginAsync(args[0], Console.ReadLine()?.Trim() ?? "");
    Console.WriteLine($"signed in: {user}");
}
catch (AccountServiceException error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

var message = new TaskCompletionSource<WireMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
var frame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
await using (var first = new RelayConnection())
await using (var second = new RelayConnection())
{
    first.FrameReceived += bytes => frame.TrySetResult(bytes);
    second.MessageReceived += received => message.TrySetResult(received);
    await first.ConnectAsync(config, account.AccessToken);
    await second.ConnectAsync(config);

    await first.SendAsync(new WireMessage { Type = "chat", Name = account.User!.Name, Message = "hello over the relay" });
    var received = await message.Task.WaitAsync(TimeSpan.FromSeconds(10));
    Console.WriteLine($"second connection received {received.Type} from {received.Name}: {received.Message}");

    await second.SendFrameAsync(ScreenFramePacket.Encode(0, 1, [0xff, 0xd8, 0xff, 0xe0, 0, 0x10, 0xff, 0xd9]));
    if (ScreenFramePacket.TryDecode(await frame.Task.WaitAsync(TimeSpan.FromSeconds(10)), out var decoded))
        Console.WriteLine($"first connection received frame: screen {decoded!.ScreenId}, revision {decoded.ScreenRevision}, {decoded.Jpeg.Length} JPEG bytes");

    await first.CloseAsync();
    await second.CloseAsync();
    Console.WriteLine("relay connections closed");
}
await account.LogoutAsync();
Console.WriteLine("signed out");
return 0;
