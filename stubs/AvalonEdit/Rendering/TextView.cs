// Stand-in for AvalonEdit's text view (the AvalonEdit package can't be had here), written from the project's
// callers: it lays out one visual line per document line, paints them as plain text in the editor's font (tabs
// expanded to IndentationSize), with the selection, the caret and the background renderers, and scrolls.
// It keeps the line transformers but runs none: the stand-in draws no colours.
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering;

public class TextView : FrameworkElement, IScrollInfo
{
    private static readonly Brush SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x33, 0x99, 0xFF));
    private readonly TextArea _textArea;
    private readonly List<VisualLine> _visualLines = new();
    private TextDocument _document = null!;
    private Vector _scrollOffset;
    private Size _viewport;
    private double? _wideSpaceWidth;
    private int _longestLine = -1;
    private bool _showCaret;

    internal TextView(TextArea textArea, TextEditorOptions options)
    {
        _textArea = textArea;
        Options = options;
        ClipToBounds = true;
        var renderers = new ObservableCollection<IBackgroundRenderer>();
        renderers.CollectionChanged += (_, _) => InvalidateVisual();
        BackgroundRenderers = renderers;
    }

    public TextDocument Document
    {
        get => _document;
        internal set
        {
            if (_document is not null) _document.Changed -= OnDocumentChanged;
            _document = value;
            if (_document is not null) _document.Changed += OnDocumentChanged;
            OnDocumentChanged(null, null);
        }
    }

    public TextEditorOptions Options { get; }
    public IReadOnlyList<VisualLine> VisualLines => _visualLines;
    public bool VisualLinesValid { get; private set; }
    public event EventHandler? VisualLinesChanged;
    public event EventHandler? ScrollOffsetChanged;
    public Vector ScrollOffset => _scrollOffset;
    public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();
    public IList<IBackgroundRenderer> BackgroundRenderers { get; }
    public ServiceContainer Services { get; } = new();
    public Brush? LinkTextForegroundBrush { get; set; }

    public double DefaultLineHeight => FontSize * TextElement.GetFontFamily(this).LineSpacing;
    public double DocumentHeight => (_document?.LineCount ?? 1) * DefaultLineHeight;
    public double WideSpaceWidth => _wideSpaceWidth ??= Format("x", Brushes.Black).WidthIncludingTrailingWhitespace;

    internal bool ShowCaret
    {
        get => _showCaret;
        set { _showCaret = value; InvalidateVisual(); }
    }

    private double FontSize => TextElement.GetFontSize(this);

    private FormattedText Format(string text, Brush foreground) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(TextElement.GetFontFamily(this), TextElement.GetFontStyle(this), TextElement.GetFontWeight(this), TextElement.GetFontStretch(this)),
        FontSize, foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// This only repaints; AvalonEdit's Redraw also throws away the visual lines and builds them
    /// again.
    /// </summary>
    public void Redraw() => InvalidateVisual();

    /// <summary>
    /// This repaints the whole view whatever layer is named, unlike AvalonEdit, which invalidates
    /// only the named layer.
    /// </summary>
    public void InvalidateLayer(KnownLayer knownLayer) => InvalidateVisual();

    public DocumentLine? GetDocumentLineByVisualTop(double visualTop) =>
        _document?.GetLineByNumber(Math.Clamp((int)(visualTop / DefaultLineHeight) + 1, 1, _document.LineCount));

    public double GetVisualTopByDocumentLine(int line) => (line - 1) * DefaultLineHeight;

    /// <summary>The column of <paramref name="offset"/> within its line, counting each tab to its next tab stop.</summary>
    internal int GetVisualColumn(int offset)
    {
        var line = _document.GetLineByOffset(offset);
        int column = 0;
        for (int i = line.Offset; i < offset; i++) column = NextColumn(column, _document.GetCharAt(i));
        return column;
    }

    internal int GetOffsetAtVisualColumn(DocumentLine line, int visualColumn)
    {
        int column = 0;
        for (int i = line.Offset; i < line.EndOffset; i++)
        {
            if (column >= visualColumn) return i;
            column = NextColumn(column, _document.GetCharAt(i));
        }
        return line.EndOffset;
    }

    private int NextColumn(int column, char c) => c == '\t' ? (column / Options.IndentationSize + 1) * Options.IndentationSize : column + 1;

    private string ExpandTabs(string text)
    {
        if (!text.Contains('\t')) return text;
        var expanded = new System.Text.StringBuilder();
        foreach (char c in text) expanded.Append(c == '\t' ? new string(' ', NextColumn(expanded.Length, c) - expanded.Length) : c);
        return expanded.ToString();
    }

    /// <summary>Scrolls the line (and the column, when one is given) into view, centring it when it was out of view.</summary>
    internal void MakeVisible(int line, int column)
    {
        double top = GetVisualTopByDocumentLine(line), height = DefaultLineHeight;
        if (top < VerticalOffset || top + height > VerticalOffset + ViewportHeight)
            SetVerticalOffset(top - (ViewportHeight - height) / 2);
        double left = (column - 1) * WideSpaceWidth;
        if (column > 0 && (left < HorizontalOffset || left + WideSpaceWidth > HorizontalOffset + ViewportWidth))
            SetHorizontalOffset(left - ViewportWidth / 2);
    }

    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs? e)
    {
        _longestLine = -1;
        VisualLinesValid = false;
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == TextElement.FontFamilyProperty || e.Property == TextElement.FontSizeProperty)
        {
            _wideSpaceWidth = null;
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size availableSize) => new(
        double.IsInfinity(availableSize.Width) ? ExtentWidth : availableSize.Width,
        double.IsInfinity(availableSize.Height) ? ExtentHeight : availableSize.Height);

    protected override Size ArrangeOverride(Size finalSize)
    {
        _viewport = finalSize;
        SetScrollOffset(_scrollOffset);
        ScrollOwner?.InvalidateScrollInfo();
        _visualLines.Clear();
        double height = DefaultLineHeight;
        if (_document is not null && height > 0)
        {
            int first = Math.Clamp((int)(_scrollOffset.Y / height) + 1, 1, _document.LineCount);
            int last = Math.Clamp((int)Math.Ceiling((_scrollOffset.Y + finalSize.Height) / height), first, _document.LineCount);
            for (int number = first; number <= last; number++)
                _visualLines.Add(new VisualLine(_document.GetLineByNumber(number), (number - 1) * height, height));
        }
        VisualLinesValid = true;
        VisualLinesChanged?.Invoke(this, EventArgs.Empty);
        return finalSize;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_document is null || !VisualLinesValid) return;
        foreach (var renderer in BackgroundRenderers.Where(r => r.Layer == KnownLayer.Background)) renderer.Draw(this, drawingContext);
        var selection = new TextSegment { StartOffset = _textArea.SelectionStart, Length = _textArea.SelectionLength };
        foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(this, selection)) drawingContext.DrawRectangle(SelectionBrush, null, rect);
        foreach (var renderer in BackgroundRenderers.Where(r => r.Layer != KnownLayer.Background)) renderer.Draw(this, drawingContext);

        var foreground = TextElement.GetForeground(this) ?? Brushes.Black;
        foreach (var line in _visualLines)
        {
            var text = ExpandTabs(_document.GetText(line.FirstDocumentLine.Offset, line.FirstDocumentLine.Length));
            drawingContext.DrawText(Format(text, foreground), new Point(-_scrollOffset.X, line.VisualTop - _scrollOffset.Y));
        }

        if (ShowCaret)
        {
            int offset = _textArea.Caret.Offset;
            double top = GetVisualTopByDocumentLine(_document.GetLineByOffset(offset).LineNumber) - _scrollOffset.Y;
            drawingContext.DrawRectangle(foreground, null, new Rect(GetVisualColumn(offset) * WideSpaceWidth - _scrollOffset.X, top, 1, DefaultLineHeight));
        }
    }

    // IScrollInfo: the scroll viewer around the view shows the scroll bars and raises ScrollChanged.
    public bool CanVerticallyScroll { get; set; }
    public bool CanHorizontallyScroll { get; set; }
    public ScrollViewer? ScrollOwner { get; set; }
    public double ExtentWidth => (LongestLine + 1) * WideSpaceWidth;
    public double ExtentHeight => DocumentHeight;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    public double HorizontalOffset => _scrollOffset.X;
    public double VerticalOffset => _scrollOffset.Y;

    private int LongestLine
    {
        get
        {
            if (_longestLine < 0 && _document is not null)
                for (int number = 1; number <= _document.LineCount; number++)
                    _longestLine = Math.Max(_longestLine, _document.GetLineByNumber(number).Length);
            return Math.Max(_longestLine, 0);
        }
    }

    public void LineUp() => SetVerticalOffset(VerticalOffset - DefaultLineHeight);
    public void LineDown() => SetVerticalOffset(VerticalOffset + DefaultLineHeight);
    public void LineLeft() => SetHorizontalOffset(HorizontalOffset - WideSpaceWidth);
    public void LineRight() => SetHorizontalOffset(HorizontalOffset + WideSpaceWidth);
    public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
    public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);
    public void PageLeft() => SetHorizontalOffset(HorizontalOffset - ViewportWidth);
    public void PageRight() => SetHorizontalOffset(HorizontalOffset + ViewportWidth);
    public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - 3 * DefaultLineHeight);
    public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + 3 * DefaultLineHeight);
    public void MouseWheelLeft() => LineLeft();
    public void MouseWheelRight() => LineRight();
    public void SetHorizontalOffset(double offset) => SetScrollOffset(new Vector(offset, _scrollOffset.Y));
    public void SetVerticalOffset(double offset) => SetScrollOffset(new Vector(_scrollOffset.X, offset));
    /// <summary>
    /// This returns the rectangle without scrolling, unlike AvalonEdit, which scrolls so that the
    /// rectangle comes into view.
    /// </summary>
    public Rect MakeVisible(Visual visual, Rect rectangle) => rectangle;

    private void SetScrollOffset(Vector offset)
    {
        offset = new Vector(Math.Clamp(offset.X, 0, Math.Max(0, ExtentWidth - ViewportWidth)),
                            Math.Clamp(offset.Y, 0, Math.Max(0, ExtentHeight - ViewportHeight)));
        if (offset == _scrollOffset) return;
        _scrollOffset = offset;
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateArrange();
        InvalidateVisual();
        ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
    }
}
