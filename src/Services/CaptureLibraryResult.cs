/*
 * Immutable result pairing capture records with scan counts and the subfolder setting.
 */
namespace ObraRex.Spike001.Services;

public sealed record CaptureLibraryResult(
    IReadOnlyList<CaptureRecord> Records,
    int ScannedMarkdownFiles,
    int RecognizedCaptures,
    bool IncludeSubfolders);
