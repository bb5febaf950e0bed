/*
 * Chooses which window a capture should target from the current foreground window, and records
 * why. The taskbar is replaced by the last remembered ordinary window or, if there is none, a
 * synthetic full-desktop window. The desktop surface always becomes the full desktop, and the
 * capture policy may block the process's own windows. Anything else is accepted and, when it
 * qualifies, remembered. The remembered window is per-instance state, so falling back to it works
 * only when the same selector is reused across calls.
 */
using System.Windows.Forms;

namespace ObraRex.Spike001.Services;

public sealed class CaptureTargetSelector
{
    /// <summary>
    /// Set only through Remember, so it holds a window with a non-zero handle, a positive size, no
    /// shell class and policy approval.
    /// </summary>
    private WindowInfo? lastValidNonShellWindow;

    public WindowInfo Resolve(WindowInfo foregroundWindow)
        => ResolveWithDiagnostics(foregroundWindow).SelectedWindow;

    public CaptureTargetDecision ResolveWithDiagnostics(WindowInfo foregroundWindow)
    {
        // The taskbar is checked before the desktop surface, and both before the capture policy,
        // so shell windows are never classified by the policy.
        if (IsTaskbarWindow(foregroundWindow))
        {
            if (lastValidNonShellWindow is not null)
            {
                // Returns a copy of the remembered window with the fallback note appended; the
                // stored window itself is unchanged.
                var selectedFallback = WithDiagnosticNote(
                    lastValidNonShellWindow,
                    $"Target selection fallback: ignored foreground shell/taskbar window {Describe(foregroundWindow)} and used last valid non-shell foreground window.");
                return new CaptureTargetDecision(foregroundWindow, selectedFallback, true, "Ignored foreground shell/taskbar window and used last valid non-shell foreground window.");
            }

            var desktopFallback = CreateDesktopFallback($"Target selection fallback: ignored foreground shell/taskbar window {Describe(foregroundWindow)} and captured the full desktop because no previous non-shell target was available.");
            return new CaptureTargetDecision(foregroundWindow, desktopFallback, true, "Ignored foreground shell/taskbar window and used full desktop because no previous non-shell target was available.");
        }

        if (IsDesktopSurface(foregroundWindow))
        {
            var desktopFallback = CreateDesktopFallback($"Target selection fallback: foreground desktop shell surface {Describe(foregroundWindow)} was captured as the full desktop.");
            return new CaptureTargetDecision(foregroundWindow, desktopFallback, true, "Foreground desktop shell surface captured as full desktop.");
        }

        var captureDecision = DesktopBeastWindowCapturePolicy.Classify(foregroundWindow);
        // A blocked window is returned with its reason noted but is not remembered, and the
        // coordinator writes a Skipped note for it.
        if (!captureDecision.CanCapture)
        {
            var blockedWindow = WithDiagnosticNote(foregroundWindow, captureDecision.Reason);
            return new CaptureTargetDecision(foregroundWindow, blockedWindow, false, captureDecision.Reason, CaptureBlocked: true, SkipReason: captureDecision.Reason);
        }

        if (IsValidNonShellWindow(foregroundWindow))
        {
            Remember(foregroundWindow);
        }

        // For the process's own allowed windows, the policy's reason is kept so the decision names
        // the rule that let the window through.
        return new CaptureTargetDecision(foregroundWindow, foregroundWindow, false, captureDecision.IsDesktopBeastOwned ? captureDecision.Reason : "Foreground window accepted as capture target.");
    }

    /// <summary>
    /// Windows that fail the same checks are ignored here, and the previously remembered window is
    /// kept.
    /// </summary>
    public void Remember(WindowInfo window)
    {
        if (IsValidNonShellWindow(window))
        {
            lastValidNonShellWindow = window;
        }
    }

    public static bool IsShellOrDesktopWindow(WindowInfo window)
    {
        return IsTaskbarWindow(window) || IsDesktopSurface(window);
    }

    public static bool IsTaskbarWindow(WindowInfo window)
    {
        return IsClass(window, "Shell_TrayWnd") || IsClass(window, "Shell_SecondaryTrayWnd");
    }

    public static bool IsDesktopSurface(WindowInfo window)
    {
        return IsClass(window, "WorkerW") || IsClass(window, "Progman");
    }

    private static bool IsValidNonShellWindow(WindowInfo window)
    {
        // A zero handle, as on the desktop fallback, is never remembered.
        if (window.Handle == IntPtr.Zero || window.Bounds.Width <= 0 || window.Bounds.Height <= 0)
        {
            return false;
        }

        if (IsShellOrDesktopWindow(window))
        {
            return false;
        }

        return DesktopBeastWindowCapturePolicy.IsRememberableCaptureTarget(window);
    }

    private static bool IsClass(WindowInfo window, string className)
    {
        return string.Equals(window.Diagnostics.ClassName, className, StringComparison.OrdinalIgnoreCase);
    }

    private static WindowInfo CreateDesktopFallback(string note)
    {
        // The virtual screen spans all monitors, and its left and top can be negative on
        // multi-monitor setups. It is in pixels, as BitBlt takes them; WPF's SystemParameters
        // give device-independent units, too small above 100% display scaling.
        var bounds = SystemInformation.VirtualScreen;
        var diagnostics = new WindowDiagnostics(
            "DesktopFallback",
            IsVisible: true,
            IsMinimized: false,
            ParentHandle: IntPtr.Zero,
            OwnerHandle: IntPtr.Zero,
            RootHandle: IntPtr.Zero,
            ShellWindowHandle: IntPtr.Zero,
            WindowRect: bounds,
            DwmExtendedFrameBounds: bounds,
            BoundsSource: "VirtualScreen",
            Note: note);

        // The zero handle keeps this synthetic window out of the remembered slot.
        return new WindowInfo(IntPtr.Zero, "Full desktop capture", "Desktop", null, bounds, diagnostics);
    }

    private static WindowInfo WithDiagnosticNote(WindowInfo window, string note)
    {
        // Notes accumulate: an existing note is kept and the new one is appended after a space.
        var existingNote = window.Diagnostics.Note;
        var newNote = string.IsNullOrWhiteSpace(existingNote) ? note : existingNote + " " + note;
        var diagnostics = window.Diagnostics with { Note = newNote };
        return window with { Diagnostics = diagnostics };
    }

    private static string Describe(WindowInfo window)
    {
        return $"{window.Diagnostics.ClassName}/{window.ProcessName}/{window.Title}";
    }
}
