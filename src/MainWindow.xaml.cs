/*
 * Keeps a tray-resident capture window running: a 250 ms timer samples the foreground window into
 * the target selector, and the capture button or global hotkey resolves a target from it and hands
 * it to the coordinator. Both capture paths share a one-slot semaphore, so a second request while
 * a capture is running is turned away rather than queued. Each finished artifact is shown in the
 * status, metadata and preview fields, and may open a completion window. Closing the window only
 * hides it unless ExitApplication has set allowExit, so the hotkey and tray icon stay live.
 */
using ObraRex.Spike001.Services;
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;

namespace ObraRex.Spike001;

public partial class MainWindow : Window
{
    private readonly AppSettingsService settingsService;
    private readonly IWindowInfoService windowInfoService;
    /// <summary>
    /// Fed with every sampled foreground window by the tracking timer; both capture paths ask it to
    /// resolve a decision from the foreground window at request time.
    /// </summary>
    private readonly CaptureTargetSelector targetSelector = new();
    /// <summary>
    /// Not readonly because saving settings replaces it; a capture already awaiting keeps the
    /// instance it started on.
    /// </summary>
    private CaptureCoordinator coordinator;
    private readonly DispatcherTimer targetTrackingTimer = new();
    /// <summary>
    /// Initial and maximum count of 1, making it a mutex shared by the button and hotkey paths;
    /// WaitAsync(0) tries once without waiting.
    /// </summary>
    private readonly SemaphoreSlim captureGate = new(1, 1);
    /// <summary>
    /// Reloaded from disk when settings are saved and each time the library is opened.
    /// </summary>
    private AppSettings settings;
    private HotkeyService? hotkeyService;
    private CompletionWindow? completionWindow;
    private SettingsWindow? settingsWindow;
    private AboutWindow? aboutWindow;
    private NotifyIcon? trayIcon;
    /// <summary>
    /// Set only by ExitApplication; MainWindow_Closing lets the close proceed only when it is true.
    /// </summary>
    private bool allowExit;
    /// <summary>
    /// Limits the "still listening" balloon to the first hide in this window's lifetime.
    /// </summary>
    private bool hasShownBackgroundNotice;

    public MainWindow()
    {
        InitializeComponent();
        settingsService = new AppSettingsService();
        settings = settingsService.Load();
        coordinator = App.CreateCoordinator();
        windowInfoService = App.CreateWindowInfoService();
        // 250 ms gives four foreground samples per second.
        targetTrackingTimer.Interval = TimeSpan.FromMilliseconds(250);
        targetTrackingTimer.Tick += TargetTrackingTimer_Tick;
        RefreshSettingsDisplay();
        // Hotkey setup is deferred to SourceInitialized, which WPF raises once the window's native
        // source exists, and HotkeyService is built from this window.
        SourceInitialized += MainWindow_SourceInitialized;
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
        // Created in the constructor so the icon exists before any close is intercepted and hidden
        // to the tray.
        InitializeTrayIcon();
    }

    private void MainWindow_SourceInitialized(object? sender, EventArgs e)
    {
        // Register runs before the timer starts, so if registration throws, foreground tracking
        // also stays off and only the error is shown.
        try
        {
            hotkeyService = new HotkeyService(this);
            hotkeyService.HotkeyPressed += HotkeyService_HotkeyPressed;
            hotkeyService.Register();
            targetTrackingTimer.Start();
            StatusText.Text = $"Ready. Use the button or press {settings.CaptureHotkey} from another app.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Hotkey unavailable. {ex.Message}";
        }
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        targetTrackingTimer.Stop();
        hotkeyService?.Dispose();
        trayIcon?.Dispose();
    }

    /// <summary>
    /// Turns a user close into a hide so the hotkey and tray icon keep working; only
    /// ExitApplication lets the window really close.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowExit)
        {
            return;
        }

