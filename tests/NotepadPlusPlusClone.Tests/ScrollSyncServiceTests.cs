/*
 * Checks the scroll-sync arithmetic used to keep a preview and an editor, or two compared panes,
 * showing the same place. One test maps fractional preview lines to editor offsets through a
 * caller-supplied line-top function, one covers the time window that suppresses echoed sync
 * events, and one aligns a second pane to the same line.
 */
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class ScrollSyncServiceTests
{
    private readonly ScrollSyncService _service = new();

    [Fact]
    public void PreviewLine_MapsToEditorOffset_InterpolatedAndClamped()
    {
        // Line n starts at 20 * (n - 1); line 3 is a wrapped line twice as tall.
        static double Top(int line) => line <= 3 ? 20 * (line - 1) : 20 * line;

        Assert.Equal(10, _service.CalculateSourceLineOffset(1.5, 5, Top, 20));
        Assert.Equal(60, _service.CalculateSourceLineOffset(3.5, 5, Top, 20));
        // With 5 lines, a line past the end clamps to Top(5) = 100.
        Assert.Equal(100, _service.CalculateSourceLineOffset(99.5, 5, Top, 20)); // past the end: the last line
        // A NaN line falls back to offset 0 rather than propagating.
        Assert.Equal(0, _service.CalculateSourceLineOffset(double.NaN, 5, Top, 20));
        Assert.Throws<ArgumentOutOfRangeException>(() => _service.CalculateSourceLineOffset(1, 0, Top, 20));
    }

    [Fact]
    public void SyncFromTheOtherSide_IsSkippedInsideTheGuardWindow()
    {
        var last = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // 100 ms after the last sync is inside the 250 ms window, so the echo is skipped; 300 ms
        // is outside it.
        Assert.True(_service.ShouldSkipSync(last, last.AddMilliseconds(100), 250));
        Assert.False(_service.ShouldSkipSync(last, last.AddMilliseconds(300), 250));
        Assert.Throws<ArgumentOutOfRangeException>(() => _service.ShouldSkipSync(last, last, -1));
    }

    [Fact]
    public void CompareWindow_AlignsTheOtherPaneToTheSameLine()
    {
        // The expected values match the other line top 210 plus the 5-unit gap between 105 and
        // 100, giving 215.
        Assert.Equal(215, _service.CalculateLineAlignedOffset(105, 100, 210, 1000, 400));
        // 900 + 5 = 905 is capped at 1000 - 400 = 600.
        Assert.Equal(600, _service.CalculateLineAlignedOffset(105, 100, 900, 1000, 400)); // clamped to the extent
        // An extent of 300 is smaller than the 400 viewport, so no offset is returned.
        Assert.Null(_service.CalculateLineAlignedOffset(105, 100, 210, 300, 400));     // nothing to scroll
        Assert.True(_service.HasMeaningfulOffsetDifference(215, 210, 1));
        // NaN never counts as a difference, even though 215 vs 210 exceeds the tolerance of 1.
        Assert.False(_service.HasMeaningfulOffsetDifference(double.NaN, 210, 1));
    }
}
