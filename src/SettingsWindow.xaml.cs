using System;
using System.Windows;
using ObraRex.Spike001.Services;

namespace ObraRex.Spike001;

public partial class SettingsWindow : Window
{
    private readonly AppSettingsService settingsService;
    private readonly AppSettings settings;

    public SettingsWindow(AppSettingsService settingsService)
    {
        InitializeComponent();
        this.settingsService = settingsService;
        settings = settingsService.Load();
        HotkeyText.Text = $"Hotkey: {settings.CaptureHotkey}";
        OutputFolderBox.Text = settings.OutputFolder;
        BrowserCaptureFolderBox.Text = settings.BrowserCaptureFolder;
        OcrEnabledBox.IsChecked = settings.OcrEnabled;
        ShowCompletionWindowBox.IsChecked = settings.ShowCompletionWindow;
        PrivacyWarningsEnabledBox.IsChecked = settings.PrivacyWarningsEnabled;
    }

    public event EventHandler? SettingsSaved;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Every capture writes into the output folder, so a blank one is refused before saving.
        if (string.IsNullOrWhiteSpace(OutputFolderBox.Text))
        {
            ErrorText.Text = "Enter an output folder: captures are saved there.";
            return;
        }

        settingsService.Save(settings with
        {
            OutputFolder = OutputFolderBox.Text.Trim(),
            BrowserCaptureFolder = BrowserCaptureFolderBox.Text.Trim(),
            OcrEnabled = OcrEnabledBox.IsChecked == true,
            ShowCompletionWindow = ShowCompletionWindowBox.IsChecked == true,
            PrivacyWarningsEnabled = PrivacyWarningsEnabledBox.IsChecked == true
        });
        SettingsSaved?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
