/*
 * Immutable record describing one capture request, with optional foreground-window and
 * target-selection details.
 */
using System;

namespace ObraRex.Spike001;

/// <summary>
/// Callers may omit the last three arguments; they default to null, null and false.
/// </summary>
public sealed record CaptureRequest(
    string CaptureId,
    string Trigger,
    string Mode,
    DateTimeOffset RequestedAt,
    WindowInfo? TriggerForegroundWindow = null,
    string? TargetSelectionReason = null,
    bool TargetSelectionFallbackUsed = false
);
