/*
 * Tests for BoundedTabPanelLayout.Compute. It takes tab widths, an available width, a row cap and
 * a row height, and returns per-tab placements, rows used, total size and an overflow flag.
 */
using NotepadPlusPlusClone.Controls;

namespace NotepadPlusPlusClone.Tests;

public class BoundedTabPanelLayoutTests
{
    [Fact]
    public void Tabs_WrapOntoRows_UpToTheCap_ThenOverflowOnTheLastRow()
    {
        double[] widths = [40, 40, 40, 40, 40];

        // At width 100, two 40-wide tabs fit per row (80), so five tabs land on rows 0, 0, 1, 1,
        // 2. Tab 3 sits at X 40, Y 1 × 20, and three rows give a height of 60.
        var threeRows = BoundedTabPanelLayout.Compute(widths, 100, 3, 20);
        Assert.Equal([0, 0, 1, 1, 2], threeRows.Placements.Select(p => p.Row));
        Assert.Equal((40, 20), (threeRows.Placements[3].X, threeRows.Placements[3].Y));
        Assert.Equal(60, threeRows.TotalHeight);
        Assert.False(threeRows.IsOverflowing);

        // Capped at one row, every tab stays on row 0 and the row grows to 5 × 40 = 200. That is
        // wider than 100, so the layout overflows.
        var oneRow = BoundedTabPanelLayout.Compute(widths, 100, 1, 20);
        Assert.All(oneRow.Placements, p => Assert.Equal(0, p.Row));
        Assert.Equal(200, oneRow.TotalWidth);
        Assert.True(oneRow.IsOverflowing);
    }

    [Fact]
    public void NoWidthToWrapAgainst_KeepsOneRow_AndBadRowCapIsRefused()
    {
        // An infinite available width gives nothing to wrap against, so all tabs share one row
        // without overflow.
        var unbounded = BoundedTabPanelLayout.Compute([40, 40, 40], double.PositiveInfinity, 3, 20);
        Assert.Equal(1, unbounded.RowsUsed);
        Assert.False(unbounded.IsOverflowing);

        var wideTab = BoundedTabPanelLayout.Compute([150], 100, 3, 20); // a lone tab never wraps an empty row
        Assert.Equal(1, wideTab.RowsUsed);
        Assert.True(wideTab.IsOverflowing);

        // A row cap of zero is refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => BoundedTabPanelLayout.Compute([40], 100, 0, 20));
    }
}
