using System.Drawing;
using Tesseract;

namespace ObraRex.Spike001.Services;

/// <summary>
/// Local English OCR through the Tesseract package and the tessdata_fast model in tessdataPath.
/// </summary>
public sealed class TesseractOcrEngine : IOcrEngine
{
    private readonly string tessdataPath;

    public TesseractOcrEngine(string tessdataPath)
    {
        this.tessdataPath = tessdataPath;
    }

    public string Name => "Tesseract (eng)";

    /// <summary>
    /// Runs on the thread pool, since recognising a full window takes seconds. A fresh engine per
    /// call keeps calls independent, as a Tesseract engine is not safe to share between threads.
    /// </summary>
    public Task<OcrResult> ExtractTextAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            using var engine = new TesseractEngine(tessdataPath, "eng", EngineMode.Default);
            using var image = Pix.LoadFromFile(imagePath);
            using var page = engine.Process(image);
            var text = page.GetText().Trim();
            var confidence = page.GetMeanConfidence();
            var lines = new List<OcrTextLine>();
            using var iterator = page.GetIterator();
            iterator.Begin();
            do
            {
                var lineText = iterator.GetText(PageIteratorLevel.TextLine)?.Trim();
                if (!string.IsNullOrEmpty(lineText))
                {
                    var bounds = iterator.TryGetBoundingBox(PageIteratorLevel.TextLine, out var box)
                        ? new Rectangle(box.X1, box.Y1, box.Width, box.Height)
                        : Rectangle.Empty;
                    lines.Add(new OcrTextLine(lineText, bounds));
                }
            }
            while (iterator.Next(PageIteratorLevel.TextLine));

            return new OcrResult(Name, text, confidence, lines, null);
        }, cancellationToken);
    }
}
