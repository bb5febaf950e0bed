namespace ObraRex.Spike001;

/// <summary>
/// A blocked decision still carries the selected window, so the skip can be written as a
/// diagnostic note.
/// </summary>
public sealed record CaptureTargetDecision(
    WindowInfo TriggerForegroundWindow,
    WindowInfo SelectedWindow,
    bool FallbackUsed,
    string Reason,
    bool CaptureBlocked = false,
    string? SkipReason = null);
