/*
 * Decides whether a window belonging to the running process may be captured and remembered as a
 * target. Windows of any other process are allowed. The process's own windows pass only when the
 * title matches a known list exactly or contains one of a few keywords. All other own windows are
 * blocked and not remembered.
 */
using System.Diagnostics;

namespace ObraRex.Spike001.Services;

public static class DesktopBeastWindowCapturePolicy
{
    /// <summary>
    /// Each title is compared against the whole window title, ignoring case.
    /// </summary>
    private static readonly string[] StableWindowTitles =
    [
        "DesktopBeast v1.0 EA RC",
        "DesktopBeast v1.0 EA RC2",
        "DesktopBeast EA Beta",
        "DesktopBeast v1.0 EA RC Settings",
        "DesktopBeast v1.0 EA RC2 Settings",
        "DesktopBeast EA Beta Settings",
        "About DesktopBeast v1.0 EA RC",
        "About DesktopBeast v1.0 EA RC2",
        "About DesktopBeast EA Beta",
        "ArchiveBeast Library"
    ];

    public static DesktopBeastWindowCaptureDecision Classify(WindowInfo window)
    {
        if (!IsDesktopBeastOwnedWindow(window))
        {
            return DesktopBeastWindowCaptureDecision.ExternalAllowed;
        }

        if (IsStableDesktopBeastWindow(window))
        {
            return new DesktopBeastWindowCaptureDecision(
                IsDesktopBeastOwned: true,
                CanCapture: true,
                CanRememberAsTarget: true,
                Reason: "Stable DesktopBeast-owned window allowed for intentional capture: " + Describe(window));
        }

        return new DesktopBeastWindowCaptureDecision(
            IsDesktopBeastOwned: true,
            CanCapture: false,
            CanRememberAsTarget: false,
            Reason: "DesktopBeast transient/self-capture guard blocked foreground window: " + Describe(window));
    }

    public static bool IsRememberableCaptureTarget(WindowInfo window)
    {
        return Classify(window).CanRememberAsTarget;
    }

    private static bool IsDesktopBeastOwnedWindow(WindowInfo window)
    {
        // Ownership is judged by process name only, ignoring case, so another process with the
        // same name is treated as the app's own.
        var currentProcessName = Process.GetCurrentProcess().ProcessName;
        return string.Equals(window.ProcessName, currentProcessName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsStableDesktopBeastWindow(WindowInfo window)
    {
        foreach (var title in StableWindowTitles)
        {
            if (string.Equals(window.Title, title, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // After the exact titles, any own window whose title contains one of these words passes,
        // for example a title ending in "Viewer".
        return window.Title.Contains("ArchiveBeast", StringComparison.OrdinalIgnoreCase)
            || window.Title.Contains("Library", StringComparison.OrdinalIgnoreCase)
            || window.Title.Contains("Viewer", StringComparison.OrdinalIgnoreCase)
            || window.Title.Contains("Notices", StringComparison.OrdinalIgnoreCase);
    }

    private static string Describe(WindowInfo window)
    {
        return $"HWND {FormatHandle(window.Handle)}, process {window.ProcessName}, title \"{window.Title}\", class {window.Diagnostics.ClassName}";
    }

    private static string FormatHandle(IntPtr handle)
    {
        // Prints the handle as uppercase hex with a 0x prefix, for example 0x1A2B.
        return "0x" + handle.ToInt64().ToString("X");
    }
}
