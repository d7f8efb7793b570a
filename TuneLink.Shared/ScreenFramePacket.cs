/*
 * Wraps a JPEG screen capture in a 16-byte header and checks such packets on the way back, with
 * both directions enforcing the same id, revision and size rules.
 */
using System.Buffers.Binary;

namespace TuneLink.Shared;

public sealed record ScreenFrame(int ScreenId, long ScreenRevision, byte[] Jpeg);

public static class ScreenFramePacket
{
    /// <summary>
    /// Bytes 0–3 hold the TLC2 tag, 4–7 the screen id as little-endian Int32, 8–15 the revision as
    /// little-endian Int64, then the JPEG.
    /// </summary>
    public const int HeaderLength = 16;
    public static byte[] Encode(int screenId, long screenRevision, byte[] jpeg)
    {
        if (screenId is < 0 or > 63 || screenRevision < 1) throw new ArgumentOutOfRangeException(nameof(screenId));
        // The JPEG must start with the FF D8 marker and be at most 2,097,136 bytes, so the packet
        // fits in 2 MiB.
        if (jpeg.Length < 4 || jpeg.Length > Protocol.MaxFrameBytes - HeaderLength || jpeg[0] != 0xff || jpeg[1] != 0xd8) throw new ArgumentException("无效的屏幕 JPEG 数据。", nameof(jpeg));
        var result = new byte[HeaderLength + jpeg.Length];
        "TLC2"u8.CopyTo(result);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(4), screenId);
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(8), screenRevision);
        jpeg.CopyTo(result, HeaderLength);
        return result;
    }

    public static bool TryDecode(ReadOnlySpan<byte> packet, out ScreenFrame? frame)
    {
        // 20 bytes is the header plus Encode's four-byte JPEG minimum.
        frame = null; const int v2Minimum = HeaderLength + 4;
        if (packet.Length < v2Minimum || packet.Length > Protocol.MaxFrameBytes || !packet[..4].SequenceEqual("TLC2"u8)) return false;
        int screenId = BinaryPrimitives.ReadInt32LittleEndian(packet[4..]); long revision = BinaryPrimitives.ReadInt64LittleEndian(packet[8..]);
        if (screenId is < 0 or > 63 || revision < 1 || packet[HeaderLength] != 0xff || packet[HeaderLength + 1] != 0xd8) return false;
        frame = new(screenId, revision, packet[HeaderLength..].ToArray());
        return true;
    }
}
