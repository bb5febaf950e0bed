namespace ObraRex.Spike001;

public enum CaptureStatus
{
    Captured,
    NoText,
    Partial,
    Failed,
    Skipped
}
