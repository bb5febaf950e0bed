/*
 * Holds one capture's metadata and Markdown text as immutable strings, and derives display values
 * from them by falling back across fields when some are blank.
 */
using System;
using System.IO;

namespace ObraRex.Spike001;

public sealed record CaptureRecord(
    string CaptureType,
    string CaptureId,
    DateTimeOffset? CapturedAt,
    string SourceApp,
    string WindowTitle,
    string SourceUrl,
    string Platform,
    string Browser,
    string CaptureMode,
    string WordCount,
    string CaptureStatus,
    string OcrEngine,
    string OcrConfidence,
    string PrivacySignals,
    string MarkdownPath,
    string ImagePath,
    string MarkdownText)
{
    /// <summary>
    /// Checks the file system on every read, so the result can change if the image file is added or
    /// removed.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath) && File.Exists(ImagePath);
    public bool HasVisualCompanion => HasImage;
    public bool IsBrowserCapture => string.Equals(CaptureType, "Browser", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A value of "none" in any letter case counts as no signals.
    /// </summary>
    public bool HasPrivacySignals => !string.IsNullOrWhiteSpace(PrivacySignals) && !string.Equals(PrivacySignals, "none", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Falls back from window title to URL to source app.
    /// </summary>
    public string DisplayTitle =>
        string.IsNullOrWhiteSpace(WindowTitle)
            ? (string.IsNullOrWhiteSpace(SourceUrl) ? SourceApp : SourceUrl)
            : WindowTitle;

    /// <summary>
    /// A browser capture with no URL shows platform and browser joined; a blank browser leaves just
    /// the platform.
    /// </summary>
    public string DisplaySource =>
        IsBrowserCapture
            ? (string.IsNullOrWhiteSpace(SourceUrl) ? $"{Platform} {Browser}".Trim() : SourceUrl)
            : SourceApp;

    /// <summary>
    /// Uses a 12-hour clock with an AM/PM marker from the current culture.
    /// </summary>
    public string DisplayTime => CapturedAt?.ToString("yyyy-MM-dd h:mm tt") ?? "Unknown time";
}
