/*
 * One test builds a capture folder by hand and checks what the library loads from it. The
 * coordinator writes a desktop capture at the top of the folder. A browser note with one companion
 * image is placed in a "browser" subfolder. The folder is then loaded twice, once without
 * subfolders and once with them.
 */
using ObraRex.Spike001.Services;

namespace CaptureApp.Tests;

public sealed class LibraryTests
{
    [Fact]
    public async Task LibraryReadsDesktopNotesAndBrowserNotesInSubfolders()
    {
        var folder = Directory.CreateTempSubdirectory("capture-app-library-").FullName;
        // With the NoOp screen and OCR services, this capture is the only record found when
        // subfolders are skipped.
        await TestWindows.CreateCoordinator(folder, TestWindows.Create("Quarterly Report - Notepad", "notepad")).CaptureActiveWindowAsync("Smoke Test");
        var browserFolder = Directory.CreateDirectory(Path.Combine(folder, "browser")).FullName;
        // The file name matches the entry under companion_files, and ImagePath and
        // HasVisualCompanion are checked against it.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ocr-sample.png"), Path.Combine(browserFolder, "bb-0001_page.png"));
        File.WriteAllText(Path.Combine(browserFolder, "bb-0001.md"), """
            # Release notes for April

            ```evidence-envelope
            artifact:
              artifact_id: "bb-0001"
              artifact_type: "browser_capture"
              created_at: "2026-04-02T10:00:00+00:00"
            content:
              companion_files:
                - "bb-0001_page.png"
            ```
            """);
        var library = new CaptureLibraryService();

        var topOnly = library.LoadCaptures(folder, "Desktop");
        var all = library.LoadCaptures(folder, "Desktop", includeSubfolders: true);

        Assert.False(Assert.Single(topOnly.Records).IsBrowserCapture);
        // Two means the desktop capture from the top folder plus the browser note from the
        // subfolder.
        Assert.Equal(2, all.RecognizedCaptures);
        var browser = Assert.Single(all.Records, record => record.IsBrowserCapture);
        // The expected title is the note's markdown heading.
        Assert.Equal("Release notes for April", browser.DisplayTitle);
        Assert.Equal("Browser text capture", browser.OcrEngine);
        Assert.Equal(Path.Combine(browserFolder, "bb-0001_page.png"), browser.ImagePath);
        Assert.True(browser.HasVisualCompanion);
    }
}
