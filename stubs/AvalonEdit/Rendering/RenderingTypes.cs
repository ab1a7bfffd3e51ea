// Stand-in for AvalonEdit's rendering types (the AvalonEdit package can't be had here), written from the
// project's callers. The stand-in's text view keeps line transformers but does not run them.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer { Background, Selection }

public enum VisualYPosition { LineTop }

/// <summary>Draws on the text view, below the text: the Background layer first, then the others.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

public interface IVisualLineTransformer { }

public interface ITextRunConstructionContext
{
    TextDocument Document { get; }
    TextRunProperties GlobalTextRunProperties { get; }
}

/// <summary>Colours parts of each document line; the stand-in's text view never calls it.</summary>
public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    protected abstract void ColorizeLine(DocumentLine line);

    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action) { }
}

public abstract class VisualLineElement
{
    public VisualLineElementTextRunProperties TextRunProperties { get; } = new();
    public Brush? BackgroundBrush { get; set; }
}

public class VisualLineElementTextRunProperties
{
    public Brush? ForegroundBrush { get; private set; }
    public Typeface? Typeface { get; private set; }
    public double FontRenderingEmSize { get; private set; }
    public double FontHintingEmSize { get; private set; }

    public void SetForegroundBrush(Brush foregroundBrush) => ForegroundBrush = foregroundBrush;
    public void SetTypeface(Typeface typeface) => Typeface = typeface;
    public void SetFontRenderingEmSize(double size) => FontRenderingEmSize = size;
    public void SetFontHintingEmSize(double size) => FontHintingEmSize = size;
}

/// <summary>One document line as laid out by the text view (no wrapping, no folding).</summary>
public sealed class VisualLine
{
    internal VisualLine(DocumentLine line, double visualTop, double height) => (FirstDocumentLine, VisualTop, Height) = (line, visualTop, height);

    public DocumentLine FirstDocumentLine { get; }
    public DocumentLine LastDocumentLine => FirstDocumentLine;
    public double VisualTop { get; }
    public double Height { get; }

    /// <summary>The stand-in formats no WPF TextLine: its one entry is null and serves only as the argument of
    /// <see cref="GetTextLineVisualYPosition"/>.</summary>
    public ReadOnlyCollection<TextLine> TextLines { get; } = new(new TextLine[1]);

    public double GetTextLineVisualYPosition(TextLine textLine, VisualYPosition yPositionMode) => VisualTop;
}

public static class BackgroundGeometryBuilder
{
    /// <summary>One rectangle per visible line that the segment covers, in the text view's coordinates.</summary>
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, TextSegment segment, bool extendToFullWidthAtLineEnd = false)
    {
        double width = textView.WideSpaceWidth;
        foreach (var visualLine in textView.VisualLines)
        {
            var line = visualLine.FirstDocumentLine;
            if (segment.Length == 0 || line.EndOffset < segment.StartOffset || line.Offset >= segment.EndOffset) continue;
            double left = textView.GetVisualColumn(Math.Max(line.Offset, segment.StartOffset)) * width - textView.ScrollOffset.X;
            double right = extendToFullWidthAtLineEnd && segment.EndOffset > line.EndOffset
                ? textView.ActualWidth
                : textView.GetVisualColumn(Math.Min(line.EndOffset, segment.EndOffset)) * width - textView.ScrollOffset.X
                  + (segment.EndOffset > line.EndOffset ? width : 0);
            if (right > left) yield return new Rect(left, visualLine.VisualTop - textView.ScrollOffset.Y, right - left, visualLine.Height);
        }
    }
}