        // Cancelling keeps the window object alive, so Closed and its disposal of the hotkey and
        // tray icon do not run.
        e.Cancel = true;
        Hide();
        if (!hasShownBackgroundNotice)
        {
            // The balloon shows for 3000 ms and is shown once, guarded by
            // hasShownBackgroundNotice.
            trayIcon?.ShowBalloonTip(
                3000,
                "DesktopBeast is still listening",
                "Ctrl + Shift + D remains active. Use the tray icon or Capture Screen to reopen DesktopBeast.",
                ToolTipIcon.Info);
            hasShownBackgroundNotice = true;
        }
    }

    private void TargetTrackingTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            // Any exception is swallowed so one failed sample does not stop the timer; the
            // selector keeps its last remembered window.
            var foreground = windowInfoService.GetForegroundWindow();
            targetSelector.Remember(foreground);
        }
        catch
        {
            // UI tracking is best-effort.
        }
    }

    private async void CaptureButton_Click(object sender, RoutedEventArgs e)
    {
        // WaitAsync(0) returns false at once when another capture holds the gate, so this click is
        // rejected without touching the gate.
        if (!await captureGate.WaitAsync(0))
        {
            StatusText.Text = "Capture already running. Please wait for the current capture to finish.";
            return;
        }

        // Disabled only after the gate is acquired; the finally block re-enables it and releases
        // the gate.
        CaptureButton.IsEnabled = false;
        StatusText.Text = "Capturing active window, running local OCR if enabled, and writing artifact...";

        try
        {
            var foreground = windowInfoService.GetForegroundWindow();
            var decision = targetSelector.ResolveWithDiagnostics(foreground);
            var artifact = await coordinator.CaptureWindowAsync("Manual Button", decision);
            ShowArtifact(artifact);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Unexpected failure: {ex.Message}";
        }
        finally
        {
            CaptureButton.IsEnabled = true;
            captureGate.Release();
        }
    }

    private async void HotkeyService_HotkeyPressed(object? sender, EventArgs e)
    {
        // The decision is resolved before the gate is tried, so the window active at the moment of
        // the key press is captured even if this request is then rejected as busy.
        var foreground = windowInfoService.GetForegroundWindow();
        var decision = targetSelector.ResolveWithDiagnostics(foreground);
        // The status is updated early only for fallback decisions, flagged either by FallbackUsed
        // or by a note mentioning the fallback; a null note makes the second test false through ??
        // false.
        if (decision.FallbackUsed || (decision.SelectedWindow.Diagnostics.Note?.Contains("Target selection fallback", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            StatusText.Text = decision.SelectedWindow.Diagnostics.Note ?? $"Hotkey target resolved to {decision.SelectedWindow.Title}.";
        }

        await CapturePreservedWindowAsync("Hotkey", decision);
    }

    /// <summary>
    /// Gate handling mirrors CaptureButton_Click, but the target decision arrives already resolved,
    /// and trigger is passed to the coordinator unchanged.
    /// </summary>
    private async Task CapturePreservedWindowAsync(string trigger, CaptureTargetDecision targetDecision)
    {
        if (!await captureGate.WaitAsync(0))
        {
            StatusText.Text = "Hotkey received, but a capture is already running. Please wait for the current capture to finish.";
            return;
        }

        CaptureButton.IsEnabled = false;
        // A blocked decision still goes to the coordinator; the status prefers SkipReason and
        // falls back to Reason when it is null.
        StatusText.Text = targetDecision.CaptureBlocked
            ? $"Hotkey skipped. {targetDecision.SkipReason ?? targetDecision.Reason}"
            : $"Hotkey received. Capturing preserved target: {targetDecision.SelectedWindow.Title}";

        try
        {
            var artifact = await coordinator.CaptureWindowAsync(trigger, targetDecision);
            ShowArtifact(artifact);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Unexpected failure: {ex.Message}";
        }
        finally
        {
            CaptureButton.IsEnabled = true;
            captureGate.Release();
        }
    }

    private void ShowArtifact(CaptureArtifact artifact)
    {
        // FailureReason wins over the target selection reason; reason may be null, and
        // ShowArtifact handles that case.
        var reason = artifact.FailureReason ?? artifact.Request.TargetSelectionReason;
        StatusText.Text = artifact.Status == CaptureStatus.Skipped
            ? $"Capture skipped: {reason}. Diagnostic artifact: {artifact.MarkdownPath}"
            : $"Capture {artifact.Status}: {artifact.MarkdownPath}";
        // Overwrites the settings summary from RefreshSettingsDisplay. Confidence uses the P0
        // format, so a value of 0.873 is shown as a whole-number percentage, about 87% depending
        // on culture, and a null confidence shows "unavailable". The reason line is added only
        // when reason is not blank.
        MetadataText.Text =
            $"CaptureId: {artifact.CaptureId}\n" +
            $"Window: {artifact.Window.Title}\n" +
            $"Process: {artifact.Window.ProcessName}\n" +
            $"HWND: {FormatHandle(artifact.Window.Handle)}\n" +
            $"Class: {artifact.Window.Diagnostics.ClassName}\n" +
            $"Bounds: {artifact.Window.Bounds.X},{artifact.Window.Bounds.Y} {artifact.Window.Bounds.Width}x{artifact.Window.Bounds.Height}\n" +
            $"Bounds Source: {artifact.Window.Diagnostics.BoundsSource}\n" +
            $"OCR Engine: {artifact.Ocr.EngineName}\n" +
            $"OCR Confidence: {artifact.Ocr.Confidence?.ToString("P0") ?? "unavailable"}\n" +
            $"{(string.IsNullOrWhiteSpace(reason) ? string.Empty : $"Skip/Failure Reason: {reason}\n")}" +
            $"Privacy Signals: {(artifact.Privacy.HasSignals ? string.Join(", ", artifact.Privacy.Signals) : "none")}";
        // Skipped captures show the reason here instead of OCR text.
        PreviewText.Text = artifact.Status == CaptureStatus.Skipped
            ? reason ?? "Capture skipped."
            : artifact.Ocr.Text;

        // A skipped capture raises a warning balloon and returns before any completion window is
        // opened.
        if (artifact.Status == CaptureStatus.Skipped)
        {
            trayIcon?.ShowBalloonTip(
                3000,
                "DesktopBeast capture skipped",
                reason ?? "DesktopBeast transient/self-capture guard blocked this capture.",
                ToolTipIcon.Warning);
            return;
        }

        if (settings.ShowCompletionWindow)
        {
            ShowCompletion(artifact);
        }
    }

    private void ShowCompletion(CaptureArtifact artifact)
    {
        // Only one completion window is kept; the previous one is closed before the new one
        // replaces it.
        completionWindow?.Close();
        completionWindow = new CompletionWindow(artifact, settings.PrivacyWarningsEnabled)
        {
            WindowState = WindowState.Maximized
        };
        completionWindow.Closed += CompletionWindow_Closed;
        completionWindow.CaptureAnotherRequested += CompletionWindow_CaptureAnotherRequested;
        completionWindow.MainScreenRequested += CompletionWindow_MainScreenRequested;
        completionWindow.OpenLibraryRequested += CompletionWindow_OpenLibraryRequested;
        completionWindow.Show();
        completionWindow.Activate();
        completionWindow.Focus();
    }

    private void CompletionWindow_Closed(object? sender, EventArgs e)
    {
        // The reference check stops a Closed event from an earlier window clearing the field after
        // a newer window has been assigned.
        if (ReferenceEquals(sender, completionWindow))
        {
            completionWindow = null;
        }
    }

    private void CompletionWindow_CaptureAnotherRequested(object? sender, EventArgs e)
    {
        completionWindow?.Close();
        completionWindow = null;
        StatusText.Text = "Ready for next capture. Activate the target app, then press Ctrl + Shift + D.";
        // Minimizing this window lets the user bring the target app forward before the next hotkey
        // press.
        WindowState = WindowState.Minimized;
    }

    private void CompletionWindow_MainScreenRequested(object? sender, EventArgs e)
    {
        ShowMainWindowFromAnyContext(closeCompletionWindow: true);
    }

    private void CompletionWindow_OpenLibraryRequested(object? sender, EventArgs e)
    {
        OpenLibraryWindow();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        OpenSettingsWindow(modal: true);
    }

    /// <summary>
    /// Modal requests always build a new window and block in ShowDialog; non-modal requests reuse
    /// an open instance when there is one.
    /// </summary>
    internal void OpenSettingsWindow(bool modal)
    {
        App.LogDiagnostic($"OpenSettingsWindow requested. modal={modal}");
        ShowMainWindowFromAnyContext(closeCompletionWindow: false);
        if (!modal && settingsWindow is not null)
        {
            settingsWindow.Show();
            settingsWindow.Activate();
            settingsWindow.Focus();
            App.LogDiagnostic($"Existing settings window activated. hwnd={new System.Windows.Interop.WindowInteropHelper(settingsWindow).Handle}");
            return;
        }

        settingsWindow = new SettingsWindow(settingsService)
        {
            Owner = this
        };
        // Rebuilding the coordinator after reloading settings makes later captures use the saved
        // values.
        settingsWindow.SettingsSaved += (_, _) =>
        {
            settings = settingsService.Load();
            coordinator = App.CreateCoordinator();
            RefreshSettingsDisplay();
            StatusText.Text = "Settings saved. New captures will use the updated settings.";
        };
        // Clearing the field on close makes the next non-modal request build a new window.
        settingsWindow.Closed += (_, _) => settingsWindow = null;
        if (modal)
        {
            settingsWindow.ShowDialog();
        }
        else
        {
            settingsWindow.Show();
            settingsWindow.WindowState = WindowState.Normal;
            // Setting Topmost on and straight off brings the window to the front without leaving
            // it always on top.
            settingsWindow.Topmost = true;
            settingsWindow.Topmost = false;
            settingsWindow.Activate();
            settingsWindow.Focus();
            App.LogDiagnostic($"Settings window shown. hwnd={new System.Windows.Interop.WindowInteropHelper(settingsWindow).Handle}");
        }
    }

    private void OpenLibrary_Click(object sender, RoutedEventArgs e)
    {
        OpenLibraryWindow();
    }

    internal void OpenLibraryWindow()
    {
        // Settings are reloaded so the reader gets current values; a new reader is created on
        // every call, with no reuse.
        settings = settingsService.Load();
        var reader = new ReaderWindow(settings)
        {
            Owner = this,
            WindowState = WindowState.Maximized
        };
        reader.Show();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        OpenAboutWindow(modal: true);
    }

    /// <summary>
    /// Follows the same reuse, modal and bring-to-front pattern as OpenSettingsWindow.
    /// </summary>
    internal void OpenAboutWindow(bool modal)
    {
        App.LogDiagnostic($"OpenAboutWindow requested. modal={modal}");
        ShowMainWindowFromAnyContext(closeCompletionWindow: false);
        if (!modal && aboutWindow is not null)
        {
            aboutWindow.Show();
            aboutWindow.Activate();
            aboutWindow.Focus();
            App.LogDiagnostic($"Existing about window activated. hwnd={new System.Windows.Interop.WindowInteropHelper(aboutWindow).Handle}");
            return;
        }

        aboutWindow = new AboutWindow
        {
            Owner = this
        };
        aboutWindow.Closed += (_, _) => aboutWindow = null;
        if (modal)
        {
            aboutWindow.ShowDialog();
        }
        else
        {
            aboutWindow.Show();
            aboutWindow.WindowState = WindowState.Normal;
            aboutWindow.Topmost = true;
            aboutWindow.Topmost = false;
            aboutWindow.Activate();
            aboutWindow.Focus();
            App.LogDiagnostic($"About window shown. hwnd={new System.Windows.Interop.WindowInteropHelper(aboutWindow).Handle}");
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        ExitApplication();
    }

    private void InitializeTrayIcon()
    {
        var menu = new ContextMenuStrip();
        // Menu callbacks run through Dispatcher.Invoke so the WPF window methods are called on
        // this window's dispatcher thread.
        menu.Items.Add("Open DesktopBeast", null, (_, _) => Dispatcher.Invoke(() => ShowMainWindowFromAnyContext(closeCompletionWindow: false)));
        menu.Items.Add("Open ArchiveBeast Library", null, (_, _) => Dispatcher.Invoke(OpenLibraryWindow));
        menu.Items.Add("Exit DesktopBeast", null, (_, _) => Dispatcher.Invoke(ExitApplication));

        trayIcon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "DesktopBeast v1.0 EA RC2 - hotkey listener active",
            ContextMenuStrip = menu,
            Visible = true
        };
        trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(() => ShowMainWindowFromAnyContext(closeCompletionWindow: false));
    }

    /// <summary>
    /// When the completion window is to be closed, the field is cleared before Close, so its Closed
    /// handler finds no match. Otherwise the completion window is only minimized so this window can
    /// come forward.
    /// </summary>
    internal void ShowMainWindowFromAnyContext(bool closeCompletionWindow)
    {
        if (closeCompletionWindow && completionWindow is not null)
        {
            var toClose = completionWindow;
            completionWindow = null;
            toClose.Close();
        }
        else if (completionWindow is not null)
        {
            completionWindow.WindowState = WindowState.Minimized;
        }

        Show();
        WindowState = WindowState.Maximized;
        Topmost = true;
        Topmost = false;
        Activate();
        Focus();
        StatusText.Text = "DesktopBeast main screen ready. Ctrl + Shift + D is active.";
    }

    private static System.Drawing.Icon LoadTrayIcon()
    {
        // Falls back to the stock application icon when the asset file is missing beside the
        // executable.
        var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "DesktopBeast.ico");
        if (System.IO.File.Exists(iconPath))
        {
            return new System.Drawing.Icon(iconPath);
        }

        return System.Drawing.SystemIcons.Application;
    }

    private static string FormatHandle(IntPtr handle)
    {
        // Upper-case hex with no padding, so a handle of 4660 is shown as "0x1234".
        return $"0x{handle.ToInt64():X}";
    }

    private void ExitApplication()
    {
        // allowExit must be set before Close so MainWindow_Closing lets it through; the tray icon
        // is disposed first so it disappears at once.
        allowExit = true;
        trayIcon?.Dispose();
        Close();
    }

    /// <summary>
    /// Shows the current settings; MetadataText is replaced by capture details once an artifact is
    /// shown.
    /// </summary>
    private void RefreshSettingsDisplay()
    {
        HotkeyText.Text = $"Hotkey: {settings.CaptureHotkey}";
        FooterText.Text = $"Local output folder: {settings.OutputFolder}";
        MetadataText.Text =
            $"OCR: {(settings.OcrEnabled ? settings.OcrEngine : "disabled / NoOp fallback")}\n" +
            $"Completion window: {(settings.ShowCompletionWindow ? "enabled" : "disabled")}\n" +
            $"Privacy warnings: {(settings.PrivacyWarningsEnabled ? "enabled" : "export-only")}";
    }
}
