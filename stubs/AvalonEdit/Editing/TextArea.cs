// Stand-in for AvalonEdit's text area, caret and margin base (the AvalonEdit package can't be had here),
// written from the project's callers.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>The left margins beside a scroll viewer that shows the text view; keeps the caret and selection.</summary>
public class TextArea : DockPanel
{
    private readonly StackPanel _margins = new() { Orientation = Orientation.Horizontal };
    private TextDocument? _document;

    internal TextArea(TextEditorOptions options)
    {
        TextView = new TextView(this, options);
        Caret = new Caret(this);
        ScrollViewer = new ScrollViewer { CanContentScroll = true, Content = TextView, Focusable = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        SetDock(_margins, Dock.Left);
        Children.Add(_margins);
        Children.Add(ScrollViewer);
        LeftMargins.CollectionChanged += OnLeftMarginsChanged;
        Caret.PositionChanged += (_, _) => TextView.InvalidateVisual();
    }

    public TextView TextView { get; }
    public Caret Caret { get; }
    public ObservableCollection<UIElement> LeftMargins { get; } = new();
    internal ScrollViewer ScrollViewer { get; }
    internal int SelectionStart { get; set; }
    internal int SelectionLength { get; set; }

    internal TextDocument? Document
    {
        get => _document;
        set
        {
            if (_document is not null) _document.Changed -= OnDocumentChanged;
            _document = value;
            if (_document is not null) _document.Changed += OnDocumentChanged;
            SelectionLength = 0;
            TextView.Document = value!;
            Caret.Offset = 0;
        }
    }

    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        // Every edit clears the selection here, whereas AvalonEdit's text area moves the selection
        // through the change.
        SelectionLength = 0;
        Caret.Offset = TextChangeVersion.MoveOffset(Caret.Offset, e.Offset, e.RemovalLength, e.InsertedText.Text.Length, AnchorMovementType.AfterInsertion);
    }

    private void OnLeftMarginsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var margin in _margins.Children.OfType<AbstractMargin>()) margin.TextView = null;
        _margins.Children.Clear();
        foreach (var element in LeftMargins)
        {
            _margins.Children.Add(element);
            if (element is AbstractMargin margin) margin.TextView = TextView;
        }
    }
}

public sealed class Caret
{
    private readonly TextArea _textArea;
    private int _offset;

    internal Caret(TextArea textArea) => _textArea = textArea;

    public event EventHandler? PositionChanged;

    public int Offset
    {
        get => _offset;
        set
        {
            value = Math.Clamp(value, 0, _textArea.TextView.Document?.TextLength ?? 0);
            if (value == _offset) return;
            _offset = value;
            PositionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private TextLocation Location => _textArea.TextView.Document?.GetLocation(_offset) ?? new TextLocation(1, 1);

    public int Line
    {
        get => Location.Line;
        set => MoveTo(value, Column);
    }

    public int Column
    {
        get => Location.Column;
        set => MoveTo(Line, value);
    }

    private void MoveTo(int line, int column)
    {
        if (_textArea.TextView.Document is not { } doc) return;
        var target = doc.GetLineByNumber(Math.Clamp(line, 1, doc.LineCount));
        Offset = target.Offset + Math.Clamp(column - 1, 0, target.Length);
    }

    public void BringCaretToView()
    {
        _textArea.TextView.MakeVisible(Line, _textArea.TextView.GetVisualColumn(_offset) + 1);
    }
}

/// <summary>A margin left of the text; the text area gives it the text view.</summary>
public abstract class AbstractMargin : FrameworkElement
{
    private TextView? _textView;

    public TextView? TextView
    {
        get => _textView;
        internal set
        {
            if (ReferenceEquals(value, _textView)) return;
            var old = _textView;
            _textView = value;
            OnTextViewChanged(old, value);
        }
    }

    protected virtual void OnTextViewChanged(TextView? oldTextView, TextView? newTextView) => InvalidateVisual();
}
