namespace NotepadPlusPlusClone.Models;

/// <summary>
/// One topic in the in-app Help window's bundled offline manual — its stable identifier, display
/// title, category grouping, source Markdown file, keyword set, and display order within its category.
/// </summary>
public sealed class HelpTopic
{
    /// <summary>
    /// Id is the stable key; Title is only for display.
    /// </summary>
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required string Category { get; init; }

    public required string FileName { get; init; }

    /// <summary>
    /// Sorts topics within their Category only, not across the whole manual.
    /// </summary>
    public required int Order { get; init; }

    public required IReadOnlyList<string> Keywords { get; init; }
}
