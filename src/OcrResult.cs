using System.Collections.Generic;

namespace ObraRex.Spike001;

/// <summary>
/// Confidence is a fraction from 0 to 1, or null when the engine gives none; a non-empty Note
/// marks the run as partial.
/// </summary>
public sealed record OcrResult(
    string EngineName,
    string Text,
    float? Confidence,
    IReadOnlyList<OcrTextLine> Lines,
    string? Note);
