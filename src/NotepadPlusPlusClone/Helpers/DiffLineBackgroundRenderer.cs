/*
 * Paints a full-width translucent band behind each visible diff line whose type is listed in
 * LineDiffTypes. Inserted, deleted, modified and imaginary lines each get their own color, and
 * unchanged or unlisted lines get none. The caller fills the map, keyed by document line number.
 */
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// IBackgroundRenderer that paints per-line diff highlights behind the text.
/// Used in the diff view editors to visually distinguish inserted, deleted, modified,
/// and imaginary (alignment) lines.
/// </summary>
public class DiffLineBackgroundRenderer : IBackgroundRenderer
{
    private static readonly SolidColorBrush InsertedBrush = new(Color.FromArgb(60, 0, 180, 0));
    private static readonly SolidColorBrush DeletedBrush = new(Color.FromArgb(60, 255, 50, 50));
    /// <summary>
    /// Each band's fill comes from one of these static brushes, which are frozen and shared by
    /// every instance.
    /// </summary>
    private static readonly SolidColorBrush ModifiedBrush = new(Color.FromArgb(60, 220, 180, 0));
    private static readonly SolidColorBrush ImaginaryBrush = new(Color.FromArgb(40, 128, 128, 128));

    static DiffLineBackgroundRenderer()
    {
        InsertedBrush.Freeze();
        DeletedBrush.Freeze();
        ModifiedBrush.Freeze();
        ImaginaryBrush.Freeze();
    }

    /// <summary>
    /// Keyed by DocumentLine.LineNumber. An entry of Unchanged is treated the same as a missing
    /// key.
    /// </summary>
    public Dictionary<int, DiffLineType> LineDiffTypes { get; } = new();

    /// <summary>
    /// Background is the lowest layer, so the bands sit under the selection and the text.
    /// </summary>
    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (LineDiffTypes.Count == 0)
        {
            return;
        }

        foreach (VisualLine visualLine in textView.VisualLines)
        {
            // When a visual line holds several document lines, only the first one's type decides
            // the band's color.
            int lineNumber = visualLine.FirstDocumentLine.LineNumber;
            if (!LineDiffTypes.TryGetValue(lineNumber, out DiffLineType diffType))
            {
                continue;
            }

            if (diffType == DiffLineType.Unchanged)
            {
                continue;
            }

            Brush? brush = diffType switch
            {
                DiffLineType.Inserted => InsertedBrush,
                DiffLineType.Deleted => DeletedBrush,
                DiffLineType.Modified => ModifiedBrush,
                DiffLineType.Imaginary => ImaginaryBrush,
                _ => null
            };

            if (brush is null)
            {
                continue;
            }

            // Converts the document coordinate to a viewport coordinate. The band starts at x 0
            // and spans ActualWidth, so horizontal scrolling does not shift it.
            double top = visualLine.VisualTop - textView.ScrollOffset.Y;
            double height = visualLine.Height;
            drawingContext.DrawRectangle(brush, null, new Rect(0, top, textView.ActualWidth, height));
        }
    }
}
