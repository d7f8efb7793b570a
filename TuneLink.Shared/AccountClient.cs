/*
 * Signs a user in by phone number and SMS code over JSON HTTP, and keeps the session only as a
 * cookie in an in-memory container. SendCodeAsync, LoginAsync, RefreshAsync and LogoutAsync each
 * take a single-entry semaphore, so only one request runs at a time. All of them go through
 * RequestAsync, which caps and parses each response and turns failures into
 * AccountServiceException with Chinese messages. A login or restore only counts when the returned
 * user passes ParseUser and exactly one well-formed session cookie is present; otherwise the
 * session is cleared. The wait before the next code is stored as a UTC deadline and read back as
 * whole seconds remaining.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TuneLink.Shared;

/// <summary>
/// The empty-string defaults mean an absent Id, Uid or Name fails ParseUser's checks instead of
/// arriving as null, while an absent PhoneMasked passes as empty.
/// </summary>
public sealed record AccountUser
{
    public string Id { get; init; } = "";
    public string Uid { get; init; } = "";
    public string Name { get; init; } = "";
    public string PhoneMasked { get; init; } = "";
}

public sealed class AccountServiceException : Exception
{
    /// <summary>
    /// Zero means no wait is known; SendCodeAsync uses a positive value to push back its own
    /// deadline.
    /// </summary>
    public AccountServiceException(string message, int retryAfterSeconds = 0) : base(message) => RetryAfterSeconds = retryAfterSeconds;
    public int RetryAfterSeconds { get; }
}

/// <summary>Stateful SMS-login client for the TuneLink account service.</summary>
public sealed class AccountClient : IDisposable
{
    private readonly Uri _origin;
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;
    /// <summary>
    /// Serialises every request, so one call's cookie check and User update never interleave with
    /// another call's.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTimeOffset _nextCodeRequest;
    private bool _disposed;

    public AccountClient(AppConfig config)
    {
        _origin = AppConfig.ValidateAccountApiUrl(config.AccountApiUrl);
        _http = new HttpClient(new HttpClientHandler
        {
            // CookieContainer is deliberately in memory and never persisted.
            CookieContainer = _cookies,
            UseCookies = true,
            AllowAutoRedirect = false,
            // Only loopback origins may go through a proxy; a remote account service is never proxied.
            UseProxy = !_origin.IsLoopback,
        }) { BaseAddress = _origin, Timeout = TimeSpan.FromSeconds(15) };
    }

    public AccountUser? User { get; private set; }
    /// <summary>
    /// This is null when signed out or disposed; otherwise it re-reads the cookie on each access,
    /// so it can be null while User is still set.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? AccessToken => User is null || _disposed ? null : ReadSessionToken();
    /// <summary>
    /// Example: a deadline 12.3 s away gives Ceiling 13; a deadline already past gives a negative
    /// value, which is clamped to 0.
    /// </summary>
    public int CodeRetryAfterSeconds => Math.Max(0, (int)Math.Ceiling((_nextCodeRequest - DateTimeOffset.UtcNow).TotalSeconds));

    public async Task SendCodeAsync(string phone, CancellationToken token = default)
    {
        // Validation runs before the gate is taken, so malformed input throws without a network
        // call.
        ValidatePhone(phone);
        await _gate.WaitAsync(token);
        try
        {
            using var response = await RequestAsync(HttpMethod.Post, "api/auth/code", new { phone = phone.Trim() }, token);
            // The value is used only when retryAfter is an integer from 0 to 86400; a missing,
            // non-integer or out-of-range value falls back to 60 s.
            int seconds = response.RootElement is { ValueKind: JsonValueKind.Object } root
                && root.TryGetProperty("retryAfter", out var value)
                && value.TryGetInt32(out int retryAfter)
                && retryAfter is >= 0 and <= 86400
                    ? retryAfter : 60;
            _nextCodeRequest = DateTimeOffset.UtcNow.AddSeconds(seconds);
        }
        catch (AccountServiceException error) when (error.RetryAfterSeconds > 0)
        {
            // A rejected request that carries a positive retryAfter still moves the deadline
            // before rethrowing, so CodeRetryAfterSeconds follows the server.
            _nextCodeRequest = DateTimeOffset.UtcNow.AddSeconds(error.RetryAfterSeconds);
            throw;
        }
        finally { _gate.Release(); }
    }

    public async Task<AccountUser> LoginAsync(string phone, string code, CancellationToken token = default)
    {
        ValidatePhone(phone);
        // The code must be exactly six ASCII digits; this is checked before any request is made.
        if (code.Length != 6 || !code.All(character => character >= '0' && character <= '9'))
            throw new AccountServiceException("请输入6位短信验证码。");
        await _gate.WaitAsync(token);
        try
        {
            using var response = await RequestAsync(HttpMethod.Post, "api/auth/login", new { phone = phone.Trim(), code }, token);
            var user = ParseUser(response.RootElement) ?? throw new AccountServiceException("账号服务未返回有效的用户资料。");
            // A profile alone is not enough: without exactly one valid session cookie, any partial
            // state is wiped and the login fails.
            if (ReadSessionToken() is null)
            {
                ClearSession();
                throw new AccountServiceException("账号服务未建立有效登录会话，请重新登录。");
            }
            // The token is checked after the cookie test, so a cancelled call throws before User
            // is assigned.
            token.ThrowIfCancellationRequested();
            User = user;
            return user;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Restores a session from the in-memory session cookie.</summary>
    public async Task<AccountUser?> RefreshAsync(CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            using var response = await RequestAsync(HttpMethod.Get, "api/auth/session", null, token);
            // A JSON null user yields null here, and the session is cleared; a missing user
            // property throws from ParseUser instead, leaving state untouched.
            var user = ParseUser(response.RootElement);
            if (user is null || ReadSessionToken() is null)
            {
                ClearSession();
                return null;
            }
            User = user;
            return user;
        }
        finally { _gate.Release(); }
    }

    public async Task LogoutAsync(CancellationToken token = default)
    {
        // This tracks whether the gate was acquired, so the finally block releases only what it
        // took; the local session is cleared even if waiting or the request fails.
        bool entered = false;
        try
        {
            await _gate.WaitAsync(token);
            entered = true;
            // The body is discarded; only success matters, and a failure still throws after the
            // session is cleared.
            using (await RequestAsync(HttpMethod.Post, "api/auth/logout", new { }, token)) { }
        }
        finally
        {
            ClearSession();
            if (entered) _gate.Release();
        }
    }

    private async Task<JsonDocument> RequestAsync(HttpMethod method, string path, object? body, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var request = new HttpRequestMessage(method, new Uri(_origin, path));
        request.Headers.Accept.ParseAdd("application/json");
        if (method == HttpMethod.Post)
        {
            // Same-Origin CSRF policy; no Authorization header is ever emitted by this client.
            request.Headers.Add("Origin", _origin.GetLeftPart(UriPartial.Authority));
            request.Content = JsonContent.Create<object?>(body, options: Protocol.Json);
        }
        // An HttpClient timeout surfaces as OperationCanceledException while the caller's token is
        // not cancelled, and is mapped to the timeout message; cancellation by the caller
        // propagates unchanged.
        try
        {
            // Reading headers first lets the body be streamed and cut off at 64 KiB instead of
            // being buffered whole.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            using var stream = await response.Content.ReadAsStreamAsync(token);
            using var bytes = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(buffer, token)) > 0)
            {
                // Example: 63 KiB already read plus a 4096-byte chunk exceeds 65536, so the
                // response is rejected.
                if (bytes.Length + read > 65536) throw new AccountServiceException("账号服务响应无效，请稍后重试。");
                bytes.Write(buffer, 0, read);
            }
            JsonDocument document;
            // Parsing happens before the status check, so a non-JSON error page yields the
            // invalid-response message, not a status-based one.
            try { document = JsonDocument.Parse(bytes.ToArray()); }
            catch (JsonException) { throw new AccountServiceException("账号服务响应无效，请稍后重试。"); }
            if (!response.IsSuccessStatusCode)
            {
                // The document is disposed here because it is not returned; on success the caller
                // owns it and disposes it with using.
                var error = BuildServiceError(response.StatusCode, document.RootElement);
                document.Dispose();
                throw error;
            }
            return document;
        }
        catch (HttpRequestException) { throw new AccountServiceException("无法连接账号服务，请检查网络和服务地址。"); }
        catch (IOException) { throw new AccountServiceException("账号服务连接中断，请稍后重试。"); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new AccountServiceException("账号服务请求超时，请稍后重试。"); }
    }

    private static AccountUser? ParseUser(JsonElement root)
    {
        // Rules: Id is non-blank and up to 128 characters, Uid is 6 or 8 ASCII digits, Name is
        // non-blank and up to 80, and PhoneMasked is non-null and up to 40.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("user", out var value)) throw new AccountServiceException("账号服务未返回用户资料。");
        if (value.ValueKind == JsonValueKind.Null) return null;
        AccountUser? user;
        try
        {
            user = value.Deserialize<AccountUser>(Protocol.Json);
        }
        catch (JsonException)
        {
            throw new AccountServiceException("账号服务返回的用户资料无效。");
        }
        if (user is null || string.IsNullOrWhiteSpace(user.Id) || user.Id.Length > 128
            || user.Uid is not { Length: 6 or 8 } || !user.Uid.All(char.IsAsciiDigit)
            || string.IsNullOrWhiteSpace(user.Name) || user.Name.Length > 80 || user.PhoneMasked is null || user.PhoneMasked.Length > 40)
            throw new AccountServiceException("账号服务返回的用户资料无效。");
        return user;
    }

    private static AccountServiceException BuildServiceError(HttpStatusCode status, JsonElement root)
    {
        string? code = null;
        int retryAfter = 0;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            if (error.TryGetProperty("code", out var value) && value.ValueKind == JsonValueKind.String) code = value.GetString();
            if (error.TryGetProperty("retryAfter", out var seconds) && seconds.TryGetInt32(out int retry) && retry is >= 0 and <= 86400) retryAfter = retry;
        }
        // Known error codes win over status, so OTP_INVALID sent with 429 still gets the code
        // message; only unknown codes fall through to 429, 401/403 or the generic text.
        string message = code switch
        {
            "INVALID_PHONE" => "请输入有效的中国大陆手机号。",
            "OTP_INVALID" => "验证码不正确或已失效，请重新获取。",
            "ORIGIN_FORBIDDEN" => "账号服务地址校验失败，请检查服务配置。",
            "SMS_NOT_CONFIGURED" or "AUTH_NOT_CONFIGURED" => "短信登录服务尚未配置完成。",
            _ when status == HttpStatusCode.TooManyRequests => "请求过于频繁，请稍后再试。",
            _ when status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "登录状态无效，请重新登录。",
            _ => "账号服务暂时不可用，请稍后重试。",
        };
        return new AccountServiceException(message, retryAfter);
    }

    /// <summary>
    /// Returns null unless exactly one unexpired tunelink_session cookie applies to the session
    /// path and its unescaped value is 43 letters, digits, '-' or '_'.
    /// </summary>
    private string? ReadSessionToken()
    {
        // Credentials exist only in the URL-scoped in-memory cookie.
        var matches = _cookies.GetCookies(new Uri(_origin, "api/auth/session")).Cast<Cookie>()
            .Where(cookie => cookie.Name == "tunelink_session" && !cookie.Expired).ToArray();
        if (matches.Length != 1) return null;
        string token;
        try { token = Uri.UnescapeDataString(matches[0].Value); }
        catch (UriFormatException) { return null; }
        return token.Length == 43 && token.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_') ? token : null;
    }

    private void ClearSession()
    {
        User = null;
        // Each cookie is marked expired and added back, so ReadSessionToken's expiry filter no
        // longer sees it.
        foreach (Cookie cookie in _cookies.GetAllCookies())
        {
            cookie.Expired = true;
            _cookies.Add(cookie);
        }
    }

    private static void ValidatePhone(string phone)
    {
        string value = phone.Trim();
        // The input is trimmed first, so "13800138000" with surrounding spaces passes, while a
        // second digit of 0–2 fails.
        if (value.Length != 11 || value[0] != '1' || value[1] is < '3' or > '9'
            || !value.All(character => character >= '0' && character <= '9'))
            throw new AccountServiceException("请输入有效的中国大陆手机号。");
    }

    public void Dispose()
    {
        // Repeated calls do nothing; afterwards AccessToken is null and RequestAsync throws
        // ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        ClearSession();
        _http.Dispose();
    }
}
