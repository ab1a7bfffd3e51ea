/*
 * Draws a filled, outlined blue circle in a 16-pixel-wide margin beside each visible line whose
 * document line number is in BookmarkedLines. The brush and pen are created on first render,
 * frozen, and reused until InvalidateCache clears them. Repaints come from the text view's
 * VisualLinesChanged event, which the margin subscribes to while attached to a view, and from
 * Refresh, which callers use after changing the bookmark set.
 */
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using WinMediaColor = System.Windows.Media.Color;
using WinSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// A custom AvalonEdit left-side margin that renders a round blue marker, with a blue outline,
/// on every bookmarked line.
/// </summary>
public sealed class BookmarkMarginRenderer : AbstractMargin
{
    private static readonly WinMediaColor BOOKMARK_BLUE = WinMediaColor.FromRgb(0x33, 0x99, 0xFF);
    private const double MARGIN_WIDTH = 16.0;
    private const double MARKER_DIAMETER = 10.0;

    /// <summary>
    /// Both stay null until the first render that has bookmarks; InvalidateCache resets them so the
    /// next render rebuilds them.
    /// </summary>
    private System.Windows.Media.Brush? _cachedMarkerBrush;
    private System.Windows.Media.Pen? _cachedMarkerPen;

    /// <summary>
    /// Holds 1-based document line numbers; changing the set does not repaint anything, so callers
    /// follow a change with Refresh.
    /// </summary>
    public SortedSet<int> BookmarkedLines { get; set; } = new();

    public void InvalidateCache()
    {
        _cachedMarkerBrush = null;
        _cachedMarkerPen = null;
        InvalidateVisual();
    }

    public void Refresh() => InvalidateVisual();

    protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
    {
        // Requests a fixed 16-pixel width and no height of its own.
        return new System.Windows.Size(MARGIN_WIDTH, 0);
    }

    protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
    {
        if (TextView is null || !TextView.VisualLinesValid) return;

        // No bookmarks at all: skip per-visual-line iteration entirely rather than
        // testing BookmarkedLines.Contains once per visible line to draw nothing.
        if (BookmarkedLines.Count == 0) return;

        _cachedMarkerBrush ??= CreateMarkerBrush();
        _cachedMarkerPen ??= CreateMarkerPen(_cachedMarkerBrush);

        double markerRadius = MARKER_DIAMETER / 2.0;
        double markerX = MARGIN_WIDTH / 2.0;

        // Each visual line is matched by its first document line, so a marker appears only for
        // bookmarked lines that are currently laid out.
        foreach (var line in TextView.VisualLines)
        {
            int lineNumber = line.FirstDocumentLine.LineNumber;
            if (BookmarkedLines.Contains(lineNumber))
            {
                // Vertical centre of the line in margin coordinates: for a line top of 200, a
                // scroll offset of 180 and a line height of 16, y is 200 - 180 + 8 = 28; markerX
                // of 8 centres the 10-pixel circle in the 16-pixel margin.
                double y = line.GetTextLineVisualYPosition(line.TextLines[0], VisualYPosition.LineTop)
                           - TextView.ScrollOffset.Y + line.Height / 2.0;

                drawingContext.DrawEllipse(
                    _cachedMarkerBrush,
                    _cachedMarkerPen,
                    new System.Windows.Point(markerX, y),
                    markerRadius,
                    markerRadius);
            }
        }
    }

    protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
    {
        if (oldTextView is not null)
        {
            // Detaching from the old view first stops a replaced view from repainting this margin.
            oldTextView.VisualLinesChanged -= OnVisualLinesChanged;
        }

        base.OnTextViewChanged(oldTextView, newTextView);

        if (newTextView is not null)
        {
            newTextView.VisualLinesChanged += OnVisualLinesChanged;
        }
    }

    private void OnVisualLinesChanged(object? sender, EventArgs e) => InvalidateVisual();

    private static System.Windows.Media.Brush CreateMarkerBrush()
    {
        var brush = new WinSolidColorBrush(BOOKMARK_BLUE);
        // A frozen brush is read-only and is reused on every render without change tracking.
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }
        return brush;
    }

    // A 0.75 px outline in a darker blue than the fill.
    private static System.Windows.Media.Pen CreateMarkerPen(System.Windows.Media.Brush fill)
    {
        var outlineBrush = new WinSolidColorBrush(WinMediaColor.FromRgb(0x22, 0x77, 0xDD));
        if (outlineBrush.CanFreeze)
        {
            outlineBrush.Freeze();
        }

        var pen = new System.Windows.Media.Pen(outlineBrush, 0.75);
        if (pen.CanFreeze)
        {
            pen.Freeze();
        }
        return pen;
    }
}
