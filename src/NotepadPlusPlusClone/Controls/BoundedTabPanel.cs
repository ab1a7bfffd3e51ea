using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NotepadPlusPlusClone.Controls;

/// <summary>
/// A <see cref="Panel"/> that lays out its children left-to-right and wraps onto a new row
/// whenever a child would no longer fit inside the available width — the classic Notepad++
/// tab-bar behaviour. Rows are capped at <see cref="MaxRows"/>; tabs beyond that are still
/// arranged (so they can be scrolled into view) and the panel reports overflow via
/// <see cref="IsOverflowing"/> so the host can raise a chevron for jump-to-tab navigation.
/// </summary>
/// <remarks>
/// Driven by <c>BoundedTabPanelLayout</c> (pure geometry) — this class only
/// translates the computed placements into framework measure/arrange calls, triggers a
/// re-layout when the wrap width changes, and forwards mouse-wheel input to the nearest
/// <see cref="ScrollViewer"/> ancestor to scroll the row horizontally.
/// </remarks>
public class BoundedTabPanel : Panel
{
    /// <summary>
    /// MaxRows is coerced into [MIN_ROWS, MAX_ROWS].
    /// </summary>
    public const int MIN_ROWS = 1;
    public const int MAX_ROWS = 3;

    /// <summary>
    /// Defaults to one row. Every change also recomputes chevron visibility.
    /// </summary>
    public static readonly DependencyProperty MaxRowsProperty =
        DependencyProperty.Register(nameof(MaxRows), typeof(int), typeof(BoundedTabPanel),
            new FrameworkPropertyMetadata(MIN_ROWS, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange,
                OnMaxRowsChanged, CoerceMaxRows));

