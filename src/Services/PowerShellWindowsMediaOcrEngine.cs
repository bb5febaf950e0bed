using System.Diagnostics;

namespace ObraRex.Spike001.Services;

/// <summary>
/// Runs Windows.Media.Ocr through Windows PowerShell and the script at scriptPath, which writes
/// one recognised line per output line.
/// </summary>
public sealed class PowerShellWindowsMediaOcrEngine : IOcrEngine
{
    private readonly string scriptPath;

    public PowerShellWindowsMediaOcrEngine(string scriptPath)
    {
        this.scriptPath = scriptPath;
    }

    public string Name => "Windows.Media.Ocr (PowerShell)";

    public async Task<OcrResult> ExtractTextAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", scriptPath, "-ImagePath", imagePath })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        // Both streams are read at once, so a full error pipe cannot stall the script.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);

        if (process.ExitCode != 0)
        {
            return new OcrResult(Name, string.Empty, null, Array.Empty<OcrTextLine>(), $"Windows.Media.Ocr failed (exit code {process.ExitCode}): {(await error).Trim()}");
        }

        // Windows.Media.Ocr gives no confidence, and the script writes no positions.
        var lines = (await output)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => new OcrTextLine(line, System.Drawing.Rectangle.Empty))
            .ToList();
        return new OcrResult(Name, string.Join(Environment.NewLine, lines.Select(line => line.Text)), null, lines, null);
    }
}
