using System.Text.RegularExpressions;

namespace ObraRex.Spike001.Services;

/// <summary>
/// Advisory only: a short fixed list of plain rules flags what may be private, and nothing is
/// redacted or blocked.
/// </summary>
public sealed class PrivacySignalService
{
    private static readonly (string Label, Regex Pattern)[] MetadataRules =
    [
        ("private browsing", Rule(@"\b(InPrivate|Incognito|Private Browsing)\b")),
        ("password manager", Rule(@"\b(1Password|Bitwarden|KeePass(XC)?|LastPass|Dashlane|Password Manager)\b")),
        ("banking", Rule(@"\bbank(ing)?\b")),
        ("sign-in page", Rule(@"\b(sign[ -]?in|log[ -]?in)\b"))
    ];

    private static readonly (string Label, Regex Pattern)[] OcrRules =
    [
        ("email address", Rule(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b")),
        // 13 to 19 digits, optionally grouped by spaces or dashes, as payment cards are printed.
        ("payment card number", Rule(@"\b(?:\d[ -]?){12,18}\d\b")),
        ("password text", Rule(@"\b(password|passcode|passwd)\b"))
    ];

    public PrivacySignalResult Detect(WindowInfo window, OcrResult ocrResult)
    {
        var metadataSignals = Find(MetadataRules, $"{window.Title} {window.ProcessName}");
        var ocrSignals = Find(OcrRules, ocrResult.Text);
        return new PrivacySignalResult(metadataSignals.Concat(ocrSignals).Distinct(StringComparer.Ordinal).ToList(), metadataSignals, ocrSignals);
    }

    private static List<string> Find((string Label, Regex Pattern)[] rules, string text)
    {
        return rules.Where(rule => rule.Pattern.IsMatch(text)).Select(rule => rule.Label).ToList();
    }

    private static Regex Rule(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
