namespace ObraRex.Spike001;

public sealed record CaptureImage(string ImagePath, int Width, int Height, string CaptureMethod);
