using System.IO;

namespace ObraRex.Spike001.Services;

/// <summary>
/// A record, so settings loaded back from disk compare equal to the ones saved.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// Shown only: HotkeyService always registers Ctrl + Shift + D.
    /// </summary>
    public string CaptureHotkey { get; init; } = "Ctrl + Shift + D";

    public string OutputFolder { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DesktopBeast Captures");

    public bool OcrEnabled { get; init; } = true;

    public string OcrEngine { get; init; } = "Tesseract (eng)";

    public bool ShowCompletionWindow { get; init; } = true;

    public bool PrivacyWarningsEnabled { get; init; } = true;

    /// <summary>
    /// Empty until the user points the library at a folder of browser captures.
    /// </summary>
    public string BrowserCaptureFolder { get; init; } = string.Empty;
}
