/*
 * Renders a CaptureArtifact as a Markdown report and saves it to the artifact's MarkdownPath.
 * Write calls Build, which first works out the shared strings: the privacy signal lists, an OCR
 * status and a bounds flag. Build then appends, in order, a header of labelled lines, a fenced
 * evidence-envelope block, window diagnostics, an optional privacy warning, the extracted text and
 * a bullet list of OCR lines. The small helpers at the end format handles as hex, rectangles as
 * "X,Y WxH", and escape quoted envelope values.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace ObraRex.Spike001.Services;

public sealed class MarkdownExportService
{
    public void Write(CaptureArtifact artifact)
    {
        var markdown = Build(artifact);
        // Encoding.UTF8 makes File.WriteAllText emit a byte-order mark, and any existing file at
        // the path is overwritten.
        File.WriteAllText(artifact.MarkdownPath, markdown, Encoding.UTF8);
    }

    private static string Build(CaptureArtifact artifact)
    {
        // The combined list depends on HasSignals, while the metadata and OCR lists depend on
        // Any(). Empty lists print "none", and ["email","token"] prints "email, token".
        var privacySignals = artifact.Privacy.HasSignals ? string.Join(", ", artifact.Privacy.Signals) : "none";
        var metadataPrivacySignals = artifact.Privacy.MetadataSignals.Any()
            ? string.Join(", ", artifact.Privacy.MetadataSignals)
            : "none";
        var ocrPrivacySignals = artifact.Privacy.OcrSignals.Any()
            ? string.Join(", ", artifact.Privacy.OcrSignals)
            : "none";
        // Skipped takes priority. Otherwise a blank text or any note gives Partial, so
        // NoOpOcrEngine's result, which has text and a note, reports Partial. Only a non-blank
        // text with no note yields the literal "Success".
        var ocrStatus = artifact.Status == CaptureStatus.Skipped
            ? CaptureStatus.Skipped.ToString()
            : string.IsNullOrWhiteSpace(artifact.Ocr.Text) || !string.IsNullOrWhiteSpace(artifact.Ocr.Note)
                ? CaptureStatus.Partial.ToString()
                : "Success";
        // The flag is "yes" if at least one line has non-empty bounds. No lines at all gives "no".
        var hasBounds = artifact.Ocr.Lines.Any(line => !line.Bounds.IsEmpty) ? "yes" : "no";

        var builder = new StringBuilder();
        builder.AppendLine("# DesktopBeast Capture");
        builder.AppendLine();
        builder.AppendLine($"CaptureId: {artifact.CaptureId}");
        builder.AppendLine("Engine: DesktopBeast v1.0 EA RC2");
        builder.AppendLine("Suite: IxvoNex Suite");
        builder.AppendLine("Build: DesktopBeast v1.0 Early Access Release Candidate 2");
        builder.AppendLine($"User Trigger: {artifact.Request.Trigger}");
        builder.AppendLine($"Source App: {artifact.Window.ProcessName}");
        builder.AppendLine($"Process: {artifact.Window.ProcessName}");
        builder.AppendLine($"Window Title: {artifact.Window.Title}");
        // This uses a 12-hour clock with the AM/PM designator and the UTC offset, so the wording
        // follows the current culture.
        builder.AppendLine($"Captured: {artifact.Request.RequestedAt:yyyy-MM-dd h:mm tt zzz}");
        builder.AppendLine($"Capture Mode: {artifact.Request.Mode}");
        builder.AppendLine($"Capture Status: {artifact.Status}");
        // These lines appear only when a foreground window was recorded at trigger time. A null
        // selection reason prints the default acceptance sentence.
        if (artifact.Request.TriggerForegroundWindow is not null)
        {
            builder.AppendLine($"Trigger Foreground App: {artifact.Request.TriggerForegroundWindow.ProcessName}");
            builder.AppendLine($"Trigger Foreground Title: {artifact.Request.TriggerForegroundWindow.Title}");
            builder.AppendLine($"Trigger Foreground HWND: {FormatHandle(artifact.Request.TriggerForegroundWindow.Handle)}");
            builder.AppendLine($"Selected Capture App: {artifact.Window.ProcessName}");
            builder.AppendLine($"Selected Capture Title: {artifact.Window.Title}");
            builder.AppendLine($"Target Selection Fallback Used: {artifact.Request.TargetSelectionFallbackUsed}");
            builder.AppendLine($"Target Selection Reason: {artifact.Request.TargetSelectionReason ?? "Foreground window accepted as capture target."}");
        }
        builder.AppendLine($"Window Bounds: {artifact.Window.Bounds.X},{artifact.Window.Bounds.Y} {artifact.Window.Bounds.Width}x{artifact.Window.Bounds.Height}");
        builder.AppendLine($"Bounds Source: {artifact.Window.Diagnostics.BoundsSource}");
        // A null Image prints "unavailable" here. The same null check chooses between a file entry
        // and an empty list in companion_files.
        builder.AppendLine($"Image: {artifact.Image?.ImagePath ?? "unavailable"}");
        builder.AppendLine("Extraction: OCR");
        builder.AppendLine($"OCR Engine: {artifact.Ocr.EngineName}");
        builder.AppendLine($"OCR Status: {ocrStatus}");
        // P0 formats the nullable confidence as a whole percentage in the current culture, so
        // 0.873 shows as 87%. A null confidence prints "unavailable".
        builder.AppendLine($"OCR Confidence: {artifact.Ocr.Confidence?.ToString("P0") ?? "unavailable"}");
        builder.AppendLine($"OCR Lines: {artifact.Ocr.Lines.Count}");
        builder.AppendLine($"OCR Bounds Available: {hasBounds}");
        builder.AppendLine("OCR Privacy Scan: completed");
        if (!string.IsNullOrWhiteSpace(artifact.Ocr.Note))
        {
            builder.AppendLine($"OCR Note: {artifact.Ocr.Note}");
        }
        if (!string.IsNullOrWhiteSpace(artifact.FailureStage))
        {
            builder.AppendLine($"Failure Stage: {artifact.FailureStage}");
        }
        if (!string.IsNullOrWhiteSpace(artifact.FailureReason))
        {
            builder.AppendLine($"Failure Reason: {artifact.FailureReason}");
        }
        if (artifact.Status == CaptureStatus.Skipped)
        {
            // The reason falls back in three steps: the failure reason, then the target selection
            // reason, then a fixed sentence.
            builder.AppendLine($"Skip Reason: {artifact.FailureReason ?? artifact.Request.TargetSelectionReason ?? "Capture skipped before screenshot/OCR."}");
        }
        builder.AppendLine($"Privacy Signals: {privacySignals}");
        builder.AppendLine($"Metadata Privacy Signals: {metadataPrivacySignals}");
        builder.AppendLine($"OCR Privacy Signals: {ocrPrivacySignals}");
        builder.AppendLine("Redaction Policy: none / advisory only");
        builder.AppendLine();
        // Values in the envelope are wrapped in double quotes. Free-text values pass through
        // EscapeEnvelopeValue so that a quote in a title cannot end the string early. Ids, enum
        // names and constants are written unescaped.
        builder.AppendLine("```evidence-envelope");
        builder.AppendLine("evidence_envelope_version: \"0.1\"");
        builder.AppendLine();
        builder.AppendLine("artifact:");
        builder.AppendLine($"  artifact_id: \"{artifact.CaptureId}\"");
        builder.AppendLine("  artifact_type: \"desktop_capture\"");
        // "O" gives the round-trip ISO 8601 form with its offset, unlike the readable header
        // timestamp.
        builder.AppendLine($"  created_at: \"{artifact.Request.RequestedAt:O}\"");
        builder.AppendLine("  created_by_tool: \"DesktopBeast\"");
        builder.AppendLine("  tool_version: \"v1.0 EA RC2\"");
        builder.AppendLine($"  capture_status: \"{artifact.Status}\"");
        builder.AppendLine();
        builder.AppendLine("source:");
        builder.AppendLine("  source_type: \"desktop\"");
        builder.AppendLine($"  source_app: \"{EscapeEnvelopeValue(artifact.Window.ProcessName)}\"");
        builder.AppendLine($"  window_title: \"{EscapeEnvelopeValue(artifact.Window.Title)}\"");
        builder.AppendLine($"  capture_mode: \"{artifact.Request.Mode}\"");
        builder.AppendLine();
        builder.AppendLine("content:");
        builder.AppendLine("  primary_format: \"markdown\"");
        if (artifact.Image is not null)
        {
            builder.AppendLine("  companion_files:");
            // Only the file name is listed here, so the envelope does not carry the output folder
            // path.
            builder.AppendLine($"    - \"{EscapeEnvelopeValue(Path.GetFileName(artifact.Image.ImagePath))}\"");
        }
        else
        {
            builder.AppendLine("  companion_files: []");
        }
        builder.AppendLine($"  ocr_status: \"{ocrStatus}\"");
        builder.AppendLine($"  ocr_confidence: \"{artifact.Ocr.Confidence?.ToString("P0") ?? "unavailable"}\"");
        builder.AppendLine();
        builder.AppendLine("privacy:");
        builder.AppendLine("  privacy_scan_status: \"completed\"");
        builder.AppendLine($"  privacy_signals: \"{EscapeEnvelopeValue(privacySignals)}\"");
        builder.AppendLine($"  redaction_policy: \"advisory\"");
        builder.AppendLine("```");
        builder.AppendLine();
        builder.AppendLine("## Window Diagnostics");
        builder.AppendLine();
        // With a trigger window present, the lines below fall under the "Selected Capture Window"
        // subheading. Without one, they follow the section heading directly.
        if (artifact.Request.TriggerForegroundWindow is not null)
        {
            builder.AppendLine("### Trigger Foreground Window");
            builder.AppendLine();
            builder.AppendLine($"Foreground HWND At Trigger: {FormatHandle(artifact.Request.TriggerForegroundWindow.Handle)}");
            builder.AppendLine($"Foreground Process At Trigger: {artifact.Request.TriggerForegroundWindow.ProcessName}");
            builder.AppendLine($"Foreground Title At Trigger: {artifact.Request.TriggerForegroundWindow.Title}");
            builder.AppendLine($"Foreground Class At Trigger: {artifact.Request.TriggerForegroundWindow.Diagnostics.ClassName}");
            builder.AppendLine($"Foreground Bounds At Trigger: {FormatRect(artifact.Request.TriggerForegroundWindow.Bounds)}");
            builder.AppendLine($"Target Selection Fallback Used: {artifact.Request.TargetSelectionFallbackUsed}");
            builder.AppendLine($"Target Selection Reason: {artifact.Request.TargetSelectionReason ?? "Foreground window accepted as capture target."}");
            builder.AppendLine();
            builder.AppendLine("### Selected Capture Window");
            builder.AppendLine();
        }
        // Every line from here to the note describes artifact.Window, the window that was
        // captured.
        builder.AppendLine($"Foreground HWND: {FormatHandle(artifact.Window.Handle)}");
        builder.AppendLine($"Class Name: {artifact.Window.Diagnostics.ClassName}");
        builder.AppendLine($"Is Visible: {artifact.Window.Diagnostics.IsVisible}");
        builder.AppendLine($"Is Minimized: {artifact.Window.Diagnostics.IsMinimized}");
        builder.AppendLine($"Parent HWND: {FormatHandle(artifact.Window.Diagnostics.ParentHandle)}");
        builder.AppendLine($"Root HWND: {FormatHandle(artifact.Window.Diagnostics.RootHandle)}");
        builder.AppendLine($"Owner HWND: {FormatHandle(artifact.Window.Diagnostics.OwnerHandle)}");
        builder.AppendLine($"Shell HWND: {FormatHandle(artifact.Window.Diagnostics.ShellWindowHandle)}");
        builder.AppendLine($"GetWindowRect: {FormatRect(artifact.Window.Diagnostics.WindowRect)}");
        builder.AppendLine($"DWM Extended Frame Bounds: {FormatRect(artifact.Window.Diagnostics.DwmExtendedFrameBounds)}");
        if (!string.IsNullOrWhiteSpace(artifact.Window.Diagnostics.Note))
        {
            builder.AppendLine($"Diagnostics Note: {artifact.Window.Diagnostics.Note}");
        }
        builder.AppendLine();
        // The warning and the three signal lines are written only when HasSignals is true.
        if (artifact.Privacy.HasSignals)
        {
            builder.AppendLine("Private or sensitive content may be visible in this capture. Review before sharing.");
            builder.AppendLine($"Signals: {privacySignals}");
            builder.AppendLine($"Metadata Signals: {metadataPrivacySignals}");
            builder.AppendLine($"OCR Signals: {ocrPrivacySignals}");
            builder.AppendLine();
        }
        builder.AppendLine("---");
        builder.AppendLine();
        builder.AppendLine("## Captured Text");
        builder.AppendLine();
        // Blank or whitespace-only text is replaced by a fixed marker so the section is never
        // empty.
        builder.AppendLine(string.IsNullOrWhiteSpace(artifact.Ocr.Text) ? "(No text extracted.)" : artifact.Ocr.Text);

        // Each line's text becomes a Markdown bullet as is, without escaping.
        if (artifact.Ocr.Lines.Any())
        {
            builder.AppendLine();
            builder.AppendLine("## OCR Lines");
            builder.AppendLine();
            foreach (var line in artifact.Ocr.Lines)
            {
                builder.AppendLine($"- {line.Text}");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// The value is uppercase hex with no padding, so 6699 becomes 0x1A2B and a zero handle becomes
    /// 0x0.
    /// </summary>
    private static string FormatHandle(nint handle) => $"0x{handle.ToInt64():X}";

    /// <summary>
    /// A rectangle at (10,20) sized 800 by 600 prints "10,20 800x600".
    /// </summary>
    private static string FormatRect(System.Drawing.Rectangle rect) => $"{rect.X},{rect.Y} {rect.Width}x{rect.Height}";

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again; a"b\c becomes a\"b\\c. The value must be non-null because Replace is called
    /// on it.
    /// </summary>
    private static string EscapeEnvelopeValue(string value) =>
        value.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
