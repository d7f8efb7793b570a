/*
 * Checks the real capture path end to end against a window it owns. It shows a small opaque dialog
 * and waits for the dialog's Shown event, so the window exists and has painted. It captures only
 * that dialog's client area, and only after confirming the dialog is in the foreground and lies
 * wholly on one monitor. It then verifies the JPEG's format, size and centre colour. The same
 * bytes then go through a JSON base64 round trip and a ScreenFramePacket encode/decode. Run
 * returns 0 only if every step passes; any exception is printed as FAIL and the result stays 1.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using TuneLink.Customer;
using TuneLink.Shared;

namespace TuneLink.DesktopHost;

internal static class NativeCaptureTest
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    internal static int Run()
    {
        // Starts as failure, and only the last step of the Shown handler sets it to 0, so a dialog
        // that closes for any other reason reports failure.
        var exitCode = 1;
        // The solid background (R 210, G 42, B 48) is the pattern the centre-pixel check looks
        // for, and TopMost with CenterScreen help the dialog pass the foreground and on-screen
        // checks.
        var form = new Form
        {
            Text = "直播助理 · 本机截图链路验证",
            ClientSize = new Size(480, 240),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            TopMost = true,
            BackColor = Color.FromArgb(210, 42, 48),
            ShowInTaskbar = false,
        };
        try
        {
            form.Shown += async (_, _) =>
            {
                try
                {
                    form.Activate();
                    // Gives activation and the first paint time to finish before the foreground
                    // check and the capture.
                    await Task.Delay(300);
                    // Refuses to capture while another window is in front, since the pixels read
                    // would then not be the test pattern.
                    if (GetForegroundWindow() != form.Handle)
                    {
                        throw new InvalidOperationException("测试窗未在前台，未采集。");
                    }
                    var bounds = form.RectangleToScreen(form.ClientRectangle);
                    // Contains needs the whole rectangle inside one screen's bounds, so a dialog
                    // that spans two monitors also fails here.
                    if (!Screen.AllScreens.Any(s => s.Bounds.Contains(bounds)))
                    {
                        throw new InvalidOperationException("测试窗口超出显示器，未采集。");
                    }

                    var jpeg = ScreenCapture.CaptureJpeg(bounds, 1280, 720, 50);
                    using var stream = new MemoryStream(jpeg);
                    using var bitmap = new Bitmap(stream);
                    // The 480×240 client area is expected back at its exact size, which means it
                    // is not scaled down under the 1280×720 limits.
                    if (bitmap.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid || bitmap.Size != form.ClientSize)
                    {
                        throw new InvalidOperationException("截图 JPEG 尺寸无效。");
                    }
                    // JPEG compression is intentionally not compared byte-for-byte against the GDI pixel.
                    var centre = bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2);
                    // With a background of 210/42/48, these bounds leave about 40–50 levels of
                    // slack on each channel for JPEG loss.
                    if (centre.R < 170 || centre.G > 90 || centre.B > 100)
                    {
                        throw new InvalidOperationException("真实 GDI 采集未读到自有测试图案。");
                    }
                    // Drive the host's production stdio projection and the shared TLC2 frame decoder.
                    var wire = JsonSerializer.Serialize(new
                    {
                        type = "frame",
                        sessionId = Guid.NewGuid().ToString(),
                        screenId = 0,
                        screenRevision = 1,
                        width = bitmap.Width,
                        height = bitmap.Height,
                        mime = "image/jpeg",
                        data = Convert.ToBase64String(jpeg),
                    });
                    // Parsing the serialized message and reading "data" back shows that the base64
                    // payload survives the JSON path.
                    using var document = JsonDocument.Parse(wire);
                    var data = document.RootElement.GetProperty("data").GetString()!;
                    var packet = ScreenFramePacket.Encode(0, 1, jpeg);
                    // Both round trips must return exactly the original JPEG bytes, byte for byte.
                    if (!Convert.FromBase64String(data).SequenceEqual(jpeg) || !ScreenFramePacket.TryDecode(packet, out var decoded) ||
                        decoded is null || !decoded.Jpeg.SequenceEqual(jpeg))
                    {
                        throw new InvalidOperationException("stdio base64 / TLC2 往返不一致。");
                    }
                    Console.WriteLine("PASS 真实显示器枚举");
                    Console.WriteLine("PASS 真实 GDI 只采集自有不透明窗口");
                    Console.WriteLine("PASS 真实 JPEG 编码与像素/尺寸回读");
                    Console.WriteLine("PASS stdio JSON base64 与 TLC2 字节往返");
                    Console.WriteLine($"PASS 4/4; {bitmap.Width}x{bitmap.Height}, {jpeg.Length} JPEG bytes; no SendInput, no network, no image saved");
                    exitCode = 0;
                }
                catch (Exception error)
                {
                    Console.Error.WriteLine($"FAIL {error.GetType().Name}: {error.Message}");
                }
                finally
                {
                    // Closing the dialog in finally ends Application.Run on pass and on failure
                    // alike, so the process never waits on an open window.
                    form.Close();
                }
            };
            Application.Run(form);
            return exitCode;
        }
        finally
        {
            form.Dispose();
        }
    }
}
