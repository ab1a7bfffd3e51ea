/*
 * Draws bracket guides beneath the editor text. For every multiline pair that the tracker reports
 * in the visible range, it draws a faint dotted vertical line at the left-hand bracket's column,
 * running from the opening line's center to the closing line's center. If the caret is at one
 * bracket of a pair, that pair gets outlined rectangles and a stronger guide instead of the faint
 * one. Each Draw first rebuilds a viewport position cache keyed by document line number, and both
 * drawing paths read from it. Assigning Tracker makes its PairsChanged event redraw the layer.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Draws structural guides for tracked multiline brace pairs and emphasizes
/// the active pair when the caret brackets it.
/// </summary>
public sealed class BracketHighlightRenderer : IBackgroundRenderer
{
    /// <summary>
    /// Supplies the caret for the active-pair lookup and the TextView whose layer Invalidate
    /// redraws.
    /// </summary>
    private readonly TextArea _textArea;
    private BracketPairTracker? _tracker;
    private Brush? _cachedGuideBrush;
    private Pen? _cachedGuidePen;
    /// <summary>
    /// Maps a document line number to the line's top, measured from the viewport, and its height.
    /// It is cleared and refilled at the start of every Draw, so it holds only the lines visible in
    /// that pass.
    /// </summary>
    private readonly Dictionary<int, (double Top, double Height)> _linePositionCache = [];

    public BracketHighlightRenderer(TextArea textArea)
    {
        _textArea = textArea ?? throw new ArgumentNullException(nameof(textArea));
    }

    public BracketPairTracker? Tracker
    {
        get => _tracker;
        set
        {
            // Returning early on the same instance keeps Invalidate from being subscribed twice to
            // one tracker.
            if (ReferenceEquals(_tracker, value))
            {
                return;
            }

            if (_tracker is not null)
            {
                // The old tracker is unsubscribed so that its later scans no longer redraw this
                // view.
                _tracker.PairsChanged -= Invalidate;
            }

            _tracker = value;

            if (_tracker is not null)
            {
                _tracker.PairsChanged += Invalidate;
            }

            // Redraws at once, because the set of pairs to show has changed, including to none
            // when value is null.
            Invalidate();
        }
    }

    public void Invalidate()
    {
        // Only schedules a redraw of the layer; Draw runs later, during the TextView's rendering.
        _textArea.TextView.InvalidateLayer(Layer);
    }

    /// <summary>
    /// Drops the guide brush and pen so that the next Draw looks up "LineNumbersForeground" again.
    /// It does not request a redraw, so call Invalidate too. The active-pair brushes are not
    /// cached.
    /// </summary>
    public void InvalidateCache()
    {
        _cachedGuideBrush = null;
        _cachedGuidePen = null;
    }

    /// <summary>
    /// Selection sits below the Text layer, so the rectangles and guides paint behind the glyphs.
    /// </summary>
    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(textView);
        ArgumentNullException.ThrowIfNull(drawingContext);

        // VisualLines[0] and [^1] below need at least one visual line, so an empty view draws
        // nothing.
        if (_tracker is not { } tracker
            || textView.Document is not { } document
            || textView.VisualLines.Count == 0)
        {
            return;
        }

        // A visual line can hold several document lines, so the range runs from the first line of
        // the first visual line to the last line of the last one.
        DocumentLine firstVisibleLineModel = textView.VisualLines[0].FirstDocumentLine;
        DocumentLine lastVisibleLineModel = textView.VisualLines[^1].LastDocumentLine;
        int firstVisibleLine = firstVisibleLineModel.LineNumber;
        int lastVisibleLine = lastVisibleLineModel.LineNumber;

        // Clear and reuse the dictionary to reduce GC pressure
        _linePositionCache.Clear();
        PopulateVisibleLinePositions(textView, _linePositionCache);
        _cachedGuideBrush ??= ResolveBrush("LineNumbersForeground", Colors.Gray, 0.35);
        _cachedGuidePen ??= CreatePen(_cachedGuideBrush, 1d, dashed: true);

        // Compute once per Draw call and reuse both in the guide loop (to skip an already
        // highlighted pair) and in DrawActivePair.
        BracketHighlightPair? activePair = FindActivePair(tracker, document);

        foreach ((int openingOffset, int closingOffset) in tracker.FindPairsOverlapping(
                     firstVisibleLineModel.Offset,
                     lastVisibleLineModel.EndOffset - firstVisibleLineModel.Offset))
        {
            // Skips the active pair here so it is not painted twice, once faint and once
            // emphasized.
            if (activePair is not { } pair
                || openingOffset != pair.OpeningBracketOffset
                || closingOffset != pair.ClosingBracketOffset)
            {
                DrawGuideLine(
                    textView,
                    drawingContext,
                    document,
                    openingOffset,
                    closingOffset,
                    firstVisibleLine,
                    lastVisibleLine,
                    _linePositionCache,
                    _cachedGuidePen);
            }
        }

        // Drawn after the guide loop so the emphasized pair paints over any faint guides beneath
        // it.
        if (activePair is not null)
        {
            DrawActivePair(
                textView,
                drawingContext,
                document,
                activePair.Value,
                firstVisibleLine,
                lastVisibleLine,
                _linePositionCache);
        }
    }

    /// <returns>The pair to emphasize, or null when the caret isn't on a bracket.</returns>
    private BracketHighlightPair? FindActivePair(BracketPairTracker tracker, TextDocument document)
    {
        int caretOffset = _textArea.Caret.Offset;
        // Rejects a caret offset past the text. TryGetBracketCandidate picks the bracket offset,
        // and FindPairAt returns a pair only if that offset is one of its ends and both characters
        // still match.
        if (caretOffset <= document.TextLength
            && EditorCommandService.TryGetBracketCandidate(
                document,
                caretOffset,
                out int bracketOffset,
                out bool characterBeforeCaret)
            && tracker.FindPairAt(bracketOffset) is ({ } openingOffset, { } closingOffset))
        {
            return new BracketHighlightPair(openingOffset, closingOffset, characterBeforeCaret);
        }

        return null;
    }

    private static void DrawGuideLine(
        TextView textView,
        DrawingContext drawingContext,
        TextDocument document,
        int openingOffset,
        int closingOffset,
        int firstVisibleLine,
        int lastVisibleLine,
        Dictionary<int, (double Top, double Height)> linePositions,
        Pen pen)
    {
        int openingLine = document.GetLineByOffset(openingOffset).LineNumber;
        int closingLine = document.GetLineByOffset(closingOffset).LineNumber;
        // Pairs on a single line get no guide.
        if (openingLine == closingLine)
        {
            return;
        }

        // Skips pairs that close above the first visible line or open below the last visible line.
        if (closingLine < firstVisibleLine || openingLine > lastVisibleLine)
        {
            return;
        }

        double openingX = EstimateCharacterCenterX(textView, openingOffset);
        double closingX = EstimateCharacterCenterX(textView, closingOffset);
        // Uses the smaller column so the line sits under the leftmost bracket. For example, an
        // opening bracket at column 8 and a closing one at column 4 give a line at column 4's
        // center.
        double x = Math.Min(openingX, closingX);

        // A bracket line absent from the cache, whether above the viewport or hidden inside a
        // fold, falls back to the top edge (0). For the closing bracket the fallback is
        // ActualHeight, so the line runs off the screen.
        double topY = linePositions.TryGetValue(openingLine, out var topPos)
            ? topPos.Top + topPos.Height / 2
            : 0;
        double bottomY = linePositions.TryGetValue(closingLine, out var bottomPos)
            ? bottomPos.Top + bottomPos.Height / 2
            : textView.ActualHeight;

        // Skips lines shorter than one pixel.
        if (Math.Abs(topY - bottomY) < 1)
        {
            return;
        }

        // Span the actual vertical extent of the bracket pair so enclosed lines are
        // reached at their real center instead of being crossed at a fixed x column.
        drawingContext.DrawLine(pen, new Point(x, topY), new Point(x, bottomY));
    }

    private static void DrawActivePair(
        TextView textView,
        DrawingContext drawingContext,
        TextDocument document,
        BracketHighlightPair pair,
        int firstVisibleLine,
        int lastVisibleLine,
        Dictionary<int, (double Top, double Height)> linePositions)
    {
        Brush highlightBrush = ResolveBrush("AccentBrush", Colors.Goldenrod, 0.24);
        Brush accentBrush = ResolveBrush("AccentBrush", Colors.Goldenrod, 0.65);
        // The guide is drawn 2 px thick at 0.9 opacity when the flag is set, and 1 px at 0.55
        // otherwise. The fill and outline opacities stay at 0.24 and 0.65 either way.
        double dotThickness = pair.IsCaretOnBracket ? 2d : 1d;
        double dotOpacity = pair.IsCaretOnBracket ? 0.9 : 0.55;
        Brush dotBrush = ResolveBrush("AccentBrush", Colors.Goldenrod, dotOpacity);
        Pen rectPen = CreatePen(accentBrush, 1d, dashed: false);
        Pen guidePen = CreatePen(dotBrush, dotThickness, dashed: true);

        // A rectangle is drawn only when the bracket is laid out in the current visual lines;
        // otherwise it is skipped.
        bool hasOpeningRect = TryGetCharacterRect(textView, pair.OpeningBracketOffset, out Rect openingRect);
        bool hasClosingRect = TryGetCharacterRect(textView, pair.ClosingBracketOffset, out Rect closingRect);

        if (hasOpeningRect)
        {
            drawingContext.DrawRectangle(highlightBrush, rectPen, openingRect);
        }

        if (hasClosingRect)
        {
            drawingContext.DrawRectangle(highlightBrush, rectPen, closingRect);
        }

        int openingLine = document.GetLineByOffset(pair.OpeningBracketOffset).LineNumber;
        int closingLine = document.GetLineByOffset(pair.ClosingBracketOffset).LineNumber;

        // Same-line pairs and pairs wholly outside the view keep their rectangles but get no
        // guide.
        if (openingLine == closingLine
            || closingLine < firstVisibleLine
            || openingLine > lastVisibleLine)
        {
            return;
        }

        // A measured rectangle's center is preferred, because EstimateCharacterCenterX assumes
        // every character has the wide-space width.
        double openingX = hasOpeningRect
            ? openingRect.Left + openingRect.Width / 2
            : EstimateCharacterCenterX(textView, pair.OpeningBracketOffset);
        double closingX = hasClosingRect
            ? closingRect.Left + closingRect.Width / 2
            : EstimateCharacterCenterX(textView, pair.ClosingBracketOffset);
        double x = Math.Min(openingX, closingX);

        double topY = GetBracketY(hasOpeningRect, openingRect, openingLine, linePositions, 0);
        double bottomY = GetBracketY(hasClosingRect, closingRect, closingLine, linePositions, textView.ActualHeight);

        if (Math.Abs(topY - bottomY) < 1)
        {
            return;
        }

        drawingContext.DrawLine(guidePen, new Point(x, topY), new Point(x, bottomY));
    }

    /// <summary>
    /// Order of precedence: the center of the measured rectangle, then the cached line center, then
    /// the caller's edge fallback.
    /// </summary>
    private static double GetBracketY(
        bool hasRect,
        Rect rect,
        int lineNumber,
        Dictionary<int, (double Top, double Height)> linePositions,
        double fallback)
    {
        if (hasRect)
        {
            return rect.Top + rect.Height / 2;
        }

        return linePositions.TryGetValue(lineNumber, out var position)
            ? position.Top + position.Height / 2
            : fallback;
    }

    private static void PopulateVisibleLinePositions(
        TextView textView,
        Dictionary<int, (double Top, double Height)> positions)
    {
        foreach (VisualLine visualLine in textView.VisualLines)
        {
            int lineNumber = visualLine.FirstDocumentLine.LineNumber;
            // VisualTop is a document coordinate, so subtracting the vertical scroll gives the
            // position inside the viewport. Only each visual line's first document line is
            // recorded.
            double y = visualLine.VisualTop - textView.ScrollOffset.Y;
            positions[lineNumber] = (y, visualLine.Height);
        }
    }

    /// <summary>
    /// Approximates the horizontal center of a character without requiring mouse hit-testing.
    /// Uses the monospace character width derived from the editor's wide-space metric.
    /// </summary>
    private static double EstimateCharacterCenterX(TextView textView, int offset)
    {
        TextDocument document = textView.Document;
        DocumentLine line = document.GetLineByOffset(offset);
        int columnInLine = offset - line.Offset;
        // The length is clamped to line.Length so an offset at the line end never reads the line
        // delimiter.
        string textBefore = document.GetText(line.Offset, Math.Min(columnInLine, line.Length));

        // Expand tabs to their next tab stop so alignment matches wider characters.
        int tabWidth = textView.Options.IndentationSize;
        int column = 0;
        for (int index = 0; index < textBefore.Length; index++)
        {
            if (textBefore[index] == '\t')
            {
                // Advances to the next multiple of tabWidth. With tabWidth 4 and "ab\t", the
                // column reaches 2 after "ab", then (2/4+1)*4 = 4.
                column = (column / tabWidth + 1) * tabWidth;
            }
            else
            {
                column++;
            }
        }

        double charWidth = textView.WideSpaceWidth;
        // Adds half a character to get the center and subtracts the horizontal scroll. At column 4
        // with a width of 8, that is 36 minus the offset.
        return column * charWidth + charWidth / 2 - textView.ScrollOffset.X;
    }

    private static bool TryGetCharacterRect(TextView textView, int offset, out Rect rect)
    {
        TextDocument document = textView.Document;
        // Offsets at or past TextLength have no character to measure.
        if (offset < 0 || offset >= document.TextLength)
        {
            rect = Rect.Empty;
            return false;
        }

        var segment = new TextSegment { StartOffset = offset, Length = 1 };
        var rects = BackgroundGeometryBuilder
            .GetRectsForSegment(textView, segment, extendToFullWidthAtLineEnd: false);

        Rect combined = Rect.Empty;
        foreach (Rect currentRect in rects)
        {
            // A one-character segment can come back as several rectangles, so they are joined into
            // one bounding box.
            combined = combined.IsEmpty ? currentRect : Rect.Union(combined, currentRect);
        }

        rect = combined;
        return !rect.IsEmpty;
    }

    /// <summary>
    /// Pens are frozen so one instance can be reused across Draw calls without change tracking.
    /// When dashed is set, the dash pattern is dotted.
    /// </summary>
    private static Pen CreatePen(Brush brush, double thickness, bool dashed)
    {
        Pen pen = new(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        if (dashed)
        {
            pen.DashStyle = DashStyles.Dot;
        }

        if (pen.CanFreeze)
        {
            pen.Freeze();
        }

        return pen;
    }

    private static Brush ResolveBrush(string resourceKey, Color fallbackColor, double opacity)
    {
        if (Application.Current?.TryFindResource(resourceKey) is SolidColorBrush brush)
        {
            // Clones the resource brush so that setting Opacity never changes the shared
            // application resource.
            SolidColorBrush renderBrush = brush.Clone();
            renderBrush.Opacity = opacity;
            if (renderBrush.CanFreeze)
            {
                renderBrush.Freeze();
            }

            return renderBrush;
        }

        // The fallback ignores fallbackColor.A and turns opacity into alpha. For example, 0.35
        // gives (int)89.25 = 89.
        var fallbackBrush = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Clamp((int)(opacity * 255), 0, 255),
            fallbackColor.R,
            fallbackColor.G,
            fallbackColor.B));
        if (fallbackBrush.CanFreeze)
        {
            fallbackBrush.Freeze();
        }

        return fallbackBrush;
    }
}
