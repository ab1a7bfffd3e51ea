/*
 * Describes one find-in-files request: the text to look for, the match rules, and where to search.
 */
namespace NotepadPlusPlusClone.Models;

public sealed class FindInFilesSearchOptions
{
    public required string SearchText { get; init; }

    /// <summary>
    /// Defaults to all files; subdirectories are searched unless IncludeSubDirectories is set to
    /// false.
    /// </summary>
    public string FileFilter { get; init; } = "*.*";

    public FindInFilesScope Scope { get; init; }

    public string? SearchDirectory { get; init; }

    public bool IncludeSubDirectories { get; init; } = true;

    public bool MatchCase { get; init; }

    public bool WholeWord { get; init; }

    public bool UseRegex { get; init; }

    /// <summary>
    /// Path, tab title and text of open editor documents; null when none are supplied.
    /// </summary>
    public IReadOnlyList<(string FilePath, string DisplayTitle, string Text)>? OpenDocuments { get; init; }
}
