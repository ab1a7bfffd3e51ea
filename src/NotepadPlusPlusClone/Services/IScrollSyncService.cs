/*
 * Declares pure numeric helpers for keeping two scrolling panes in step: a time-window check
 * against reacting to the opposite pane's recent sync, conversions between offsets and scroll
 * percentages, minimum-change thresholds, and line-based alignment. Nullable returns let a
 * calculation yield no value instead of an offset or percentage.
 */
using System;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Provides pure calculation helpers for proportional scroll synchronization.
/// </summary>
public interface IScrollSyncService
{
    /// <summary>
    /// Both timestamps are UTC, and the guard window is given in milliseconds.
    /// </summary>
    bool ShouldSkipSync(DateTime lastOppositeSyncUtc, DateTime nowUtc, double guardWindowMilliseconds);

    double? CalculateScrollPercentage(double verticalOffset, double extentHeight, double viewportHeight);

    bool HasMeaningfulScrollChange(double previousPercentage, double currentPercentage, double minimumDelta);

    bool HasMeaningfulOffsetDifference(double sourceOffset, double targetOffset, double minimumDelta);

    double? CalculateTargetOffset(double previewPercentage, double documentHeight, double viewportHeight);

    double CalculateSourceLineOffset(double line, int lineCount, Func<int, double> visualTopOfLine, double defaultLineHeight);

    double? CalculateLineAlignedOffset(
        double sourceVerticalOffset,
        double sourceTopLineVisualTop,
        double targetTopLineVisualTop,
        double targetExtentHeight,
        double targetViewportHeight);
}
