/*
 * Satisfies IScreenCaptureService without taking a screenshot: it writes a text file named after
 * the capture id, recording the window title and the current time. It returns that path with zero
 * dimensions and the label "NoOp".
 */
using System.IO;

namespace ObraRex.Spike001.Services;

public sealed class NoOpCaptureService : IScreenCaptureService
{
    public Task<CaptureImage> CaptureWindowAsync(WindowInfo window, string outputFolder, string captureId, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(outputFolder, $"{captureId}_NoOpCapture.txt");
        File.WriteAllText(path, $"NoOp capture placeholder for '{window.Title}' at {DateTimeOffset.Now:O}");
        return Task.FromResult(new CaptureImage(path, 0, 0, "NoOp"));
    }
}
