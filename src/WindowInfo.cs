using System;
using System.Drawing;

namespace ObraRex.Spike001;

/// <summary>
/// A snapshot of one top-level window; ProcessId is null for synthetic targets such as the
/// full-desktop fallback.
/// </summary>
public sealed record WindowInfo(
    IntPtr Handle,
    string Title,
    string ProcessName,
    int? ProcessId,
    Rectangle Bounds,
    WindowDiagnostics Diagnostics);
