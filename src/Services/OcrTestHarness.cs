using System.IO;
using System.Text;

namespace ObraRex.Spike001.Services;

/// <summary>
/// Runs one engine on one image for --ocr-test and reports the result as plain text.
/// </summary>
public sealed class OcrTestHarness
{
    private readonly IOcrEngine ocrEngine;

    public OcrTestHarness(IOcrEngine ocrEngine)
    {
        this.ocrEngine = ocrEngine;
    }

    /// <summary>
    /// Never throws: App awaits this in an async void OnStartup, where an exception would end the
    /// program without a report.
    /// </summary>
    public async Task<string> RunAsync(string imagePath)
    {
        var report = new StringBuilder();
        report.AppendLine($"OCR Engine: {ocrEngine.Name}");
        report.AppendLine($"Image: {imagePath}");
        if (!File.Exists(imagePath))
        {
            report.AppendLine("Result: image not found.");
            return report.ToString();
        }

        OcrResult result;
        try
        {
            result = await ocrEngine.ExtractTextAsync(imagePath);
        }
        catch (Exception ex)
        {
            report.AppendLine($"Result: the image could not be read. {ex.Message}");
            return report.ToString();
        }

        report.AppendLine($"OCR Confidence: {result.Confidence?.ToString("P0") ?? "unavailable"}");
        report.AppendLine($"OCR Lines: {result.Lines.Count}");
        report.AppendLine($"OCR Note: {result.Note ?? "none"}");
        report.AppendLine("Text:");
        report.AppendLine(result.Text);
        return report.ToString();
    }
}
