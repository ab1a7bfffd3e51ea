// Stand-in for AvalonEdit's TextEditor control (the AvalonEdit package can't be had here), written from the
// project's callers: a plain editor that shows the document's lines as plain text and edits it at the caret.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

/// <summary>The options the editor and its text view share.</summary>
public class TextEditorOptions
{
    public int IndentationSize { get; set; } = 4;
    /// <summary>
    /// Nothing reads this in the stub, while AvalonEdit indents with spaces instead of a tab when
    /// it is true.
    /// </summary>
    public bool ConvertTabsToSpaces { get; set; }
    /// <summary>
    /// ShowSpaces, ShowTabs and ShowEndOfLine are only stored, so the stub draws no marks for
    /// spaces, tabs or line ends, unlike AvalonEdit.
    /// </summary>
    public bool ShowSpaces { get; set; }
    public bool ShowTabs { get; set; }
    public bool ShowEndOfLine { get; set; }
}

public class TextEditor : Control
{
    public static readonly DependencyProperty DocumentProperty = DependencyProperty.Register(
        nameof(Document), typeof(TextDocument), typeof(TextEditor),
        new FrameworkPropertyMetadata(null, (d, _) => ((TextEditor)d).OnDocumentChanged()));

    /// <summary>
    /// The value is only stored and nothing here colours the text, while AvalonEdit applies the
    /// definition's highlighting to the document.
    /// </summary>
    public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register(
        nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor));

    /// <summary>
    /// The value is only stored, so this stub shows no line number margin, unlike AvalonEdit, which
    /// adds one when it is true.
    /// </summary>
    public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
        nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor));

    // Control's Background doesn't re-render by itself (templates bind it); this control paints it in OnRender.
    static TextEditor() => BackgroundProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public TextEditor()
    {
        Focusable = true;
        TextArea = new TextArea(Options);
        AddVisualChild(TextArea);
        AddLogicalChild(TextArea);
        IsKeyboardFocusWithinChanged += (_, e) => TextArea.TextView.ShowCaret = (bool)e.NewValue;
        Document = new TextDocument();
        foreach (var (command, action) in new (RoutedCommand, Action)[] { (ApplicationCommands.Undo, Undo), (ApplicationCommands.Redo, Redo),
            (ApplicationCommands.Cut, Cut), (ApplicationCommands.Copy, Copy), (ApplicationCommands.Paste, Paste), (ApplicationCommands.SelectAll, SelectAll) })
            CommandBindings.Add(new CommandBinding(command, (_, _) => action()));
    }

    public event EventHandler? DocumentChanged;

    public TextDocument? Document
    {
        get => (TextDocument?)GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    public IHighlightingDefinition? SyntaxHighlighting
    {
        get => (IHighlightingDefinition?)GetValue(SyntaxHighlightingProperty);
        set => SetValue(SyntaxHighlightingProperty, value);
    }

    public bool ShowLineNumbers
    {
        get => (bool)GetValue(ShowLineNumbersProperty);
        set => SetValue(ShowLineNumbersProperty, value);
    }

    public bool IsReadOnly { get; set; }
    /// <summary>
    /// Nothing reads this, and lines never wrap in the stub, while AvalonEdit wraps long lines to
    /// the view's width when it is true.
    /// </summary>
    public bool WordWrap { get; set; }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => TextArea.ScrollViewer.HorizontalScrollBarVisibility;
        set => TextArea.ScrollViewer.HorizontalScrollBarVisibility = value;
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => TextArea.ScrollViewer.VerticalScrollBarVisibility;
        set => TextArea.ScrollViewer.VerticalScrollBarVisibility = value;
    }

    public TextEditorOptions Options { get; } = new();
    public TextArea TextArea { get; }

    public int CaretOffset
    {
        get => TextArea.Caret.Offset;
        set => TextArea.Caret.Offset = value;
    }

    public int SelectionStart => TextArea.SelectionLength > 0 ? TextArea.SelectionStart : CaretOffset;
    public int SelectionLength => TextArea.SelectionLength;
    public string SelectedText => Document is { } doc && SelectionLength > 0 ? doc.GetText(SelectionStart, SelectionLength) : string.Empty;

    /// <summary>Selects the range and puts the caret at its end.</summary>
    public void Select(int start, int length)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(start + length, Document?.TextLength ?? 0);
        TextArea.Caret.Offset = start + length;
        (TextArea.SelectionStart, TextArea.SelectionLength) = (start, length);
        TextArea.TextView.InvalidateVisual();
    }

    public void ScrollToLine(int line) => ScrollTo(line, -1);

    public void ScrollTo(int line, int column) => TextArea.TextView.MakeVisible(line, column);

    public void ScrollToVerticalOffset(double offset) => TextArea.TextView.SetVerticalOffset(offset);
    public void ScrollToHorizontalOffset(double offset) => TextArea.TextView.SetHorizontalOffset(offset);
    public double HorizontalOffset => TextArea.TextView.HorizontalOffset;
    public double VerticalOffset => TextArea.TextView.VerticalOffset;
    public double ExtentHeight => TextArea.TextView.ExtentHeight;
    public double ViewportHeight => TextArea.TextView.ViewportHeight;

    public void Undo() { if (!IsReadOnly) Document?.Undo(); }
    public void Redo() { if (!IsReadOnly) Document?.Redo(); }

    public void Cut()
    {
        Copy();
        if (SelectionLength > 0) ReplaceSelection(string.Empty);
    }

    public void Copy()
    {
        if (SelectionLength > 0) Clipboard.SetText(SelectedText);
    }

    public void Paste()
    {
        if (Clipboard.ContainsText()) ReplaceSelection(Clipboard.GetText());
    }

    public void SelectAll() => Select(0, Document?.TextLength ?? 0);

    private void OnDocumentChanged()
    {
        TextArea.Document = Document;
        DocumentChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ReplaceSelection(string text)
    {
        if (Document is not { } doc || IsReadOnly || (SelectionLength == 0 && text.Length == 0)) return;
        int start = SelectionStart;
        doc.Replace(start, SelectionLength, text);
        TextArea.Caret.Offset = start + text.Length;
        TextArea.Caret.BringCaretToView();
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        if (e.Handled || string.IsNullOrEmpty(e.Text) || e.Text.Any(char.IsControl)) return;
        ReplaceSelection(e.Text);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Document is not { } doc) return;
        var caret = TextArea.Caret;
        int offset = caret.Offset;
        bool crlfBefore = offset >= 2 && doc.GetText(offset - 2, 2) == "\r\n";
        bool crlfAfter = offset + 2 <= doc.TextLength && doc.GetText(offset, 2) == "\r\n";
        bool shift = e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift);
        e.Handled = true;
        switch (e.Key)
        {
            case Key.Enter: ReplaceSelection(Environment.NewLine); break;
            case Key.Back when SelectionLength == 0 && offset > 0: Select(offset - (crlfBefore ? 2 : 1), crlfBefore ? 2 : 1); ReplaceSelection(string.Empty); break;
            case Key.Delete when SelectionLength == 0 && offset < doc.TextLength: Select(offset, crlfAfter ? 2 : 1); ReplaceSelection(string.Empty); break;
            case Key.Back or Key.Delete: ReplaceSelection(string.Empty); break;
            case Key.Left: MoveCaret(Math.Max(0, offset - (crlfBefore ? 2 : 1)), shift); break;
            case Key.Right: MoveCaret(Math.Min(doc.TextLength, offset + (crlfAfter ? 2 : 1)), shift); break;
            case Key.Up when caret.Line > 1: MoveCaret(TextArea.TextView.GetOffsetAtVisualColumn(doc.GetLineByNumber(caret.Line - 1), TextArea.TextView.GetVisualColumn(offset)), shift); break;
            case Key.Down when caret.Line < doc.LineCount: MoveCaret(TextArea.TextView.GetOffsetAtVisualColumn(doc.GetLineByNumber(caret.Line + 1), TextArea.TextView.GetVisualColumn(offset)), shift); break;
            case Key.Home: MoveCaret(doc.GetLineByOffset(offset).Offset, shift); break;
            case Key.End: MoveCaret(doc.GetLineByOffset(offset).EndOffset, shift); break;
            // Keys not matched above, such as Tab, Page Up and Page Down, are left unhandled here,
            // while AvalonEdit indents and moves by page with them.
            default: e.Handled = false; break;
        }
    }

    /// <summary>Moves the caret; <paramref name="extend"/> selects from the selection's anchor (its end away from the caret) to it.</summary>
    private void MoveCaret(int offset, bool extend = false)
    {
        int anchor = CaretOffset == SelectionStart ? SelectionStart + SelectionLength : SelectionStart;
        (TextArea.SelectionStart, TextArea.SelectionLength) = (Math.Min(anchor, offset), extend ? Math.Abs(offset - anchor) : 0);
        TextArea.Caret.Offset = offset;
        TextArea.Caret.BringCaretToView();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
        var view = TextArea.TextView;
        var point = e.GetPosition(view);
        if (Document is null || view.GetDocumentLineByVisualTop(point.Y + view.VerticalOffset) is not { } line) return;
        MoveCaret(view.GetOffsetAtVisualColumn(line, (int)Math.Round((point.X + view.HorizontalOffset) / view.WideSpaceWidth)));
        e.Handled = true;
    }

    protected override System.Collections.IEnumerator LogicalChildren => new[] { TextArea }.GetEnumerator();
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => TextArea;

    protected override Size MeasureOverride(Size constraint)
    {
        TextArea.Measure(constraint);
        return TextArea.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        TextArea.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    protected override void OnRender(DrawingContext drawingContext) =>
        drawingContext.DrawRectangle(Background ?? Brushes.White, null, new Rect(RenderSize));
}
