/*
 * Paints a background over search matches given in Segments as absolute document offsets. On each
 * line redraw, every segment is clipped to that line's range and the overlapping part gets the
 * shared brush. Assigning Segments changes only what later redraws see; this class does not
 * request a redraw.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace NotepadPlusPlusClone.Helpers;

public class SearchHighlightTransformer : DocumentColorizingTransformer
{
    // Reused frozen brush — allocated once, shared across all line draws
    private static readonly System.Windows.Media.SolidColorBrush HighlightBrush =
        new(System.Windows.Media.Color.FromArgb(80, 255, 255, 0));

    static SearchHighlightTransformer()
    {
        // Freezing in the static constructor happens before any instance can draw, so one
        // read-only brush is shared by every line and every instance.
        HighlightBrush.Freeze();
    }

    public IReadOnlyList<(int start, int length)> Segments { get; set; } = Array.Empty<(int start, int length)>();

    protected override void ColorizeLine(DocumentLine line)
    {
        int lineStart = line.Offset;
        int lineEnd = line.EndOffset;
        // Every segment is checked against each line drawn, so the cost grows with the number of
        // segments.
        foreach (var (start, len) in Segments)
        {
            int end = start + len;
            // For a line spanning offsets 10 to 20, segment (15, 10) ends at 25, so 15 to 20 is
            // painted, while a segment ending exactly at 10 does not touch the line. A zero-length
            // segment inside the line passes this test but fails hs < he below.
            if (end > lineStart && start < lineEnd)
            {
                int hs = Math.Max(start, lineStart);
                int he = Math.Min(end, lineEnd);
                if (hs < he)
                {
                    ChangeLinePart(hs, he, element =>
                    {
                        element.BackgroundBrush = HighlightBrush;
                    });
                }
            }
        }
    }
}
