/*
 * Runs one capture attempt end to end. It builds a request with a fresh id and gets the output
 * folder and note path from storage. It then takes the screenshot, runs OCR on the saved image,
 * detects privacy signals and writes the Markdown note through the export service. The public
 * overloads differ only in how the target is given: a raw window, a target-selector decision, or
 * the foreground window routed through a new selector. A blocked decision skips screenshot and OCR
 * but still writes a Skipped note.
 */
using System.Drawing;

namespace ObraRex.Spike001.Services;

public sealed class CaptureCoordinator
{
    private readonly IWindowInfoService windowInfoService;
    private readonly IScreenCaptureService screenCaptureService;
    private readonly IOcrEngine ocrEngine;
    private readonly PrivacySignalService privacySignalService;
    private readonly MarkdownExportService markdownExportService;
    private readonly LocalStorageService localStorageService;

    public CaptureCoordinator(
        IWindowInfoService windowInfoService,
        IScreenCaptureService screenCaptureService,
        IOcrEngine ocrEngine,
        PrivacySignalService privacySignalService,
        MarkdownExportService markdownExportService,
        LocalStorageService localStorageService)
    {
        this.windowInfoService = windowInfoService;
        this.screenCaptureService = screenCaptureService;
        this.ocrEngine = ocrEngine;
        this.privacySignalService = privacySignalService;
        this.markdownExportService = markdownExportService;
        this.localStorageService = localStorageService;
    }

    /// <summary>
    /// Uses a fresh selector per call, so no last-good-window memory carries over between these
    /// captures. The decision overload keeps the self-capture guard, as for the button and hotkey.
    /// </summary>
    public async Task<CaptureArtifact> CaptureActiveWindowAsync(string trigger, CancellationToken cancellationToken = default)
    {
        var targetDecision = new CaptureTargetSelector().ResolveWithDiagnostics(windowInfoService.GetForegroundWindow());

        return await CaptureWindowAsync(trigger, targetDecision, cancellationToken);
    }

    public async Task<CaptureArtifact> CaptureWindowAsync(string trigger, WindowInfo window, CancellationToken cancellationToken = default)
    {
        // A window passed in directly has no selection diagnostics. The slots that CreateRequest
        // fills from a decision are therefore left null, null and false.
        var request = new CaptureRequest(CreateCaptureId(), trigger, "Active Window", DateTimeOffset.Now, null, null, false);
        var outputFolder = localStorageService.GetSpikeOutputFolder();

        return await CaptureWindowAsync(request, outputFolder, window, cancellationToken);
    }

    public async Task<CaptureArtifact> CaptureWindowAsync(string trigger, CaptureTargetDecision decision, CancellationToken cancellationToken = default)
    {
        var request = CreateRequest(trigger, decision);
        var outputFolder = localStorageService.GetSpikeOutputFolder();
        if (decision.CaptureBlocked)
        {
            // The policy's skip reason is preferred, and the general decision reason is used when
            // it is null.
            return CreateSkippedArtifact(request, outputFolder, decision.SelectedWindow, decision.SkipReason ?? decision.Reason);
        }

        return await CaptureWindowAsync(request, outputFolder, decision.SelectedWindow, cancellationToken);
    }

    /// <summary>
    /// Every path writes a Markdown note, including failures, so each attempt leaves a record. A
    /// caller's cancellation is no failure: it reaches the caller and writes no note.
    /// </summary>
    private async Task<CaptureArtifact> CaptureWindowAsync(
        CaptureRequest request,
        string outputFolder,
        WindowInfo window,
        CancellationToken cancellationToken)
    {
        // The path is fixed before the try, so a failure note lands at the same path a success
        // would have used. An exception thrown by this call itself is not caught here.
        var markdownPath = localStorageService.GetMarkdownPath(outputFolder, request, window);
        try
        {
            var image = await screenCaptureService.CaptureWindowAsync(window, outputFolder, request.CaptureId, cancellationToken);
            var ocrResult = await ocrEngine.ExtractTextAsync(image.ImagePath, cancellationToken);
            var privacySignals = privacySignalService.Detect(window, ocrResult);
            // Captured needs both non-blank text and an empty OCR note. Any OCR note, or blank
            // text, turns the attempt into NoText.
            var status = !string.IsNullOrWhiteSpace(ocrResult.Text) && string.IsNullOrWhiteSpace(ocrResult.Note)
                ? CaptureStatus.Captured
                : CaptureStatus.NoText;

            var artifact = new CaptureArtifact(
                request.CaptureId,
                status,
                request,
                window,
                image,
                ocrResult,
                privacySignals,
                markdownPath,
                null,
                null);

            // If writing this note throws, the catch below records the attempt as Failed and
            // writes again to the same path.
            markdownExportService.Write(artifact);
            return artifact;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The empty OCR result keeps the engine name, so the failed note still names the
            // configured engine.
            var failedOcr = new OcrResult(
                ocrEngine.Name,
                string.Empty,
                null,
                Array.Empty<OcrTextLine>(),
                "Capture failed before OCR could complete.");

            // Privacy detection still runs, now with the window data and no text.
            var privacySignals = privacySignalService.Detect(window, failedOcr);
            var artifact = new CaptureArtifact(
                request.CaptureId,
                CaptureStatus.Failed,
                request,
                window,
                Image: null,
                failedOcr,
                privacySignals,
                markdownPath,
                "Capture Pipeline",
                ex.Message);

            markdownExportService.Write(artifact);
            return artifact;
        }
    }

    private CaptureArtifact CreateSkippedArtifact(CaptureRequest request, string outputFolder, WindowInfo window, string reason)
    {
        var markdownPath = localStorageService.GetMarkdownPath(outputFolder, request, window);
        var ocrResult = new OcrResult(ocrEngine.Name, string.Empty, null, Array.Empty<OcrTextLine>(), "Capture skipped before screenshot/OCR. " + reason);
        var privacySignals = privacySignalService.Detect(window, ocrResult);
        var artifact = new CaptureArtifact(
            request.CaptureId,
            CaptureStatus.Skipped,
            request,
            window,
            Image: null,
            ocrResult,
            privacySignals,
            markdownPath,
            "Target Selection",
            reason);

        markdownExportService.Write(artifact);
        return artifact;
    }

    private static string CreateCaptureId()
    {
        // Cuts the string to 23 characters: the 4-character prefix, 8 date digits, a dash, 6 time
        // digits, a dash, and the first 3 hex digits of a new GUID. Two captures in the same
        // second differ only in those 3 random digits.
        return ($"dbd-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}")[..23];
    }

    private static CaptureRequest CreateRequest(string trigger, CaptureTargetDecision decision)
    {
        // Copies the decision's trigger window, reason and fallback flag onto the request.
        return new CaptureRequest(CreateCaptureId(), trigger, "Active Window", DateTimeOffset.Now, decision.TriggerForegroundWindow, decision.Reason, decision.FallbackUsed);
    }
}
