/*
 * Colors the background of character ranges inside diff view lines. The caller fills
 * InlineChanges, keyed by document line number, with InlineChange entries that each give a column
 * range and a change type. ColorizeLine then paints each range in a translucent color for that
 * type, trimming ranges that run past the line's end. Clear empties the map.
 */
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Presentation transformer that applies character-level colors to diff view lines.
/// Per-character differences are colored with semi-transparent overlays.
/// </summary>
public class DiffInlineHighlighter : DocumentColorizingTransformer
{
    /// <summary>
    /// Keyed by DocumentLine.LineNumber. Each entry's columns are character offsets from the start
    /// of that line.
    /// </summary>
    public Dictionary<int, List<InlineChange>> InlineChanges { get; } = new();

    private static readonly SolidColorBrush DeletedInlineBrush = new(Color.FromArgb(120, 255, 80, 80));
    private static readonly SolidColorBrush InsertedInlineBrush = new(Color.FromArgb(120, 0, 200, 0));
    private static readonly SolidColorBrush ModifiedInlineBrush = new(Color.FromArgb(130, 220, 180, 0));

    static DiffInlineHighlighter()
    {
        // The brushes are static and shared by every instance, so they are frozen to make them
        // unmodifiable and shareable across threads.
        DeletedInlineBrush.Freeze();
        InsertedInlineBrush.Freeze();
        ModifiedInlineBrush.Freeze();
    }

    public void Clear()
    {
        InlineChanges.Clear();
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        int lineNumber = line.LineNumber;
        if (!InlineChanges.TryGetValue(lineNumber, out List<InlineChange>? changes))
        {
            return;
        }

        int lineOffset = line.Offset;
        int lineLength = line.Length;

        foreach (InlineChange change in changes)
        {
            int start = lineOffset + change.StartColumn;
            int end = lineOffset + change.StartColumn + change.Length;

            // For a line of length 10, a change at column 8 with length 5 is clamped to end at 10,
            // so columns 8 and 9 are colored. A change starting at 12 is skipped, as is a change
            // of zero length.
            if (start >= lineOffset + lineLength)
            {
                continue;
            }

            if (end > lineOffset + lineLength)
            {
                end = lineOffset + lineLength;
            }

            if (start >= end)
            {
                continue;
            }

            Brush brush = change.Type switch
            {
                DiffLineType.Deleted => DeletedInlineBrush,
                DiffLineType.Inserted => InsertedInlineBrush,
                DiffLineType.Modified => ModifiedInlineBrush,
                _ => ModifiedInlineBrush
            };

            // Each change sets the background of the elements in its range. Where ranges overlap,
            // the later change in the list sets the color last.
            ChangeLinePart(start, end, element =>
            {
                element.BackgroundBrush = brush;
            });
        }
    }
}

/// <summary>
/// Immutable representation of a character-level difference within a line.
/// </summary>
public readonly struct InlineChange
{
    public required int StartColumn { get; init; }
    /// <summary>
    /// The length is counted in characters from StartColumn.
    /// </summary>
    public required int Length { get; init; }
    public required DiffLineType Type { get; init; }
}
