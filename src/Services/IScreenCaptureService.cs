namespace ObraRex.Spike001.Services;

public interface IScreenCaptureService
{
    Task<CaptureImage> CaptureWindowAsync(WindowInfo window, string outputFolder, string captureId, CancellationToken cancellationToken = default);
}
