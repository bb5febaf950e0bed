/*
 * Three tests run an image through OcrTestHarness and check the text report it returns. They cover
 * the bundled Tesseract engine, the PowerShell Windows.Media engine and the NoOp engine. The
 * PowerShell test runs a stub powershell.exe found through PATH. It also checks that a script
 * failure comes back as an empty result with a note, not an exception. A missing image must
 * likewise show up in the report text.
 */
using ObraRex.Spike001.Services;

namespace CaptureApp.Tests;

public sealed class OcrTests
{
    private static readonly string SampleImage = Path.Combine(AppContext.BaseDirectory, "ocr-sample.png");

    /// <summary>
    /// Resolved once for the class by walking up from the test output folder.
    /// </summary>
    private static readonly string SourceFolder = FindSourceFolder();

    [Fact]
    public async Task TesseractReportsTheImageText()
    {
        // The same tessdata folder App.CreateLiveOcrEngine looks in, copied there by the build.
        var harness = new OcrTestHarness(new TesseractOcrEngine(Path.Combine(AppContext.BaseDirectory, "tessdata")));

        var report = await harness.RunAsync(SampleImage);

        Assert.Contains("OCR Engine: Tesseract (eng)", report);
        Assert.Contains("OCR Lines: 2", report);
        Assert.Contains("Quarterly report ready", report);
        Assert.Contains("Invoice 4821 approved", report);
    }

    [Fact]
    public async Task WindowsMediaEngineReportsTheImageTextAndCarriesPowerShellErrors()
    {
        // stubs/powershell.exe stands in for Windows PowerShell with Windows.Media.Ocr.
        var stubs = Path.Combine(SourceFolder, "..", "stubs");
        // Putting stubs first makes the stub win over any real powershell.exe. PATH is
        // process-wide, so the change stays for later tests in the same run.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var engine = new PowerShellWindowsMediaOcrEngine(Path.Combine(SourceFolder, "Scripts", "Test-WindowsMediaOcr.ps1"));

        var report = await new OcrTestHarness(engine).RunAsync(SampleImage);
        // A script path that does not exist yields empty Text, with PowerShell's -File error kept
        // in Note.
        var failed = await new PowerShellWindowsMediaOcrEngine(Path.Combine(SourceFolder, "Scripts", "Missing.ps1")).ExtractTextAsync(SampleImage);

        // The stub gives no confidence, so the report says "unavailable".
        Assert.Contains("OCR Confidence: unavailable", report);
        Assert.Contains("Quarterly report ready", report);
        Assert.Contains("Invoice 4821 approved", report);
        Assert.Empty(failed.Text);
        Assert.Contains("-File parameter does not exist", failed.Note);
    }

    [Fact]
    public async Task MissingImageIsReportedInsteadOfThrown()
    {
        var report = await new OcrTestHarness(new NoOpOcrEngine()).RunAsync(Path.Combine(SourceFolder, "no-such-image.png"));

        Assert.Contains("image not found", report);
    }

    private static string FindSourceFolder()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // If no ancestor holds src/CaptureApp.csproj, Parent becomes null above the root and the
        // next check throws NullReferenceException.
        while (!File.Exists(Path.Combine(folder.FullName, "src", "CaptureApp.csproj")))
        {
            folder = folder.Parent!;
        }

        return Path.Combine(folder.FullName, "src");
    }
}
