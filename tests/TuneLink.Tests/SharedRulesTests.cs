/*
 * The Shared rules that need no server: the TLC2 screen-frame packet and the settings loader.
 */
using TuneLink.Shared;

namespace TuneLink.Tests;

public sealed class SharedRulesTests
{
    private static readonly byte[] Jpeg = [0xff, 0xd8, 1, 2, 3, 0xff, 0xd9];

    [Fact]
    public void ScreenFramePacketRoundTripKeepsIdRevisionAndJpeg()
    {
        Assert.True(ScreenFramePacket.TryDecode(ScreenFramePacket.Encode(63, 7, Jpeg), out var frame));
        Assert.Equal((63, 7L), (frame!.ScreenId, frame.ScreenRevision));
        Assert.Equal(Jpeg, frame.Jpeg);
    }

    [Fact]
    public void ScreenFramePacketEncodeRejectsBadIdRevisionAndJpeg()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenFramePacket.Encode(64, 1, Jpeg));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenFramePacket.Encode(-1, 1, Jpeg));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenFramePacket.Encode(0, 0, Jpeg));
        Assert.Throws<ArgumentException>(() => ScreenFramePacket.Encode(0, 1, [0x89, 0x50, 0x4e, 0x47]));
        Assert.Throws<ArgumentException>(() => ScreenFramePacket.Encode(0, 1, [0xff, 0xd8, 0]));
        var tooLong = new byte[2 * 1024 * 1024 - ScreenFramePacket.HeaderLength + 1];
        tooLong[0] = 0xff; tooLong[1] = 0xd8;
        Assert.Throws<ArgumentException>(() => ScreenFramePacket.Encode(0, 1, tooLong));
    }

    [Fact]
    public void ScreenFramePacketTryDecodeRefusesTagLengthIdAndRevision()
    {
        var packet = ScreenFramePacket.Encode(1, 1, Jpeg);
        var wrongTag = (byte[])packet.Clone(); wrongTag[3] = (byte)'1';
        var badId = (byte[])packet.Clone(); badId[4] = 64;
        var badRevision = (byte[])packet.Clone(); badRevision[8] = 0;
        foreach (var bad in new[] { wrongTag, packet[..19], badId, badRevision })
        {
            Assert.False(ScreenFramePacket.TryDecode(bad, out var frame));
            Assert.Null(frame);
        }
    }

    [Fact]
    public void AppConfigLoadFillsDefaultsForMissingProperties()
    {
        var config = AppConfig.Load(Settings($$"""{"certificateSha256": "{{new string('a', 64)}}"}"""));
        Assert.Equal("wss://127.0.0.1:39443/ws", config.RelayUrl);
        Assert.Equal(new string('a', 64), config.CertificateSha256);
        Assert.Equal("http://127.0.0.1:5173", config.AccountApiUrl);
    }

    [Theory]
    [InlineData("""{"relayUrl": "ws://127.0.0.1:39443/ws"}""")]
    [InlineData("""{"relayUrl": "wss://user:pass@127.0.0.1:39443/ws"}""")]
    [InlineData("""{"certificateSha256": "abc"}""")]
    [InlineData("""{"certificateSha256": "zzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzz"}""")]
    [InlineData("""{"accountApiUrl": "http://accounts.example.com"}""")]
    [InlineData("null")]
    public void AppConfigLoadRefusesBadSettings(string json) =>
        Assert.Throws<InvalidOperationException>(() => AppConfig.Load(Settings(json)));

    [Fact]
    public void AppConfigLoadRefusesMissingFile() =>
        Assert.Throws<InvalidOperationException>(() => AppConfig.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));

    private static string Settings(string json)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        return path;
    }
}
