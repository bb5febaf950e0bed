using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ObraRex.Spike001.Services;

/// <summary>
/// Registers Ctrl + Shift + D for the whole desktop on the given window's handle.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int HotkeyId = 0x4442;
    private const int WmHotkey = 0x0312;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    // Holding the keys down sends one WM_HOTKEY, not a stream of repeats.
    private const uint ModNoRepeat = 0x4000;
    private const uint VirtualKeyD = 0x44;
    private readonly Window window;
    private HwndSource? source;
    private IntPtr handle;

    public HotkeyService(Window window)
    {
        this.window = window;
    }

    public event EventHandler? HotkeyPressed;

    /// <summary>
    /// Throws a Win32Exception when another program already holds the key.
    /// </summary>
    public void Register()
    {
        var windowHandle = new WindowInteropHelper(window).Handle;
        if (!RegisterHotKey(windowHandle, HotkeyId, ModControl | ModShift | ModNoRepeat, VirtualKeyD))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        handle = windowHandle;
        source = HwndSource.FromHwnd(handle);
        source.AddHook(WndProc);
    }

    public void Dispose()
    {
        source?.RemoveHook(WndProc);
        source = null;
        if (handle != IntPtr.Zero)
        {
            UnregisterHotKey(handle, HotkeyId);
            handle = IntPtr.Zero;
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            HotkeyPressed?.Invoke(this, EventArgs.Empty);
            handled = true;
        }

        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
