/*
 * Unit tests for BookmarkService. One test toggles bookmarks in a shared SortedSet, walks next and
 * previous with wrap-around, then clears the set through a confirmation callback. The other checks
 * that line numbers below one are refused.
 */
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class BookmarkServiceTests
{
    private readonly BookmarkService _service = new();

    [Fact]
    public void Toggle_ThenNextAndPreviousWrapAround()
    {
        var lines = new SortedSet<int>();
        Assert.True(_service.ToggleBookmark(lines, 10));
        Assert.True(_service.ToggleBookmark(lines, 3));
        Assert.True(_service.ToggleBookmark(lines, 7));
        Assert.False(_service.ToggleBookmark(lines, 7));

        Assert.True(_service.TryGetNextBookmark(lines, 3, out var next) && next == 10);
        Assert.True(_service.TryGetNextBookmark(lines, 10, out next) && next == 3);
        Assert.True(_service.TryGetPreviousBookmark(lines, 10, out var previous) && previous == 3);
        Assert.True(_service.TryGetPreviousBookmark(lines, 2, out previous) && previous == 10);

        // The callback is the confirmation: when it returns false, the bookmarks stay and the call
        // returns false. Once the set is empty the callback must not be invoked, which the
        // throwing lambda proves.
        Assert.False(_service.TryClearAllBookmarks(lines, () => false));
        Assert.True(_service.TryClearAllBookmarks(lines, () => true));
        Assert.False(_service.TryGetNextBookmark(lines, 1, out _));
        Assert.False(_service.TryClearAllBookmarks(lines, () => throw new InvalidOperationException("not asked when empty")));
    }

    [Fact]
    public void LinesBelowOneAreRejected()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => _service.ToggleBookmark([], 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => _service.TryGetPreviousBookmark([1], 0, out _));
    }
}
