/*
 * Starts the app in a mode chosen from command-line flags and keeps one main instance per session.
 * A --smoke run captures the active window once and exits with a status code. --library,
 * --settings and --about first try to forward their request to a running instance. Otherwise the
 * process takes a named mutex; if another instance already holds it, this launch sends "show-main"
 * over a named pipe and exits. The owning instance opens the main window and runs a pipe server
 * that reads one command per connection and dispatches it to that window on the UI thread, and
 * OnExit cancels the server and releases the mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ObraRex.Spike001.Services;

namespace ObraRex.Spike001;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so instances in other
    /// sessions do not see each other.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\DesktopBeastEaBeta";
    private const string ActivationPipeName = "DesktopBeastEaBeta.Activation";
    private static Mutex? singleInstanceMutex;
    /// <summary>
    /// Set by the Mutex constructor, and true only in the instance that created the mutex; OnExit
    /// releases it only then.
    /// </summary>
    private static bool ownsSingleInstanceMutex;
    /// <summary>
    /// Created only when the pipe server starts and null in other modes, hence the null-conditional
    /// calls in OnExit.
    /// </summary>
    private CancellationTokenSource? activationPipeCts;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Smoke mode never touches the mutex, so it can run beside a normal instance.
        if (Array.Exists(e.Args, arg => string.Equals(arg, "--smoke", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var coordinator = CreateCoordinator();
                var artifact = await coordinator.CaptureActiveWindowAsync("Smoke Test");
                Console.WriteLine(artifact.MarkdownPath);
                // Exit code 1 when the capture status is Failed, otherwise 0; exceptions instead
                // write a text file in the current directory and also exit with 1.
                Shutdown(artifact.Status == CaptureStatus.Failed ? 1 : 0);
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "desktopbeast-smoke-error.txt"), ex.ToString());
                Shutdown(1);
            }

            return;
        }

        var showLibrary = Array.Exists(e.Args, arg => string.Equals(arg, "--library", StringComparison.OrdinalIgnoreCase));
        var showSettings = Array.Exists(e.Args, arg => string.Equals(arg, "--settings", StringComparison.OrdinalIgnoreCase));
        var showAbout = Array.Exists(e.Args, arg => string.Equals(arg, "--about", StringComparison.OrdinalIgnoreCase));

        if (showLibrary || showSettings || showAbout)
        {
            // TryOpenExisting only shows that some instance created the mutex without taking
            // ownership, so the handle is disposed at once.
            if (Mutex.TryOpenExisting(SingleInstanceMutexName, out var existing))
            {
                existing.Dispose();
                // When several flags are given, settings beats about, which beats library; for
                // example "--library --about" sends "show-about".
                await SignalExistingInstanceAsync(showSettings ? "show-settings" : showAbout ? "show-about" : "show-library");
                Shutdown(0);
                return;
            }

            // With no running instance, --library opens a standalone reader without taking the
            // mutex or starting a pipe server. --settings and --about fall through to normal
            // startup and open their window after the main window is shown.
            if (showLibrary)
            {
                var libraryWindow = new ReaderWindow(new AppSettingsService().Load())
                {
                    WindowState = WindowState.Maximized
                };
                libraryWindow.Show();
                return;
            }
        }

        // If another process created the mutex first, including in the gap since the check above,
        // ownership is false and this launch only asks that instance to show its main window.
        singleInstanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out ownsSingleInstanceMutex);
        if (!ownsSingleInstanceMutex)
        {
            await SignalExistingInstanceAsync("show-main");
            Shutdown(0);
            return;
        }

        // The argument after the flag is the image path.
        var ocrTestIndex = Array.FindIndex(e.Args, arg => string.Equals(arg, "--ocr-test", StringComparison.OrdinalIgnoreCase));
        if (ocrTestIndex >= 0)
        {
            // For example, args of just "--ocr-test" give index 0, and 0 + 1 >= 1, so the path is
            // missing.
            if (ocrTestIndex + 1 >= e.Args.Length)
            {
                Console.Error.WriteLine("--ocr-test requires an image path.");
                Shutdown(1);
                return;
            }

            var harness = new OcrTestHarness(CreateOcrEngine(e.Args));
            Console.WriteLine(await harness.RunAsync(e.Args[ocrTestIndex + 1]));
            Shutdown(0);
            return;
        }

        var window = new MainWindow
        {
            WindowState = WindowState.Maximized
        };
        MainWindow = window;

        StartActivationPipeServer(window);
        window.Show();

        if (showSettings)
        {
            // ApplicationIdle defers the dialog until the dispatcher has finished higher-priority
            // work such as the main window's layout and rendering.
            await Dispatcher.InvokeAsync(() => window.OpenSettingsWindow(modal: false), DispatcherPriority.ApplicationIdle);
        }
        else if (showAbout)
        {
            await Dispatcher.InvokeAsync(() => window.OpenAboutWindow(modal: false), DispatcherPriority.ApplicationIdle);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancelling makes the pending WaitForConnectionAsync throw OperationCanceledException,
        // which ends the server loop.
        activationPipeCts?.Cancel();
        activationPipeCts?.Dispose();
        if (ownsSingleInstanceMutex)
        {
            singleInstanceMutex?.ReleaseMutex();
        }

        singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    private void StartActivationPipeServer(MainWindow window)
    {
        activationPipeCts = new CancellationTokenSource();
        // Runs on a thread-pool thread and the task is discarded, so errors surface only through
        // the diagnostic log inside the loop.
        _ = Task.Run(() => RunActivationPipeServerAsync(window, activationPipeCts.Token));
    }

    private async Task RunActivationPipeServerAsync(MainWindow window, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // One pipe instance per loop pass means connections are served one at a time, with
                // a fresh pipe created after each command.
                await using var server = new NamedPipeServerStream(
                    ActivationPipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(cancellationToken);
                using var reader = new StreamReader(server);
                // Only the first line is read; a client that closes without writing yields null,
                // which is treated as show-main.
                var command = (await reader.ReadLineAsync(cancellationToken)) ?? "show-main";
                LogDiagnostic("activation command received: " + command);
                // Window methods must run on the UI thread; awaiting here also keeps the next
                // connection from being accepted until this command has been handled.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (string.Equals(command, "show-library", StringComparison.OrdinalIgnoreCase))
                    {
                        window.OpenLibraryWindow();
                        return;
                    }

                    if (string.Equals(command, "show-settings", StringComparison.OrdinalIgnoreCase))
                    {
                        window.OpenSettingsWindow(modal: false);
                        return;
                    }

                    if (string.Equals(command, "show-about", StringComparison.OrdinalIgnoreCase))
                    {
                        window.OpenAboutWindow(modal: false);
                        return;
                    }

                    // Any other text, including "show-main", ends up here.
                    window.ShowMainWindowFromAnyContext(false);
                });
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Other errors are logged and the loop goes on with a new pipe, so one bad
                // connection does not stop activation.
                LogDiagnostic($"activation pipe failure: {ex}");
            }
        }
    }

    /// <summary>
    /// Never throws: a connect timeout or write failure is only logged, and the caller shuts down
    /// either way.
    /// </summary>
    private static async Task SignalExistingInstanceAsync(string command)
    {
        try
        {
            LogDiagnostic("signaling existing instance: " + command);
            await using var client = new NamedPipeClientStream(".", ActivationPipeName, PipeDirection.Out);
            // 900 ms limits how long a second launch waits for the server; on expiry ConnectAsync
            // throws and the catch below logs it.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(900));
            await client.ConnectAsync(timeoutCts.Token);
            // AutoFlush pushes the line into the pipe as soon as it is written, before the writer
            // and client are disposed.
            await using var writer = new StreamWriter(client) { AutoFlush = true };
            await writer.WriteLineAsync(command);
            LogDiagnostic("signal sent: " + command);
        }
        catch (Exception ex)
        {
            LogDiagnostic("signal failed: " + command + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Swallows every error so that logging cannot break startup or the pipe loop.
    /// </summary>
    internal static void LogDiagnostic(string message)
    {
        try
        {
            // The log sits beside settings.json, in the folder AppSettingsService reads.
            var directory = AppSettingsService.GetConfigFolder();
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "activation-diagnostics.log"), $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    internal static CaptureCoordinator CreateCoordinator()
    {
        // Settings are loaded once, and the same object drives both OCR selection and storage.
        var settings = new AppSettingsService().Load();
        var capture = new GdiBitBltCaptureService();
        var ocr = CreateLiveOcrEngine(settings);
        var privacy = new PrivacySignalService();
        var export = new MarkdownExportService();
        var store = new LocalStorageService(settings);
        return new CaptureCoordinator(CreateWindowInfoService(), capture, ocr, privacy, export, store);
    }

    internal static IWindowInfoService CreateWindowInfoService()
    {
        return new WindowInfoService();
    }

    /// <summary>
    /// Falls back to the no-op engine when OCR is disabled or eng.traineddata is absent from
    /// tessdata beside the executable, so capture still runs without OCR.
    /// </summary>
    private static IOcrEngine CreateLiveOcrEngine(AppSettings settings)
    {
        if (!settings.OcrEnabled)
        {
            return new NoOpOcrEngine();
        }

        var tessdataPath = Path.Combine(AppContext.BaseDirectory, "tessdata");
        if (File.Exists(Path.Combine(tessdataPath, "eng.traineddata")))
        {
            return new TesseractOcrEngine(tessdataPath);
        }

        return new NoOpOcrEngine();
    }

    /// <summary>
    /// Reads the value after --ocr-engine; a missing value or an unknown name gives "noop". The
    /// windows-media script path is resolved from the current directory, not the executable's
    /// folder.
    /// </summary>
    private static IOcrEngine CreateOcrEngine(string[] args)
    {
        var engineIndex = Array.FindIndex(args, arg => string.Equals(arg, "--ocr-engine", StringComparison.OrdinalIgnoreCase));
        var engine = engineIndex >= 0 && engineIndex + 1 < args.Length ? args[engineIndex + 1] : "noop";

        if (string.Equals(engine, "windows-media", StringComparison.OrdinalIgnoreCase))
        {
            var scriptPath = Path.Combine(Environment.CurrentDirectory, "Scripts", "Test-WindowsMediaOcr.ps1");
            return new PowerShellWindowsMediaOcrEngine(scriptPath);
        }

        if (string.Equals(engine, "tesseract", StringComparison.OrdinalIgnoreCase))
        {
            var tessdataPath = Path.Combine(AppContext.BaseDirectory, "tessdata");
            return new TesseractOcrEngine(tessdataPath);
        }

        return new NoOpOcrEngine();
    }
}
