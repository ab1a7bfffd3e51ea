// Stand-in for AvalonEdit's TextDocument (the AvalonEdit package can't be had here), written from the
// project's callers. No WPF type: the test project compiles this file too.
using System.IO;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>The editor's text: lines split on \r\n, \n and \r, numbered from 1; every edit raises <see cref="Changed"/>
/// after the text changed, moves <see cref="Version"/> on and is recorded for undo.</summary>
public sealed class TextDocument
{
    private readonly record struct Edit(int Offset, string Removed, string Inserted);

    private string _text;
    private List<int>? _lineStarts;
    private TextChangeVersion _version = new(new List<(int, int, int)>(), 0);
    private readonly List<List<Edit>> _undo = new(), _redo = new();
    private List<Edit>? _group;
    private int _updateDepth;
    private bool _undoing;

    public TextDocument() : this(string.Empty) { }

    public TextDocument(string initialText)
    {
        _text = initialText ?? throw new ArgumentNullException(nameof(initialText));
        UndoStack = new UndoStack(() => { _undo.Clear(); _redo.Clear(); _group = null; });
    }

    public event EventHandler<DocumentChangeEventArgs>? Changed;

    public string Text
    {
        get => _text;
        set => Replace(0, _text.Length, value ?? throw new ArgumentNullException(nameof(value)));
    }

    public int TextLength => _text.Length;

    public int LineCount => LineStarts.Count;

    public ITextSourceVersion Version => _version;

    public UndoStack UndoStack { get; }

    private List<int> LineStarts => _lineStarts ??= ComputeLineStarts(_text);

    private static List<int> ComputeLineStarts(string text)
    {
        var starts = new List<int> { 0 };
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            if (text[i] is '\r' or '\n') starts.Add(i + 1);
        }
        return starts;
    }

    public DocumentLine GetLineByNumber(int number)
    {
        var starts = LineStarts;
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, starts.Count);
        int start = starts[number - 1];
        int end = number < starts.Count ? starts[number] : _text.Length;
        if (number < starts.Count) end -= end - 2 >= start && _text[end - 2] == '\r' && _text[end - 1] == '\n' ? 2 : 1;
        return new DocumentLine(start, end - start, number);
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(offset, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(offset, _text.Length);
        int index = LineStarts.BinarySearch(offset);
        return GetLineByNumber(index >= 0 ? index + 1 : ~index);
    }

    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    public char GetCharAt(int offset)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(offset, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(offset, _text.Length);
        return _text[offset];
    }

    public string GetText(int offset, int length) => _text.Substring(offset, length);

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Remove(int offset, int length) => Replace(offset, length, string.Empty);

    /// <summary>
    /// AvalonEdit throws when a document is edited from a thread other than its owner, but this
    /// stub makes no thread check.
    /// </summary>
    public void Replace(int offset, int length, string text)
    {
        string removed = GetText(offset, length);
        text ??= string.Empty;
        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        _lineStarts = null;
        _version = _version.Append(offset, length, text.Length);
        if (!_undoing)
        {
            _redo.Clear();
            if (_group is null || _updateDepth == 0) _undo.Add(_group = new List<Edit>());
            _group.Add(new Edit(offset, removed, text));
        }
        // This stub raises only Changed, whereas AvalonEdit's TextDocument also raises Changing
        // before the edit and TextChanged after it.
        Changed?.Invoke(this, new DocumentChangeEventArgs(offset, new StringTextSource(removed), new StringTextSource(text)));
    }

    /// <summary>Edits between the outermost BeginUpdate and EndUpdate are undone as one step.</summary>
    public void BeginUpdate()
    {
        if (_updateDepth++ == 0) _group = null;
    }

    public void EndUpdate()
    {
        if (_updateDepth == 0) throw new InvalidOperationException("EndUpdate without BeginUpdate.");
        if (--_updateDepth == 0) _group = null;
    }

    public ITextSource CreateSnapshot() => new StringTextSource(_text);

    public TextReader CreateReader() => new StringReader(_text);

    internal bool Undo() => Replay(_undo, _redo, undo: true);

    internal bool Redo() => Replay(_redo, _undo, undo: false);

    private bool Replay(List<List<Edit>> from, List<List<Edit>> to, bool undo)
    {
        if (from.Count == 0) return false;
        var group = from[^1];
        from.RemoveAt(from.Count - 1);
        _undoing = true;
        try
        {
            if (undo)
                for (int i = group.Count - 1; i >= 0; i--) Replace(group[i].Offset, group[i].Inserted.Length, group[i].Removed);
            else
                foreach (var edit in group) Replace(edit.Offset, edit.Removed.Length, edit.Inserted);
        }
        finally { _undoing = false; }
        to.Add(group);
        _group = null;
        return true;
    }
}

/// <summary>The document's undo history; the document records and replays the edits itself.</summary>
public sealed class UndoStack
{
    /// <summary>
    /// AvalonEdit's UndoStack exposes public Undo, Redo, CanUndo and CanRedo. Here only ClearAll is
    /// public, and undo runs through the document's internal methods.
    /// </summary>
    private readonly Action _clearAll;

    internal UndoStack(Action clearAll) => _clearAll = clearAll;

    /// <summary>Forgets every edit that could be undone or redone.</summary>
    public void ClearAll() => _clearAll();
}
