using System;
using System.Drawing;

namespace ObraRex.Spike001;

/// <summary>
/// What Win32 reported about a window when it was read; Note collects selection and failure
/// remarks.
/// </summary>
public sealed record WindowDiagnostics(
    string ClassName,
    bool IsVisible,
    bool IsMinimized,
    IntPtr ParentHandle,
    IntPtr RootHandle,
    IntPtr OwnerHandle,
    IntPtr ShellWindowHandle,
    Rectangle WindowRect,
    Rectangle DwmExtendedFrameBounds,
    string BoundsSource,
    string? Note = null);
