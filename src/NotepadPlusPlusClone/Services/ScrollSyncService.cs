
/*
 * Pure scroll arithmetic for keeping an editor and a preview aligned: no state is kept, and each
 * method works only from its arguments. Offsets convert to a 0–1 share of the scrollable range and
 * back, and a possibly fractional line number converts to a pixel offset through a caller-supplied
 * line-top callback. A null result marks content that doesn't scroll, and negative thresholds
 * throw.
 */
namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Calculates editor and preview scroll offsets. Line-to-visual detail belongs in
/// the view; this service owns only the pure two-endpoint proportional mapping.
/// </summary>
public sealed class ScrollSyncService : IScrollSyncService
{
    public bool ShouldSkipSync(DateTime lastOppositeSyncUtc, DateTime nowUtc, double guardWindowMilliseconds)
    {
        if (guardWindowMilliseconds < 0)
            throw new ArgumentOutOfRangeException(nameof(guardWindowMilliseconds), "Guard window must be non-negative.");

        // E.g. a sync 100 ms ago with a 250 ms window returns true; if nowUtc is earlier than the
        // last sync, the difference is negative and the result is also true.
        return (nowUtc - lastOppositeSyncUtc).TotalMilliseconds < guardWindowMilliseconds;
    }

    public double? CalculateScrollPercentage(
        double verticalOffset,
        double extentHeight,
        double viewportHeight)
    {
        double maxOffset = extentHeight - viewportHeight;
        if (maxOffset <= 0d)
            return null;

        // E.g. offset 300, extent 1000 and viewport 400 give 300 / 600 = 0.5; offsets beyond
        // either end clamp to 0 or 1.
        return Math.Clamp(verticalOffset / maxOffset, 0d, 1d);
    }

    public bool HasMeaningfulScrollChange(
        double previousPercentage,
        double currentPercentage,
        double minimumDelta)
    {
        if (minimumDelta < 0)
            throw new ArgumentOutOfRangeException(nameof(minimumDelta), "Minimum delta must be non-negative.");
        // A NaN previous value always reports no change, and so does a NaN current one, since NaN
        // compares false.
        if (double.IsNaN(previousPercentage))
            return false;

        return Math.Abs(currentPercentage - previousPercentage) >= minimumDelta;
    }

    public bool HasMeaningfulOffsetDifference(
        double sourceOffset,
        double targetOffset,
        double minimumDelta)
    {
        if (minimumDelta < 0)
            throw new ArgumentOutOfRangeException(nameof(minimumDelta), "Minimum delta must be non-negative.");
        if (double.IsNaN(sourceOffset) || double.IsNaN(targetOffset))
            return false;

        return Math.Abs(sourceOffset - targetOffset) >= minimumDelta;
    }

    public double? CalculateTargetOffset(
        double previewPercentage,
        double documentHeight,
        double viewportHeight)
    {
        double maxOffset = documentHeight - viewportHeight;
        if (maxOffset <= 0d)
            return null;

        // E.g. 0.5 with document 1000 and viewport 400 gives 300.
        return Math.Clamp(previewPercentage, 0d, 1d) * maxOffset;
    }

    public double CalculateSourceLineOffset(
        double line,
        int lineCount,
        Func<int, double> visualTopOfLine,
        double defaultLineHeight)
    {
        ArgumentNullException.ThrowIfNull(visualTopOfLine);
        if (lineCount < 1)
            throw new ArgumentOutOfRangeException(nameof(lineCount), "Line count must be at least 1.");

        double clampedLine = double.IsFinite(line)
            ? Math.Clamp(line, 1d, lineCount)
            : 1d;
        int lower = (int)Math.Floor(clampedLine);
        double top = visualTopOfLine(lower);
        double bottom = lower < lineCount
            ? visualTopOfLine(lower + 1)
            : top + defaultLineHeight;

        // Max(0, …) stops a next-line top above the current one from moving the result upward.
        return top + (clampedLine - lower) * Math.Max(0d, bottom - top);
    }

    public double? CalculateLineAlignedOffset(
        double sourceVerticalOffset,
        double sourceTopLineVisualTop,
        double targetTopLineVisualTop,
        double targetExtentHeight,
        double targetViewportHeight)
    {
        if (targetExtentHeight < 0d)
            throw new ArgumentOutOfRangeException(nameof(targetExtentHeight), "Target extent height must be non-negative.");
        if (targetViewportHeight < 0d)
            throw new ArgumentOutOfRangeException(nameof(targetViewportHeight), "Target viewport height must be non-negative.");
        if (double.IsNaN(sourceVerticalOffset)
            || double.IsNaN(sourceTopLineVisualTop)
            || double.IsNaN(targetTopLineVisualTop))
        {
            return null;
        }

        double maximumOffset = targetExtentHeight - targetViewportHeight;
        if (maximumOffset <= 0d)
            return null;

        // E.g. source offset 130 with its top line at 120 leaves 10 px into the line, so a target
        // line at 500 gives 510, then clamped to [0, extent − viewport]; a negative intra-line
        // offset counts as 0.
        double intraLineOffset = Math.Max(0d, sourceVerticalOffset - sourceTopLineVisualTop);
        return Math.Clamp(targetTopLineVisualTop + intraLineOffset, 0d, maximumOffset);
    }
}
