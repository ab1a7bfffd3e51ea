// Stand-in for AvalonEdit's document types (the AvalonEdit package can't be had here), written from the
// project's callers. No WPF type: the test project compiles this file too.
using System.IO;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>One line of a <see cref="TextDocument"/>; <see cref="Length"/> leaves out the line delimiter.</summary>
public sealed class DocumentLine
{
    internal DocumentLine(int offset, int length, int lineNumber) => (Offset, Length, LineNumber) = (offset, length, lineNumber);

    public int Offset { get; }
    public int Length { get; }
    public int EndOffset => Offset + Length;
    public int LineNumber { get; }
}

/// <summary>A 1-based line and column.</summary>
public readonly record struct TextLocation(int Line, int Column);

public class TextSegment
{
    public int StartOffset { get; set; }
    public int Length { get; set; }
    public int EndOffset => StartOffset + Length;
}

/// <summary>Read-only text: a snapshot, or the text an edit removed or inserted.</summary>
public interface ITextSource
{
    string Text { get; }
    TextReader CreateReader();
}

internal sealed class StringTextSource(string text) : ITextSource
{
    public string Text => text;
    public TextReader CreateReader() => new StringReader(text);
}

public enum AnchorMovementType { BeforeInsertion, AfterInsertion }

public class DocumentChangeEventArgs(int offset, ITextSource removedText, ITextSource insertedText) : EventArgs
{
    public int Offset => offset;
    public ITextSource RemovedText => removedText;
    public int RemovalLength => removedText.Text.Length;
    public ITextSource InsertedText => insertedText;
}

/// <summary>A point in a document's edit history; offsets can be moved between two points of the same document.</summary>
public interface ITextSourceVersion
{
    bool BelongsToSameDocumentAs(ITextSourceVersion other);
    int CompareAge(ITextSourceVersion other);
    int MoveOffsetTo(ITextSourceVersion other, int oldOffset, AnchorMovementType movement);
}

/// <summary>The document's version after the first <c>_count</c> changes of its shared change list.</summary>
internal sealed class TextChangeVersion(List<(int Offset, int Removed, int Inserted)> changes, int count) : ITextSourceVersion
{
    private readonly List<(int Offset, int Removed, int Inserted)> _changes = changes;
    private readonly int _count = count;

    internal TextChangeVersion Append(int offset, int removed, int inserted)
    {
        _changes.Add((offset, removed, inserted));
        return new TextChangeVersion(_changes, _changes.Count);
    }

    public bool BelongsToSameDocumentAs(ITextSourceVersion other) =>
        other is TextChangeVersion version && version._changes == _changes;

    public int CompareAge(ITextSourceVersion other)
    {
        if (!BelongsToSameDocumentAs(other)) throw new ArgumentException("Versions of different documents.", nameof(other));
        return _count.CompareTo(((TextChangeVersion)other)._count);
    }

    /// <summary>Replays the changes between the two versions: forwards, or inverted in reverse order when
    /// <paramref name="other"/> is older.</summary>
    public int MoveOffsetTo(ITextSourceVersion other, int oldOffset, AnchorMovementType movement)
    {
        CompareAge(other);
        int target = ((TextChangeVersion)other)._count;
        for (int i = _count; i < target; i++)
            oldOffset = MoveOffset(oldOffset, _changes[i].Offset, _changes[i].Removed, _changes[i].Inserted, movement);
        for (int i = _count - 1; i >= target; i--)
            oldOffset = MoveOffset(oldOffset, _changes[i].Offset, _changes[i].Inserted, _changes[i].Removed, movement);
        return oldOffset;
    }

    internal static int MoveOffset(int offset, int start, int removed, int inserted, AnchorMovementType movement)
    {
        if (offset < start || (offset == start && removed > 0)) return offset;
        if (offset >= start + removed && offset > start) return offset + inserted - removed;
        return movement == AnchorMovementType.BeforeInsertion ? start : start + inserted;
    }
}
