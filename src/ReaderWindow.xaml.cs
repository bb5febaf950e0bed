using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObraRex.Spike001.Services;

namespace ObraRex.Spike001;

/// <summary>
/// The library: desktop captures from the output folder and browser captures from the
/// browser-captures folder, newest first.
/// </summary>
public partial class ReaderWindow : Window
{
    private readonly AppSettings settings;
    private readonly CaptureLibraryService libraryService = new();

    public ReaderWindow(AppSettings settings)
    {
        InitializeComponent();
        this.settings = settings;
        LoadCaptures();
    }

    private void LoadCaptures()
    {
        var includeSubfolders = IncludeSubfoldersBox.IsChecked == true;
        var desktop = libraryService.LoadCaptures(settings.OutputFolder, "Desktop", includeSubfolders);
        var browser = libraryService.LoadCaptures(settings.BrowserCaptureFolder, "Browser", includeSubfolders);
        var records = desktop.Records.Concat(browser.Records).OrderByDescending(record => record.CapturedAt).ToList();
        CaptureList.ItemsSource = records;
        SummaryText.Text = $"Scanned {desktop.ScannedMarkdownFiles + browser.ScannedMarkdownFiles} Markdown files, recognised {desktop.RecognizedCaptures + browser.RecognizedCaptures} captures.";
        if (records.Count == 0)
        {
            SummaryText.Text += $" No captures found in {string.Join(" or ", new[] { settings.OutputFolder, settings.BrowserCaptureFolder }.Where(folder => !string.IsNullOrWhiteSpace(folder)))}.";
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        LoadCaptures();
    }

    private void CaptureList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var record = CaptureList.SelectedItem as CaptureRecord;
        DetailsText.Text = record is null
            ? string.Empty
            : $"Capture type: {record.CaptureType}\n" +
              $"Source: {record.DisplaySource}\n" +
              $"OCR engine: {record.OcrEngine} (confidence {record.OcrConfidence})\n" +
              $"Word count: {(string.IsNullOrWhiteSpace(record.WordCount) ? "unavailable" : record.WordCount)}\n" +
              $"Privacy signals: {record.PrivacySignals}\n" +
              $"Note: {record.MarkdownPath}";
        PreviewImage.Source = record?.HasVisualCompanion == true ? CompletionWindow.LoadUnlockedImage(record.ImagePath) : null;
        MarkdownText.Text = record?.MarkdownText ?? string.Empty;
    }
}
