using System.Diagnostics;
using System.Drawing;
using ObraRex.Spike001;
using ObraRex.Spike001.Services;

namespace CaptureApp.Tests;

/// <summary>
/// Stands in for the Windows desktop: the foreground window is whatever the test sets.
/// </summary>
internal sealed class TestWindowInfoService(WindowInfo foreground) : IWindowInfoService
{
    public WindowInfo GetForegroundWindow() => foreground;
}

internal static class TestWindows
{
    public static WindowInfo Create(string title, string processName, string className = "Notepad", int handle = 0x1234) =>
        new(handle, title, processName, 42, new Rectangle(10, 20, 800, 600), new WindowDiagnostics(
            className, true, false, IntPtr.Zero, handle, IntPtr.Zero, 0x10, new Rectangle(10, 20, 800, 600), new Rectangle(10, 20, 800, 600), "DwmExtendedFrameBounds"));

    public static WindowInfo OwnWindow(string title) => Create(title, Process.GetCurrentProcess().ProcessName);

    /// <summary>
    /// Joined as App.CreateCoordinator joins it, with the NoOp screen and OCR services in place of
    /// GDI and Tesseract.
    /// </summary>
    public static CaptureCoordinator CreateCoordinator(string outputFolder, WindowInfo foreground) =>
        new(new TestWindowInfoService(foreground), new NoOpCaptureService(), new NoOpOcrEngine(), new PrivacySignalService(),
            new MarkdownExportService(), new LocalStorageService(new AppSettings { OutputFolder = outputFolder }));
}
