using System.Collections.Generic;

namespace ObraRex.Spike001;

/// <summary>
/// Signals is the metadata and OCR signals together, without repeats.
/// </summary>
public sealed record PrivacySignalResult(
    IReadOnlyList<string> Signals,
    IReadOnlyList<string> MetadataSignals,
    IReadOnlyList<string> OcrSignals)
{
    public bool HasSignals => Signals.Count > 0;
}
