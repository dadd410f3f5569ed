using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Dalvidex.PcClient.Shared;
using WinForms = System.Windows.Forms;

namespace Dalvidex.PcClient.Tray;

/// <summary>
/// Answers the service's screen request: the service runs in session 0 and can't see the user's
/// desktop, so the tray captures the primary screen, scales it to the asked width and sends it back.
/// </summary>
public sealed class ScreenCapture
{
    private readonly IpcClient _ipc;

    public ScreenCapture(IpcClient ipc)
    {
        _ipc = ipc;
        // The request arrives on the pipe's reading thread; the capture runs apart from it, so
        // messages behind it aren't held up.
        _ipc.ScreenRequested += (_, request) => _ = Task.Run(() => ReplyAsync(request));
    }

    private async Task ReplyAsync(IpcScreenRequest request)
    {
        ScreenDto? screen = null;
        try { screen = Capture(request.MaxWidth); }
        catch (Exception ex) { TrayLog.Write("screen capture failed: " + ex.Message); }
        // A failed capture is answered too (no screen), so the POS hears at once instead of at its timeout.
        await _ipc.SendAsync(new IpcMessage { Type = IpcMessageType.ScreenReply, RequestId = request.RequestId, Screen = screen });
    }

    /// <summary>
    /// The primary screen, no wider than <paramref name="maxWidth"/> (0 = full size), as JPEG: a
    /// desktop with games and video on it is many times smaller that way than as PNG.
    /// </summary>
    private static ScreenDto Capture(int maxWidth)
    {
        var bounds = WinForms.Screen.PrimaryScreen!.Bounds;
        using var full = new Bitmap(bounds.Width, bounds.Height);
        using (var g = Graphics.FromImage(full))
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);

        var width = maxWidth > 0 ? Math.Min(maxWidth, bounds.Width) : bounds.Width;
        var height = Math.Max(1, (int)Math.Round((double)bounds.Height * width / bounds.Width));
        using var scaled = new Bitmap(width, height);
        using (var g = Graphics.FromImage(scaled))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(full, 0, 0, width, height);
        }

        using var jpeg = new MemoryStream();
        scaled.Save(jpeg, ImageFormat.Jpeg);
        return new ScreenDto { Mime = "image/jpeg", Width = width, Height = height, ImageBase64 = Convert.ToBase64String(jpeg.ToArray()) };
    }
}
