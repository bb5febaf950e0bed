using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace ObraRex.Spike001.Services;

/// <summary>
/// Copies the window's screen area, so whatever covers the window at that moment is captured too.
/// </summary>
public sealed class GdiBitBltCaptureService : IScreenCaptureService
{
    private const int SrcCopy = 0x00CC0020;
    private const int CaptureBlt = 0x40000000;

    public Task<CaptureImage> CaptureWindowAsync(WindowInfo window, string outputFolder, string captureId, CancellationToken cancellationToken = default)
    {
        // "_ActiveWindow" pairs the PNG with the note LocalStorageService names for the same id.
        var path = Path.Combine(outputFolder, $"{captureId}_ActiveWindow.png");
        return Task.Run(() => Capture(window.Bounds, path), cancellationToken);
    }

    private static CaptureImage Capture(Rectangle bounds, string path)
    {
        // Empty bounds mean there is nothing on screen to copy (a minimized window); throwing lets
        // the coordinator write a Failed note.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            throw new InvalidOperationException($"Window bounds {bounds.Width}x{bounds.Height} are empty; the window may be minimized.");
        }

        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            var target = graphics.GetHdc();
            var screen = GetDC(IntPtr.Zero);
            try
            {
                if (!BitBlt(target, 0, 0, bounds.Width, bounds.Height, screen, bounds.X, bounds.Y, SrcCopy | CaptureBlt))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screen);
                graphics.ReleaseHdc(target);
            }
        }

        bitmap.Save(path, ImageFormat.Png);
        return new CaptureImage(path, bounds.Width, bounds.Height, "GDI BitBlt");
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool BitBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int rasterOperation);
}
