using System.Collections.Generic;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Manages line-based bookmark operations (toggle, next/previous navigation, clearing).
/// Bookmarks are stored in a SortedSet keyed by 1-based line number.
/// </summary>
public interface IBookmarkService
{
    /// <summary>
    /// Every member takes the line set as an argument, so bookmark state stays with the caller
    /// rather than the service.
    /// </summary>
    bool ToggleBookmark(SortedSet<int> bookmarkedLines, int line);
    bool TryGetNextBookmark(SortedSet<int> bookmarkedLines, int currentLine, out int nextLine);
    bool TryGetPreviousBookmark(SortedSet<int> bookmarkedLines, int currentLine, out int previousLine);
    /// <summary>
    /// The confirm callback lets the caller decide whether to ask before anything is cleared.
    /// </summary>
    bool TryClearAllBookmarks(SortedSet<int> bookmarkedLines, System.Func<bool> confirm);
}
