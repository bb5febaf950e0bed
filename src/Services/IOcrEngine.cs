namespace ObraRex.Spike001.Services;

public interface IOcrEngine
{
    string Name { get; }

    Task<OcrResult> ExtractTextAsync(string imagePath, CancellationToken cancellationToken = default);
}