    /// <summary>
    /// Authoritative width used to decide wrap points, bypassing implicit measurement.
    /// An explicit, host-supplied width is required because an ordinary <c>StackPanel</c>
    /// (the horizontal ScrollViewer's direct child) measures its children with an infinite
    /// available width — which would make a wrapping panel believe every tab fits on one
    /// row and never wrap at all. A <c>NaN</c> value falls back to the panel's measured
    /// available width.
    /// </summary>
    public static readonly DependencyProperty LayoutWidthProperty =
        DependencyProperty.Register(nameof(LayoutWidth), typeof(double), typeof(BoundedTabPanel),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// Written only through the deferred dispatcher call in MeasureOverride.
    /// </summary>
    private static readonly DependencyPropertyKey IsOverflowingPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsOverflowing), typeof(bool), typeof(BoundedTabPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsOverflowingProperty = IsOverflowingPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey IsChevronVisiblePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsChevronVisible), typeof(bool), typeof(BoundedTabPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsChevronVisibleProperty = IsChevronVisiblePropertyKey.DependencyProperty;

    private BoundedTabPanelLayout.LayoutResult _layout = BoundedTabPanelLayout.LayoutResult.Empty;
    /// <summary>
    /// Target of the last wheel animation, used as the base when the next wheel step arrives within
    /// WHEEL_ACCUM_WINDOW.
    /// </summary>
    private double _smoothScrollTarget;
    /// <summary>
    /// MinValue guarantees the first wheel step never counts as continuing an accumulation.
    /// </summary>
    private DateTime _lastWheelTimestampUtc = DateTime.MinValue;

    private static readonly Duration WHEEL_ANIMATION_DURATION = new(TimeSpan.FromMilliseconds(180));
    private static readonly TimeSpan WHEEL_ACCUM_WINDOW = TimeSpan.FromMilliseconds(300);

    public int MaxRows
    {
        get => (int)GetValue(MaxRowsProperty);
        set => SetValue(MaxRowsProperty, value);
    }

    public double LayoutWidth
    {
        get => (double)GetValue(LayoutWidthProperty);
        set => SetValue(LayoutWidthProperty, value);
    }

    public bool IsOverflowing
    {
        get => (bool)GetValue(IsOverflowingProperty);
        private set
        {
            SetValue(IsOverflowingPropertyKey, value);
            // Chevron visibility depends on overflow, so every overflow change refreshes it.
            UpdateChevronVisible();
        }
    }

    public bool IsChevronVisible
    {
        get => (bool)GetValue(IsChevronVisibleProperty);
        private set => SetValue(IsChevronVisiblePropertyKey, value);
    }

    /// <summary>
    /// Whether a host tab bar should show its jump-to-tab chevron, given whether the panel is
    /// currently overflowing its width and how many rows it is allowed to use. The chevron is
    /// shown whenever more than one row is permitted OR there is overflow — even with
    /// <c>MaxRows = 1</c>, because the horizontal scroll bar alone would otherwise be a
    /// discoverable, but mouse-only, escape hatch. Pure so the policy is testable without
    /// instantiating WPF visuals.
    /// </summary>
    public static bool ComputeChevronVisible(bool isOverflowing, int maxRows)
        => isOverflowing || maxRows > 1;

    private void UpdateChevronVisible()
        => IsChevronVisible = ComputeChevronVisible(IsOverflowing, MaxRows);

    private static void OnMaxRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BoundedTabPanel panel)
        {
            panel.UpdateChevronVisible();
        }
    }

    /// <summary>
    /// For example, 0 becomes 1 and 5 becomes 3.
    /// </summary>
    private static object CoerceMaxRows(DependencyObject d, object baseValue)
    {
        var rows = (int)baseValue;
        if (rows < MIN_ROWS) return MIN_ROWS;
        if (rows > MAX_ROWS) return MAX_ROWS;
        return rows;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Measure every child with an unbounded width so each one reports its natural
        // single-row width; the wrap decision is made on these sizes.
        var unbounded = new Size(double.PositiveInfinity, availableSize.Height);
        var widths = new List<double>(InternalChildren.Count);
        var rowHeight = 0.0;

        foreach (UIElement child in InternalChildren)
        {
            child.Measure(unbounded);
            widths.Add(child.DesiredSize.Width);
            if (child.DesiredSize.Height > rowHeight) rowHeight = child.DesiredSize.Height;
        }

        // Authoritative available width: an explicitly-bound LayoutWidth wins over the
        // measured one, which is broken when this panel lives inside a horizontal
        // ScrollViewer-hosted non-wrapping container (constrained by infinite available
        // width). Infinity when every source is invalid/non-positive.
        double measuredAvailableWidth;
        double pinnedWidth = LayoutWidth;
        // A LayoutWidth of 600 wins over an available width of 800. NaN or non-positive
        // LayoutWidth falls through to the measured size.
        if (!double.IsNaN(pinnedWidth) && pinnedWidth > 0) measuredAvailableWidth = pinnedWidth;
        else if (double.IsInfinity(availableSize.Width) || double.IsNaN(availableSize.Width) || availableSize.Width <= 0) measuredAvailableWidth = double.PositiveInfinity;
        else measuredAvailableWidth = availableSize.Width;

        _layout = BoundedTabPanelLayout.Compute(widths, measuredAvailableWidth, MaxRows, rowHeight);

        // The overflow flag is updated outside the measure pass.
        var overflow = _layout.IsOverflowing;
        // Setting a dependency property inside measure could invalidate layout mid-pass, so the
        // write runs later at Background priority. The comparison avoids queuing a write on every
        // pass.
        if (overflow != IsOverflowing) Dispatcher.BeginInvoke(new Action(() => IsOverflowing = overflow), System.Windows.Threading.DispatcherPriority.Background);

        // Reported width: at least the available width so the right-side free space of
        // the tab bar still belongs to the panel when few tabs occupy the width.
        var reportedWidth = _layout.TotalWidth;
        // With 400 px of tabs in 900 px available, the panel reports 900.
        if (!double.IsPositiveInfinity(measuredAvailableWidth) && measuredAvailableWidth > reportedWidth)
            reportedWidth = measuredAvailableWidth;

        return new Size(reportedWidth, _layout.TotalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var placements = _layout.Placements;

        // Bounded by both counts so that a child count differing from the last measure cannot
        // index past the placements.
        for (var i = 0; i < InternalChildren.Count && i < placements.Count; i++)
        {
            var child = InternalChildren[i];
            var placement = placements[i];
            child.Arrange(new Rect(placement.X, placement.Y, placement.Width, placement.Height));
        }

        var reportedWidth = System.Math.Max(_layout.TotalWidth, finalSize.Width);

        return new Size(reportedWidth, System.Math.Max(_layout.TotalHeight, finalSize.Height));
    }

    /// <summary>
    /// Convert a rotation of the mouse wheel anywhere over the tab row into a smooth,
    /// horizontal scroll of the enclosing ScrollViewer (if there is one). Wheel steps that
    /// arrive in quick succession accumulate onto the previous scroll target.
    /// </summary>
    protected override void OnPreviewMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);

        // Wheel input already handled by a child, or with zero delta, is left alone.
        if (e.Handled || e.Delta == 0)
            return;

        var scrollViewer = FindParentScrollViewer();
        // Nothing to scroll when every tab already fits.
        if (scrollViewer is null || scrollViewer.ScrollableWidth <= 0)
            return;

        var now = DateTime.UtcNow;
        var continuesPreviousAccumulation = now - _lastWheelTimestampUtc <= WHEEL_ACCUM_WINDOW;
        _lastWheelTimestampUtc = now;

        // From offset 100 with delta -120, the target is 220. A second notch within 300 ms goes to
        // 340 from that target, not from the half-animated position.
        var currentOffset = continuesPreviousAccumulation ? _smoothScrollTarget : scrollViewer.HorizontalOffset;
        _smoothScrollTarget = ComputeWheelScrollOffset(currentOffset, scrollViewer.ScrollableWidth, e.Delta);

        var slideAnimation = new System.Windows.Media.Animation.DoubleAnimation
        {
            To = _smoothScrollTarget,
            Duration = WHEEL_ANIMATION_DURATION,
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd,
        };
        // Animates the helper property, which forwards each frame to ScrollToHorizontalOffset.
        // HoldEnd keeps that property at the target afterwards.
        scrollViewer.BeginAnimation(SmoothScrollHelper.HorizontalOffsetProperty, slideAnimation);

        // Handling the preview event keeps the bubbling wheel event from reaching the
        // ScrollViewer's own wheel handling.
        e.Handled = true;
    }

    /// <summary>
    /// Pure offset calculation extracted for testability. Positive
    /// <paramref name="wheelDelta"/> (wheel rolled away from the user) shifts the row
    /// LEFT to reveal tabs that came earlier; negative (roll towards the user) shifts
    /// RIGHT to reveal tabs that come later. Result is clamped to [0, scrollableWidth].
    /// </summary>
    public static double ComputeWheelScrollOffset(double currentOffset, double scrollableWidth, int wheelDelta)
    {
        // One notch of 120 moves 120 units. From offset 50, delta 120 gives -70, which clamps to
        // 0.
        var newOffset = currentOffset - wheelDelta;
        if (newOffset < 0) return 0;
        if (newOffset > scrollableWidth) return scrollableWidth;
        return newOffset;
    }

    private ScrollViewer? FindParentScrollViewer()
    {
        // The search starts at the parent, so the panel itself is never returned.
        DependencyObject? node = VisualTreeHelper.GetParent(this);
        while (node is not null)
        {
            if (node is ScrollViewer sv) return sv;
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }
}
