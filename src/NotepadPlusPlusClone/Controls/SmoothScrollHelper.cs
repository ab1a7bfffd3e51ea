using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace NotepadPlusPlusClone.Controls;

/// <summary>
/// Attached-property helper that drives <see cref="ScrollViewer.ScrollToHorizontalOffset"/> through
/// a <see cref="DependencyProperty"/>, so that standard WPF animations (e.g. <c>DoubleAnimation</c>
/// via <see cref="UIElement.BeginAnimation(DependencyProperty, AnimationTimeline)"/>) can animate
/// horizontal scroll position, letting scroll/wheel gestures slide rather than snap.
/// </summary>
public static class SmoothScrollHelper
{
    /// <summary>
    /// Stored apart from the ScrollViewer's own HorizontalOffset; nothing here copies scrollbar or
    /// keyboard scrolling back into it. An animation without From starts from this stored value.
    /// </summary>
    public static readonly DependencyProperty HorizontalOffsetProperty =
        DependencyProperty.RegisterAttached(
            "HorizontalOffset",
            typeof(double),
            typeof(SmoothScrollHelper),
            new PropertyMetadata(0.0, OnHorizontalOffsetChanged));

    public static double GetHorizontalOffset(ScrollViewer scrollViewer)
    {
        if (scrollViewer is null) throw new ArgumentNullException(nameof(scrollViewer));
        return (double)scrollViewer.GetValue(HorizontalOffsetProperty);
    }

    public static void SetHorizontalOffset(ScrollViewer scrollViewer, double value)
    {
        if (scrollViewer is null) throw new ArgumentNullException(nameof(scrollViewer));
        scrollViewer.SetValue(HorizontalOffsetProperty, value);
    }

    private static void OnHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;
        // The callback runs only when the value changes, so setting the same offset again does not
        // scroll.
        if (e.NewValue is not double offset) return;
        sv.ScrollToHorizontalOffset(offset);
    }
}
