/*
 * Satisfies IOcrEngine without reading the image: it returns fixed text, no confidence, no lines
 * and a note, which MarkdownExportService reports as Partial.
 */
namespace ObraRex.Spike001.Services;

public sealed class NoOpOcrEngine : IOcrEngine
{
    public string Name => nameof(NoOpOcrEngine);

    public Task<OcrResult> ExtractTextAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new OcrResult(
            Name,
            "NoOp OCR: text extraction was not attempted in this pipeline test.",
            null,
            new List<OcrTextLine>(),
            "OCR engine unavailable; image and metadata saved successfully."));
    }
}
