/*
 * Works on a sorted set of one-based bookmarked line numbers that the caller owns and that is
 * changed in place. Toggling adds or removes a line. The next and previous lookups walk the set in
 * order and wrap around at either end. Clearing asks the caller to confirm first. The service
 * keeps no state of its own.
 */
namespace NotepadPlusPlusClone.Services;

public sealed class BookmarkService : IBookmarkService
{
    public bool ToggleBookmark(SortedSet<int> bookmarkedLines, int line)
    {
        ArgumentNullException.ThrowIfNull(bookmarkedLines);
        if (line < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(line), "Line number must be >= 1.");
        }

        // The return value gives the new state: true when the line is now bookmarked, false when
        // it was removed.
        if (bookmarkedLines.Contains(line))
        {
            bookmarkedLines.Remove(line);
            return false;
        }

        bookmarkedLines.Add(line);
        return true;
    }

    public bool TryGetNextBookmark(SortedSet<int> bookmarkedLines, int currentLine, out int nextLine)
    {
        ArgumentNullException.ThrowIfNull(bookmarkedLines);
        if (currentLine < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(currentLine), "Line number must be >= 1.");
        }

        nextLine = -1;
        if (bookmarkedLines.Count == 0)
        {
            return false;
        }

        // A SortedSet enumerates in ascending order, so the first line above currentLine is the
        // nearest one. A bookmark on currentLine itself is skipped here.
        foreach (var line in bookmarkedLines)
        {
            if (line > currentLine)
            {
                nextLine = line;
                return true;
            }
        }

        // Wraps to the first bookmark. With {3, 8} and currentLine 10, the result is 3.
        nextLine = bookmarkedLines.Min;
        return true;
    }

    public bool TryGetPreviousBookmark(SortedSet<int> bookmarkedLines, int currentLine, out int previousLine)
    {
        ArgumentNullException.ThrowIfNull(bookmarkedLines);
        if (currentLine < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(currentLine), "Line number must be >= 1.");
        }

        previousLine = -1;
        if (bookmarkedLines.Count == 0)
        {
            return false;
        }

        foreach (var line in bookmarkedLines.Reverse())
        {
            if (line < currentLine)
            {
                previousLine = line;
                return true;
            }
        }

        // Mirrors the forward wrap. With {3, 8} and currentLine 2, the result is 8.
        previousLine = bookmarkedLines.Max;
        return true;
    }

    public bool TryClearAllBookmarks(SortedSet<int> bookmarkedLines, Func<bool> confirm)
    {
        ArgumentNullException.ThrowIfNull(bookmarkedLines);
        ArgumentNullException.ThrowIfNull(confirm);

        if (bookmarkedLines.Count == 0)
        {
            return false;
        }

        // confirm is called only when there is something to clear. A false result from either
        // check means the set is unchanged.
        if (!confirm())
        {
            return false;
        }

        bookmarkedLines.Clear();
        return true;
    }
}
