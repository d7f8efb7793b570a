/*
 * Defines the single flat JSON message shape used for all relay traffic, along with the shared
 * serializer options, size limits and a settings loader. Load reads a settings file and
 * deserializes it with the same web-style options. It rejects a relay address that is not wss or
 * that carries user info. It also rejects a certificate fingerprint that is neither empty nor 64
 * hex characters, and an account address that fails ValidateAccountApiUrl, so callers get a config
 * only after all three checks pass.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TuneLink.Shared;

/// <summary>
/// Every message kind uses this one record: Type selects the meaning, and fields the kind doesn't
/// use stay null or zero.
/// </summary>
public sealed record WireMessage
{
    public string Type { get; init; } = "";
    public string? Room { get; init; }
    public string? Secret { get; init; }
    public string? Name { get; init; }
    public string? Message { get; init; }
    public string? Input { get; init; }
    public string? Button { get; init; }
    public string? DeviceId { get; init; }
    public string? DeviceKey { get; init; }
    public string? RequestId { get; init; }
    public string? ConnectionId { get; init; }
    public string? Uid { get; init; }
    public string? Code { get; init; }
    public string? AuthMode { get; init; }
    /// <summary>
    /// Fields marked like this are left out of the JSON when null, while the unmarked nullable
    /// fields are written out as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SameAccountAccess { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AccountDevice[]? Devices { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Remark { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LocalDeviceRemark { get; init; }
    public string? Stage { get; init; }
    public string? Preset { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VideoProtocol { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StreamId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sdp { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Candidate { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SdpMid { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SdpMLineIndex { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxBitrate { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxFramerate { get; init; }
    public string? TransferId { get; init; }
    public string? Kind { get; init; }
    public string? Sha256 { get; init; }
    /// <summary>
    /// These numeric and bool fields are non-nullable, so they are always written, as 0 or false,
    /// even in messages that never set them.
    /// </summary>
    public long Size { get; init; }
    public int Sequence { get; init; }
    public bool Success { get; init; }
    public bool AllowControl { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public int Key { get; init; }
    public int Delta { get; init; }
    public ScreenInfo[]? Screens { get; init; }
    public int ScreenId { get; init; }
    public long ScreenRevision { get; init; }
}

public static class Protocol
{
    /// <summary>
    /// Size limits in bytes: 2,097,152 for a frame and 16,384 for text.
    /// </summary>
    public const int MaxFrameBytes = 2 * 1024 * 1024;
    public const int MaxTextBytes = 16 * 1024;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so a JSON "type" fills Type.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);
}

public sealed class AppConfig
{
    /// <summary>
    /// These defaults apply to any property missing from the settings file.
    /// </summary>
    public string RelayUrl { get; init; } = "wss://127.0.0.1:39443/ws";
    public string CertificateSha256 { get; init; } = "";
    public string AccountApiUrl { get; init; } = "http://127.0.0.1:5173";

    public static AppConfig Load(string? path = null)
    {
        // A null path falls back to appsettings.json in the application's base directory.
        path ??= Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path)) throw new InvalidOperationException("缺少 appsettings.json 中继配置。");
        // Deserialize returns null when the file holds the JSON literal null, which is why a null
        // result throws here.
        var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Protocol.Json)
            ?? throw new InvalidOperationException("中继配置无效。");
        if (!Uri.TryCreate(config.RelayUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != "wss" || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidOperationException("中继地址必须是 wss:// 地址。");
        }

        // An empty fingerprint passes; any other value must be exactly 64 hex digits, in either
        // case.
        if (config.CertificateSha256.Length != 0
            && (config.CertificateSha256.Length != 64 || !config.CertificateSha256.All(Uri.IsHexDigit)))
        {
            throw new InvalidOperationException("服务器证书 SHA256 配置无效。");
        }

        ValidateAccountApiUrl(config.AccountApiUrl);
        return config;
    }

    internal static Uri ValidateAccountApiUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || uri.AbsolutePath != "/"
            || (uri.Scheme != Uri.UriSchemeHttps
                && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
        {
            throw new InvalidOperationException("账号服务公网地址必须使用 HTTPS，HTTP 仅允许本机回环地址。");
        }

        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }
}
