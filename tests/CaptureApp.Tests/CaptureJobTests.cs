using ObraRex.Spike001;
using ObraRex.Spike001.Services;

namespace CaptureApp.Tests;

public sealed class CaptureJobTests
{
    private readonly string outputFolder = Directory.CreateTempSubdirectory("capture-app-").FullName;

    [Fact]
    public async Task SmokeCaptureWritesNoteThatTheLibraryReadsBack()
    {
        var window = TestWindows.Create("Quarterly Report - Notepad", "notepad");

        var artifact = await TestWindows.CreateCoordinator(outputFolder, window).CaptureActiveWindowAsync("Smoke Test");

        var markdown = File.ReadAllText(artifact.MarkdownPath);
        Assert.Equal(outputFolder, Path.GetDirectoryName(artifact.MarkdownPath));
        Assert.Contains("Capture Status: NoText", markdown);
        Assert.Contains("Window Title: Quarterly Report - Notepad", markdown);
        var record = Assert.Single(new CaptureLibraryService().LoadCaptures(outputFolder, "Desktop").Records);
        Assert.Equal(artifact.CaptureId, record.CaptureId);
        Assert.Equal("Quarterly Report - Notepad", record.WindowTitle);
    }

    [Theory]
    [InlineData("DesktopBeast Capture Complete", CaptureStatus.Skipped)]
    [InlineData("DesktopBeast v1.0 EA RC2", CaptureStatus.NoText)]
    public async Task OwnWindowIsCapturedOnlyWithAStableTitle(string title, CaptureStatus expected)
    {
        var window = TestWindows.OwnWindow(title);
        var decision = new CaptureTargetSelector().ResolveWithDiagnostics(window);

        var coordinator = TestWindows.CreateCoordinator(outputFolder, window);
        var artifact = await coordinator.CaptureWindowAsync("Hotkey", decision);

        Assert.Equal(expected, artifact.Status);
        // --smoke resolves the foreground itself and must keep to the same guard.
        Assert.Equal(expected, (await coordinator.CaptureActiveWindowAsync("Smoke Test")).Status);
        var markdown = File.ReadAllText(artifact.MarkdownPath);
        if (expected == CaptureStatus.Skipped)
        {
            Assert.Null(artifact.Image);
            Assert.Contains("Skip Reason: DesktopBeast transient/self-capture guard blocked foreground window", markdown);
        }
        else
        {
            Assert.NotNull(artifact.Image);
            Assert.DoesNotContain("Skip Reason:", markdown);
        }
    }

    [Fact]
    public async Task TaskbarForegroundCapturesTheRememberedWindow()
    {
        var remembered = TestWindows.Create("Budget.xlsx - Excel", "excel", "XLMAIN", 0x2222);
        var taskbar = TestWindows.Create(string.Empty, "explorer", "Shell_TrayWnd", 0x3333);
        var selector = new CaptureTargetSelector();
        selector.Remember(remembered);

        var decision = selector.ResolveWithDiagnostics(taskbar);
        var artifact = await TestWindows.CreateCoordinator(outputFolder, taskbar).CaptureWindowAsync("Hotkey", decision);

        Assert.True(decision.FallbackUsed);
        Assert.Equal(remembered.Handle, artifact.Window.Handle);
        var markdown = File.ReadAllText(artifact.MarkdownPath);
        Assert.Contains("Target Selection Fallback Used: True", markdown);
        Assert.Contains("Selected Capture Title: Budget.xlsx - Excel", markdown);
    }

    [Fact]
    public void PrivacySignalsComeFromMetadataAndOcrTextButNotFromPlainText()
    {
        var service = new PrivacySignalService();
        var ocr = new OcrResult("test", "Contact jane.doe@example.com\nCard 4111 1111 1111 1111\nPassword: hunter2", null, [], null);

        var flagged = service.Detect(TestWindows.Create("Sign in - Online Banking", "msedge"), ocr);
        var plain = service.Detect(TestWindows.Create("Quarterly Report - Notepad", "notepad"), ocr with { Text = "Quarterly figures are ready for review." });

        Assert.Equal(["banking", "sign-in page"], flagged.MetadataSignals);
        Assert.Equal(["email address", "payment card number", "password text"], flagged.OcrSignals);
        Assert.Equal(5, flagged.Signals.Count);
        Assert.False(plain.HasSignals);
    }
}
