namespace ObraRex.Spike001;

/// <summary>
/// Image is null when no screenshot was taken (failed or skipped captures); FailureStage and
/// FailureReason are set only then.
/// </summary>
public sealed record CaptureArtifact(
    string CaptureId,
    CaptureStatus Status,
    CaptureRequest Request,
    WindowInfo Window,
    CaptureImage? Image,
    OcrResult Ocr,
    PrivacySignalResult Privacy,
    string MarkdownPath,
    string? FailureStage,
    string? FailureReason);
