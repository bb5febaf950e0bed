/*
 * Loads every .md file in a folder, optionally with its subfolders, through the parser. It drops
 * the notes the parser cannot read and sorts the rest newest first by capture time.
 */
using System.IO;

namespace ObraRex.Spike001.Services;

public sealed class CaptureLibraryService
{
    private readonly CaptureArtifactParser parser;

    public CaptureLibraryService()
        : this(new CaptureArtifactParser())
    {
    }

    public CaptureLibraryService(CaptureArtifactParser parser)
    {
        this.parser = parser;
    }

    public CaptureLibraryResult LoadCaptures(string? folder, string captureType, bool includeSubfolders = false)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return new CaptureLibraryResult(Array.Empty<CaptureRecord>(), 0, 0, includeSubfolders);
        }

        var searchOption = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // The list is materialized so the number of files found can be reported next to the number
        // parsed.
        var markdownPaths = Directory.EnumerateFiles(folder, "*.md", searchOption).ToList();
        var records = markdownPaths
            .Select(path => parser.TryParse(path, captureType))
            .Where(record => record is not null)
            .Cast<CaptureRecord>()
            .OrderByDescending(record => record.CapturedAt ?? File.GetLastWriteTime(record.MarkdownPath))
            .ToList();

        return new CaptureLibraryResult(records, markdownPaths.Count, records.Count, includeSubfolders);
    }
}
