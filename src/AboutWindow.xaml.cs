/*
 * Shows a window of fixed help and third-party notice text. The constructor loads the XAML layout,
 * then fills two named text elements from static builder methods, and a click handler closes the
 * window. No state is shared beyond those two elements.
 */
using System;
using System.Windows;

namespace ObraRex.Spike001;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        // Must come first: WPF sets the named elements HelpText and NoticesText here, so the
        // assignments below would find them null if it ran later.
        InitializeComponent();
        HelpText.Text = BuildHelpText();
        NoticesText.Text = BuildNoticesText();
    }

    /// <summary>
    /// Builds the help text from one concatenated literal with no runtime input, so every call
    /// returns identical text.
    /// </summary>
    private static string BuildHelpText()
    {
        return "DesktopBeast v1.0 Early Access Release Candidate 2 captures the active window when you ask it to.\n\r\n" +
               "Current early-access behavior:\r\n\r\n" +
               "- Activate a target app.\r\n" +
               "- Press Ctrl + Shift + D.\r\n" +
               "- DesktopBeast captures the active window.\n" +
               "- A PNG screenshot and Markdown export are saved locally.\n" +
               "- Local OCR extracts visible text when enabled.\n" +
               "- ArchiveBeast Library can review DesktopBeast and BrowserBeast Markdown captures when pointed at those folders.\n" +
               "- Privacy warnings are advisory and non-blocking.\n\n" +
               "DesktopBeast captures locally. It does not capture silently, upload screenshots, or run cloud OCR.\n" +
               "You decide whether an artifact stays private, is redacted, or is shared with an AI platform.";
    }

    /// <summary>
    /// Sections are divided by a doubled Environment.NewLine, which gives one blank line between
    /// them, in the line-break style of the running platform.
    /// </summary>
    private static string BuildNoticesText()
    {
        return "Third-party notices - draft" + Environment.NewLine + Environment.NewLine +
               "Tesseract .NET wrapper" + Environment.NewLine +
               "- Package: Tesseract 5.2.0" + Environment.NewLine +
               "- Project: https://github.com/charlesw/tesseract/" + Environment.NewLine +
               "- License expression: Apache-2.0" + Environment.NewLine + Environment.NewLine +
               "Tesseract OCR / native binaries" + Environment.NewLine +
               "- Native OCR runtime bundled through the Tesseract NuGet package." + Environment.NewLine +
               "- License notices must be finalized before public Desktop release." + Environment.NewLine + Environment.NewLine +
               "tessdata_fast English model" + Environment.NewLine +
               "- Source: https://github.com/tesseract-ocr/tessdata_fast/raw/main/eng.traineddata" + Environment.NewLine +
               "- Repository: https://github.com/tesseract-ocr/tessdata_fast" + Environment.NewLine +
               "- License posture: Apache-2.0" + Environment.NewLine +
               "- SHA256: 7D4322BD2A7749724879683FC3912CB542F19906C83BCC1A52132556427170B2" + Environment.NewLine + Environment.NewLine +
               "This notices view is included for early-access review and packaging transparency.";
    }

    /// <summary>
    /// Closes only this window. If it was opened with ShowDialog, that call then returns to its
    /// caller.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
