/*
 * Stand-in for the account service's SMS sign-in and for the relay, which can't be had here; it
 * serves only what AccountClient and RelayConnection call. Sign-in on http://127.0.0.1:5173: a code
 * is printed as "SMS <phone> <code>" instead of being texted, and a phone gets a user record at its
 * first login. Relay on wss://127.0.0.1:39443/ws, with the self-signed certificate beside this
 * file: every message goes unchanged to every other open connection.
 */
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var certificate = X509Certificate2.CreateFromPemFile(
    Path.Combine(AppContext.BaseDirectory, "relay-certificate.pem"), Path.Combine(AppContext.BaseDirectory, "relay-key.pem"));
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, 5173);
    kestrel.Listen(IPAddress.Loopback, 39443, listen => listen.UseHttps(certificate));
});
var app = builder.Build();

var gate = new object();
var codes = new Dictionary<string, (string Code, DateTimeOffset NextCode)>();
var users = new Dictionary<string, User>();
var sessions = new Dictionary<string, User>();
var peers = new Dictionary<WebSocket, SemaphoreSlim>();

// Same-origin policy: a POST must carry this service's own Origin.
app.Use(async (context, next) =>
{
    var request = context.Request;
    if (HttpMethods.IsPost(request.Method) && request.Headers.Origin != $"{request.Scheme}://{request.Host}")
        await Error(403, "ORIGIN_FORBIDDEN").ExecuteAsync(context);
    else await next(context);
});

var auth = app.MapGroup("/api/auth").RequireHost("*:5173");
auth.MapPost("/code", (SignIn body) =>
{
    if (!IsPhone(body.Phone)) return Error(400, "INVALID_PHONE");
    lock (gate)
    {
        var now = DateTimeOffset.UtcNow;
        if (codes.TryGetValue(body.Phone, out var sent) && sent.NextCode > now)
            return Error(429, "RATE_LIMITED", (int)Math.Ceiling((sent.NextCode - now).TotalSeconds));
        string code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        codes[body.Phone] = (code, now.AddSeconds(60));
        Console.WriteLine($"SMS {body.Phone} {code}");
        return Results.Json(new { retryAfter = 60 });
    }
});
auth.MapPost("/login", (SignIn body, HttpContext context) =>
{
    if (!IsPhone(body.Phone)) return Error(400, "INVALID_PHONE");
    string token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    User? user;
    lock (gate)
    {
        // A code is good for one login; a used one stays behind as "" so the rate limit holds.
        if (!codes.TryGetValue(body.Phone, out var sent) || sent.Code == "" || sent.Code != body.Code) return Error(400, "OTP_INVALID");
        codes[body.Phone] = ("", sent.NextCode);
        if (!users.TryGetValue(body.Phone, out user))
            users[body.Phone] = user = new(Guid.NewGuid().ToString("N"), RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString(),
                "用户" + body.Phone[^4..], body.Phone[..3] + "****" + body.Phone[^4..]);
        sessions[token] = user;
    }
    context.Response.Cookies.Append("tunelink_session", token, new() { Path = "/api/auth", HttpOnly = true, SameSite = SameSiteMode.Strict });
    return Results.Json(new { user });
});
auth.MapGet("/session", (HttpContext context) =>
{
    lock (gate) return Results.Json(new { user = SessionUser(context.Request.Cookies["tunelink_session"]) });
});
auth.MapPost("/logout", (HttpContext context) =>
{
    lock (gate) sessions.Remove(context.Request.Cookies["tunelink_session"] ?? "");
    context.Response.Cookies.Delete("tunelink_session", new() { Path = "/api/auth" });
    return Results.Json(new { });
});

app.UseWebSockets();
app.Map("/ws", async context =>
{
    // A bearer token is optional, but one that is given must be a signed-in session.
    string? authorization = context.Request.Headers.Authorization;
    bool allowed;
    lock (gate) allowed = authorization is null || authorization.StartsWith("Bearer ") && SessionUser(authorization[7..]) is not null;
    if (!context.WebSockets.IsWebSocketRequest || !allowed)
    {
        context.Response.StatusCode = allowed ? 400 : 401;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    lock (gate) peers[socket] = new(1, 1);
    try
    {
        var buffer = new byte[64 * 1024];
        while (true)
        {
            using var message = new MemoryStream();
            ValueWebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer.AsMemory(), context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            byte[] bytes = message.ToArray();
            KeyValuePair<WebSocket, SemaphoreSlim>[] others;
            lock (gate) others = peers.Where(peer => peer.Key != socket).ToArray();
            foreach (var (other, sending) in others)
            {
                await sending.WaitAsync();
                try { await other.SendAsync(bytes.AsMemory(), result.MessageType, true, default); }
                catch (Exception) { } // a peer that failed or went away is ended by its own loop
                finally { sending.Release(); }
            }
        }
    }
    catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
    finally { lock (gate) peers.Remove(socket); }
}).RequireHost("*:39443");

app.Run();

User? SessionUser(string? token) => token is not null && sessions.TryGetValue(token, out var user) ? user : null;

static bool IsPhone([NotNullWhen(true)] string? phone) => phone is { Length: 11 } && phone[0] == '1' && phone[1] is >= '3' and <= '9' && phone.All(char.IsAsciiDigit);

static IResult Error(int status, string code, int retryAfter = 0) => Results.Json(new { error = new { code, retryAfter } }, statusCode: status);

record SignIn(string? Phone, string? Code);

record User(string Id, string Uid, string Name, string PhoneMasked);
