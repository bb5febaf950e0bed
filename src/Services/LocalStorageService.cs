using System.IO;

namespace ObraRex.Spike001.Services;

public sealed class LocalStorageService
{
    private readonly AppSettings settings;

    public LocalStorageService(AppSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// Creates the folder when missing, so the first capture needs no setup.
    /// </summary>
    public string GetSpikeOutputFolder()
    {
        Directory.CreateDirectory(settings.OutputFolder);
        return settings.OutputFolder;
    }

    /// <summary>
    /// Names the note "{captureId}_{Mode}.md", e.g. dbd-20240101-120000-a1b_Active Window.md; the
    /// screenshot beside it is "{captureId}_ActiveWindow.png", which the library pairs with it.
    /// </summary>
    public string GetMarkdownPath(string outputFolder, CaptureRequest request, WindowInfo window)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string($"{request.CaptureId}_{request.Mode}".Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        return Path.Combine(outputFolder, name + ".md");
    }
}
