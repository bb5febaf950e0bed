namespace ObraRex.Spike001;

public sealed record DesktopBeastWindowCaptureDecision(
    bool IsDesktopBeastOwned,
    bool CanCapture,
    bool CanRememberAsTarget,
    string Reason)
{
    public static DesktopBeastWindowCaptureDecision ExternalAllowed { get; } =
        new(IsDesktopBeastOwned: false, CanCapture: true, CanRememberAsTarget: true, Reason: "External window allowed.");
}
