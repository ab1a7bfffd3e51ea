namespace NotepadPlusPlusClone.Models;

/// <summary>
/// One hit: where it is, how long the matched text is, and the full line text for display.
/// </summary>
public sealed class FindInFilesMatch
{
    public required string FilePath { get; init; }

    public string DisplayFileName => Path.GetFileName(FilePath);

    public required int LineNumber { get; init; }

    public required int ColumnNumber { get; init; }

    public required string LineText { get; init; }

    public required int MatchLength { get; init; }

    /// <summary>True when this match comes from an already-open editor document.</summary>
    public bool IsOpenDocument { get; init; }
}
