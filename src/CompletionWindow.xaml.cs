using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ObraRex.Spike001;

/// <summary>
/// Shown after a capture. Its title matches none of the capture policy's stable titles, so a
/// hotkey pressed while it is in front is refused as a self-capture.
/// </summary>
public partial class CompletionWindow : Window
{
    public CompletionWindow(CaptureArtifact artifact, bool privacyWarningsEnabled)
    {
        InitializeComponent();
        StatusText.Text = $"Capture {artifact.Status}";
        DetailsText.Text =
            $"Window: {artifact.Window.Title}\n" +
            $"Process: {artifact.Window.ProcessName}\n" +
            $"Markdown: {artifact.MarkdownPath}";
        OcrText.Text = string.IsNullOrWhiteSpace(artifact.Ocr.Text) ? "(No text extracted.)" : artifact.Ocr.Text;
        // A zero-size image is a placeholder with no pixels, not a screenshot.
        if (artifact.Image is { Width: > 0 } image && File.Exists(image.ImagePath))
        {
            ScreenshotImage.Source = LoadUnlockedImage(image.ImagePath);
        }

        // With warnings off the signals stay in the Markdown note only.
        if (privacyWarningsEnabled && artifact.Privacy.HasSignals)
        {
            PrivacyWarningText.Text = "Private or sensitive content may be visible in this capture. Review before sharing.\n" +
                                      $"Signals: {string.Join(", ", artifact.Privacy.Signals)}";
            PrivacyWarning.Visibility = Visibility.Visible;
        }
    }

    public event EventHandler? CaptureAnotherRequested;

    public event EventHandler? MainScreenRequested;

    public event EventHandler? OpenLibraryRequested;

    /// <summary>
    /// OnLoad reads the whole file and closes it at once, so the PNG can be moved or deleted while
    /// it is shown.
    /// </summary>
    internal static BitmapImage LoadUnlockedImage(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void CaptureAnother_Click(object sender, RoutedEventArgs e)
    {
        CaptureAnotherRequested?.Invoke(this, EventArgs.Empty);
    }

    private void MainScreen_Click(object sender, RoutedEventArgs e)
    {
        MainScreenRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenLibrary_Click(object sender, RoutedEventArgs e)
    {
        OpenLibraryRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
