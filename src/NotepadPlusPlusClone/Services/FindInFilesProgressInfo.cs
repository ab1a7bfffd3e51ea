namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Progress snapshot used while Find in Files runs or replaces matches.
/// </summary>
public sealed class FindInFilesProgressInfo
{
    /// <summary>
    /// Read with TotalItems to show progress, e.g. 5 processed of 20 total is 25%.
    /// </summary>
    public int ProcessedItems { get; init; }

    public int TotalItems { get; init; }

    public int MatchCount { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so it can be shown without a check.
    /// </summary>
    public string CurrentItem { get; init; } = string.Empty;
}

/// <summary>
/// Summary of replacements applied across all searched documents.
/// </summary>
public sealed class FindInFilesReplaceResult
{
    public int TotalReplacements { get; init; }

    public int FilesModified { get; init; }

    public IReadOnlyDictionary<string, string> DocumentReplacements { get; init; }
}
