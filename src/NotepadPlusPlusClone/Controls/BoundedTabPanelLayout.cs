using System;
using System.Collections.Generic;

namespace NotepadPlusPlusClone.Controls;

/// <summary>
/// Pure layout math for a horizontal wrap panel whose rows are capped at a maximum count.
/// Given the measured widths of the tabs in document order, the available width, a row cap
/// and the height of one row, it produces an absolute X/Y placement for every tab — wrapping
/// to the next row whenever a tab would overflow the available width, and never exceeding
/// <c>maxRows</c> rows regardless of how many tabs there are. Tabs that would
/// require more than the capped number of rows are still placed (on the final row) so the
/// caller can scroll them into view; <see cref="BoundedTabPanel"/> arranges its children at
/// these placements.
/// </summary>
/// <remarks>
/// Lives apart from <see cref="BoundedTabPanel"/> (which subclasses the WPF framework
/// <c>Panel</c> class) so that the wrap-boundary logic can be exercised in plain
/// tests without instantiating a WPF visual. Caller-supplied <c>widths</c> are
/// expected to be the children's measured <c>DesiredSize.Width</c> in document order;
/// <c>availableWidth</c> is the panel's authoritative limit; non-positive values
/// and <see cref="double.PositiveInfinity"/> from an unconstrained measure pass disable
/// wrapping for that pass.
/// The <see cref="LayoutResult"/> placements are returned in the same order as
/// <c>widths</c>.
/// </remarks>
public static class BoundedTabPanelLayout
{
    /// <summary>
    /// One placed child, at absolute (<paramref name="X"/>, <paramref name="Y"/>) coordinates.
    /// </summary>
    public readonly record struct ChildPlacement(double X, double Y, double Width, double Height, int Row);

    /// <summary>
    /// Outcome of a layout pass: every child's absolute bounds, the total reserved width the
    /// host must declare (used by ScrollViewer to size its scrollable extent), the total
    /// reserved height (one full row when everything fits in one row, more otherwise), the
    /// number of rows actually used, and whether content overflowed past
    /// <c>maxRows</c> (in which case the host should expose a chevron for jump-to-tab).
    /// </summary>
    public sealed class LayoutResult
    {
        /// <summary>
        /// Shared instance returned for zero children and held by the panel before its first
        /// measure. It has zero size and zero rows.
        /// </summary>
        public static readonly LayoutResult Empty = new(new List<ChildPlacement>(), 0, 0, 0, false);

        public LayoutResult(IReadOnlyList<ChildPlacement> placements, double totalWidth, double totalHeight, int rowsUsed, bool isOverflowing)
        {
            Placements = placements;
            TotalWidth = totalWidth;
            TotalHeight = totalHeight;
            RowsUsed = rowsUsed;
            IsOverflowing = isOverflowing;
        }

        public IReadOnlyList<ChildPlacement> Placements { get; }
        public double TotalWidth { get; }
        public double TotalHeight { get; }
        public int RowsUsed { get; }
        public bool IsOverflowing { get; }
    }

    public static LayoutResult Compute(IReadOnlyList<double> widths, double availableWidth, int maxRows, double rowHeight)
    {
        if (widths is null) throw new ArgumentNullException(nameof(widths));
        // BoundedTabPanel's coercion keeps its MaxRows at 1 or more, so this throw guards only
        // other callers.
        if (maxRows < 1) throw new ArgumentOutOfRangeException(nameof(maxRows), maxRows, "maxRows must be >= 1.");

        var childCount = widths.Count;
        if (childCount == 0) return LayoutResult.Empty;

        // Wrap only when the panel is told there's a real width to wrap against — otherwise every
        // tab fits on a single infinite-width row.
        double wrapWidth = availableWidth > 0 ? availableWidth : double.PositiveInfinity;

        var placements = new List<ChildPlacement>(childCount);
        var currentRow = 0;
        var rowOffsetX = 0.0;
        var totalWidth = 0.0;
        var isOverflowing = false;

        for (var i = 0; i < childCount; i++)
        {
            // A single tab wider than the wrap width is still placed at X 0 of its row, since an
            // empty row never wraps. The final width check then flags overflow.
            var width = widths[i];

            // Wrap to the next row when this child would overflow the wrap width AND the
            // current row already has content (so we never wrap an empty row). A wrap that
            // would exceed the row cap is recorded as overflow but still placed (clipped by
            // the ScrollViewer), keeping caller's iteration over child indices 1:1 with
            // placements.
            if (rowOffsetX > 0 && rowOffsetX + width > wrapWidth)
            {
                // Widths 100, 100, 100 in 250 with maxRows 2 put the third tab at row 1, X 0. With
                // maxRows 1 it goes to row 0, X 200, overflow is set, and TotalWidth is 300.
                if (currentRow + 1 < maxRows)
                {
                    currentRow++;
                    rowOffsetX = 0;
                }
                else
                {
                    isOverflowing = true;
                }
            }

            placements.Add(new ChildPlacement(
                X: rowOffsetX,
                Y: currentRow * rowHeight,
                Width: width,
                Height: rowHeight,
                Row: currentRow));

            rowOffsetX += width;
            // TotalWidth is the widest row, not the sum of all widths.
            if (rowOffsetX > totalWidth) totalWidth = rowOffsetX;
        }

        var rowsUsed = currentRow + 1;
        // Height covers only the rows used, not maxRows.
        var totalHeight = rowsUsed * rowHeight;

        // Content wider than a finite wrap width overflows as well.
        if (!double.IsPositiveInfinity(wrapWidth) && totalWidth > wrapWidth)
            isOverflowing = true;

        return new LayoutResult(placements, totalWidth, totalHeight, rowsUsed, isOverflowing);
    }
}
