/*
 * Turns one capture Markdown note into a CaptureRecord by reading two metadata sources from the
 * same text. The first is the "Key: value" header lines above the first "## " heading; the second
 * is a fenced evidence-envelope block of YAML-like scalars and lists. TryParse merges them through
 * nested Get calls, where each inner call is the fallback of the outer one, so the outermost key
 * holding a non-blank value wins. Browser notes change the defaults for status, OCR fields and
 * title. Any exception yields null, and callers drop that note.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace ObraRex.Spike001.Services;

public sealed partial class CaptureArtifactParser
{
    public CaptureRecord? TryParse(string markdownPath, string captureType)
    {
        try
        {
            if (!File.Exists(markdownPath))
            {
                return null;
            }

            var markdown = File.ReadAllText(markdownPath);
            var headers = ParseHeaders(markdown);
            var envelope = ParseEvidenceEnvelope(markdown);
            // A note counts as a browser capture when the caller asks for Browser or when the
            // envelope's artifact_type or created_by_tool says so. Any one match is enough, and
            // each comparison ignores case.
            var browserByEnvelope = string.Equals(captureType, "Browser", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Get(envelope, "artifact_type"), "browser_capture", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Get(envelope, "created_by_tool"), "BrowserBeast", StringComparison.OrdinalIgnoreCase);
            // The record, its title and its IsBrowserCapture follow that judgement too, so a
            // browser note in a desktop folder still reads as a browser capture.
            captureType = browserByEnvelope ? "Browser" : captureType;
            // Id precedence: the CaptureId header, then the envelope's artifact_id, then the file
            // name without its extension.
            var captureId = Get(headers, "CaptureId");
            if (string.IsNullOrWhiteSpace(captureId))
            {
                captureId = Get(envelope, "artifact_id");
            }

            if (string.IsNullOrWhiteSpace(captureId))
            {
                captureId = Path.GetFileNameWithoutExtension(markdownPath);
            }

            var imagePath = ResolveImagePath(markdownPath, captureId, Get(headers, "Image"), Get(envelope, "companion_files"));
            // For the capture time the envelope wins over the headers, unlike most fields. The
            // order is created_at and captured_at in the envelope, then created_at, captured_at
            // and Captured in the headers.
            var captured = Get(envelope, "created_at", Get(envelope, "captured_at", Get(headers, "created_at", Get(headers, "captured_at", Get(headers, "Captured")))));
            var capturedAt = ParseCapturedAt(captured);
            // An absent or unparsable time falls back to the note's last write time, so CapturedAt
            // is never null on records built here.
            if (capturedAt is null)
            {
                capturedAt = File.GetLastWriteTime(markdownPath);
            }

            // The header wins over the envelope here. With neither, browser notes default to
            // "captured" and all others to "unknown".
            var captureStatus = Get(headers, "Capture Status", Get(envelope, "capture_status", browserByEnvelope ? "captured" : "unknown"));
            var ocrEngine = Get(headers, "OCR Engine", Get(envelope, "ocr_status"));
            var ocrConfidence = Get(headers, "OCR Confidence", Get(envelope, "ocr_confidence"));
            // A browser envelope may hold the literal text "null" for OCR fields. That text and
            // blank both become the browser label, while other notes get "unknown" for the engine
            // and "unavailable" for the confidence.
            if (browserByEnvelope)
            {
                ocrEngine = string.IsNullOrWhiteSpace(ocrEngine) || string.Equals(ocrEngine, "null", StringComparison.OrdinalIgnoreCase) ? "Browser text capture" : ocrEngine;
                ocrConfidence = string.IsNullOrWhiteSpace(ocrConfidence) || string.Equals(ocrConfidence, "null", StringComparison.OrdinalIgnoreCase) ? "Browser text capture" : ocrConfidence;
            }
            else
            {
                ocrEngine = string.IsNullOrWhiteSpace(ocrEngine) ? "unknown" : ocrEngine;
                ocrConfidence = string.IsNullOrWhiteSpace(ocrConfidence) ? "unavailable" : ocrConfidence;
            }
            var privacySignals = Get(headers, "Privacy Signals", Get(envelope, "privacy_signals", "none"));
            // The literal "null" from the envelope is treated like blank, so it shows as "none"
            // rather than as the word null.
            if (string.IsNullOrWhiteSpace(privacySignals) || string.Equals(privacySignals, "null", StringComparison.OrdinalIgnoreCase))
            {
                privacySignals = "none";
            }

            return new CaptureRecord(
                captureType,
                captureId,
                capturedAt,
                Get(headers, "Source App", Get(envelope, "source_app", Get(headers, "Platform", Get(envelope, "source_platform", "unknown")))),
                GetTitle(markdown, headers, captureType),
                Get(headers, "Source", Get(envelope, "source_url")),
                Get(headers, "Platform", Get(envelope, "source_platform")),
                Get(headers, "Browser", Get(envelope, "source_app")),
                Get(headers, "Capture Mode", Get(envelope, "capture_mode")),
                Get(headers, "Word Count", Get(envelope, "word_count")),
                captureStatus,
                ocrEngine,
                ocrConfidence,
                privacySignals,
                markdownPath,
                imagePath,
                markdown);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The Window Title header wins for every capture type. Without it, non-browser notes read
    /// "unknown". Browser notes take the text after a leading "# " on the first line only, then the
    /// Source header, then "Browser capture"; for example, "# Search results" gives "Search
    /// results".
    /// </summary>
    private static string GetTitle(string markdown, Dictionary<string, string> headers, string captureType)
    {
        var windowTitle = Get(headers, "Window Title");
        if (!string.IsNullOrWhiteSpace(windowTitle))
        {
            return windowTitle;
        }

        if (!string.Equals(captureType, "Browser", StringComparison.OrdinalIgnoreCase))
        {
            return "unknown";
        }

        using var reader = new StringReader(markdown);
        var firstLine = reader.ReadLine();
        return firstLine?.StartsWith("# ", StringComparison.Ordinal) == true
            ? firstLine[2..].Trim()
            : Get(headers, "Source", "Browser capture");
    }

    /// <summary>
    /// Only preamble lines count, because the scan stops at the first "## " line. Each line splits
    /// at its first colon, so "Captured: 10:15:30" keeps "10:15:30" whole. Lines with no colon or a
    /// leading colon are skipped, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ParseHeaders(string markdown)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StringReader(markdown);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                break;
            }

            var separatorIndex = line.IndexOf(':');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = NormalizeHeaderKey(line[..separatorIndex]);
            var value = line[(separatorIndex + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(key))
            {
                headers[key] = value;
            }
        }

        return headers;
    }

    /// <summary>
    /// Reads only the first block that opens with a line of ```evidence-envelope, up to the next
    /// ``` line or the end of the text. A key with an empty value or a value starting with "-"
    /// opens a list, and the following "- item" lines are joined with ", ". For example,
    /// "companion_files:", "  - shot.png", "  - text.txt" gives "shot.png, text.txt". A line
    /// matching neither pattern closes the open list.
    /// </summary>
    private static Dictionary<string, string> ParseEvidenceEnvelope(string markdown)
    {
        var envelope = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StringReader(markdown);
        var inEnvelope = false;
        string? currentListKey = null;
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (!inEnvelope)
            {
                inEnvelope = line.Trim().Equals("```evidence-envelope", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (line.Trim().Equals("```", StringComparison.Ordinal))
            {
                break;
            }

            // List items are checked before scalars, so "- a: b" under an open list is stored as
            // an item, not read as a key.
            var listMatch = EvidenceListItemLine().Match(line);
            if (listMatch.Success && !string.IsNullOrWhiteSpace(currentListKey))
            {
                var listValue = CleanEnvelopeValue(listMatch.Groups["value"].Value);
                if (!string.IsNullOrWhiteSpace(listValue))
                {
                    envelope[currentListKey] = string.IsNullOrWhiteSpace(Get(envelope, currentListKey))
                        ? listValue
                        : envelope[currentListKey] + ", " + listValue;
                }

                continue;
            }

            var match = EvidenceScalarLine().Match(line);
            if (!match.Success)
            {
                currentListKey = null;
                continue;
            }

            var key = match.Groups["key"].Value.Trim();
            var value = CleanEnvelopeValue(match.Groups["value"].Value);
            currentListKey = null;
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            if (value == "[]")
            {
                envelope[key] = string.Empty;
                continue;
            }

            // An inline "key: - first" opens the list and stores "first" as its first item.
            if (value.StartsWith("-", StringComparison.Ordinal))
            {
                currentListKey = key;
                value = CleanEnvelopeValue(value[1..]);
            }
            else if (string.IsNullOrWhiteSpace(value))
            {
                currentListKey = key;
                continue;
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                envelope[key] = value;
            }
        }

        return envelope;
    }

    /// <summary>
    /// Trims whitespace, then double quotes, then whitespace again, so ' "a b" ' becomes a b.
    /// </summary>
    private static string CleanEnvelopeValue(string value)
    {
        return value.Trim().Trim('"').Trim();
    }

    private static string NormalizeHeaderKey(string key)
    {
        // Drops leading characters that are not letters or digits, so a Markdown bullet vanishes:
        // "- Capture Status" becomes "Capture Status".
        return new string(key.Trim().SkipWhile(character => !char.IsLetterOrDigit(character)).ToArray()).Trim();
    }

    private static string Get(Dictionary<string, string> headers, string key, string fallback = "")
    {
        // A blank stored value counts as missing, which lets nested Get calls fall through to the
        // next source.
        return headers.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    private static DateTimeOffset? ParseCapturedAt(string captured)
    {
        return DateTimeOffset.TryParse(captured, out var parsedDate) ? parsedDate : null;
    }

    [GeneratedRegex(@"^\s*(?<key>[A-Za-z0-9_]+):\s*(?<value>.*?)\s*$")]
    private static partial Regex EvidenceScalarLine();

    [GeneratedRegex(@"^\s*-\s*(?<value>.+?)\s*$")]
    private static partial Regex EvidenceListItemLine();

    /// <summary>
    /// Tries four sources in order. First is the Image header as given, used only if that file
    /// exists. Second is each .png among the companion files, resolved against the note's folder
    /// unless rooted. Third is the first listed file matching the capture id followed by anything
    /// and .png. Last is the note's own name with "_Active Window" changed to "_ActiveWindow", plus
    /// .png. Returns null when none of these exists or the note's folder is missing.
    /// </summary>
    private static string? ResolveImagePath(string markdownPath, string captureId, string imageHeader, string companionFiles)
    {
        if (!string.IsNullOrWhiteSpace(imageHeader) && File.Exists(imageHeader))
        {
            return imageHeader;
        }

        var folder = Path.GetDirectoryName(markdownPath);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return null;
        }

        foreach (var file in companionFiles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var path = Path.IsPathRooted(file) ? file : Path.Combine(folder, file);
            if (File.Exists(path))
            {
                return path;
            }
        }

        var candidates = Directory.GetFiles(folder, captureId + "*.png");
        if (candidates.Length > 0)
        {
            return candidates[0];
        }

        var markdownName = Path.GetFileNameWithoutExtension(markdownPath).Replace("_Active Window", "_ActiveWindow", StringComparison.OrdinalIgnoreCase);
        var fallback = Path.Combine(folder, markdownName + ".png");
        return File.Exists(fallback) ? fallback : null;
    }
}
