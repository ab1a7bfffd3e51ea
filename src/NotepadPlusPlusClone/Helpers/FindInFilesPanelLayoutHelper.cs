using System.Windows;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Calculates the geometry for the Find in Files bottom panel.
/// </summary>
public static class FindInFilesPanelLayoutHelper
{
    public const double DEFAULT_PANEL_HEIGHT = 180.0;
    public const double MINIMUM_PANEL_HEIGHT = 100.0;
    public const double SPLITTER_HEIGHT = 5.0;

    /// <summary>
    /// Returns the height to use when restoring the Find in Files panel.
    /// </summary>
    public static GridLength GetVisiblePanelHeight(GridLength savedHeight)
    {
        // A zero or negative saved height, such as a collapsed row, restores to the 180 default.
        if (savedHeight.Value <= 0)
        {
            return new GridLength(DEFAULT_PANEL_HEIGHT);
        }

        // Only pixel heights are clamped. A star or Auto length passes through unchanged, so 0.5*
        // stays 0.5*.
        if (savedHeight.IsAbsolute && savedHeight.Value < MINIMUM_PANEL_HEIGHT)
        {
            return new GridLength(MINIMUM_PANEL_HEIGHT);
        }

        return savedHeight;
    }

    /// <summary>
    /// Returns the height to save when the panel is hidden, ensuring valid heights.
    /// </summary>
    public static GridLength CapturePanelHeight(GridLength currentHeight)
    {
        // Saving applies the same rules as restoring, so a stored pixel height is always at least
        // 100.
        return GetVisiblePanelHeight(currentHeight);
    }
}
