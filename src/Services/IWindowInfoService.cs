namespace ObraRex.Spike001.Services;

public interface IWindowInfoService
{
    WindowInfo GetForegroundWindow();
}
