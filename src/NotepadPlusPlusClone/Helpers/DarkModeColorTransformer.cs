using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Lightens syntax highlighting colors that would be illegible on dark backgrounds.
/// Auto-detects poorly visible colors and adjusts them while preserving hue.
/// </summary>
public class DarkModeColorTransformer : DocumentColorizingTransformer
{
    /// <summary>
    /// Perceived brightness is on a 0..1 scale; anything below this threshold is lightened.
    /// </summary>
    private const double MIN_BRIGHTNESS = 0.45;
    /// <summary>
    /// This is the HSL lightness floor for lightened colors.
    /// </summary>
    private const double TARGET_LIGHTNESS = 0.70;

    /// <summary>
    /// Cached adjusted brushes to avoid creating new objects on every colorize pass.
    /// Since syntax tokenizer colors are limited, this cache prevents thousands of Freeze() calls.
    /// </summary>
    private readonly Dictionary<Color, SolidColorBrush> _brushCache = new();

    /// <summary>
    /// Clears the brush cache. Call when window brightness changes (dark mode toggle).
    /// </summary>
    public void InvalidateCache() => _brushCache.Clear();

    protected override void ColorizeLine(DocumentLine line)
    {
        // An empty line has no parts to change.
        if (line.Length == 0)
        {
            return;
        }

        // Only solid foreground brushes are adjusted; other brush types pass through unchanged.
        ChangeLinePart(line.Offset, line.EndOffset, element =>
        {
            if (element.TextRunProperties.ForegroundBrush is SolidColorBrush brush)
            {
                Color color = brush.Color;

                // Skip transparent colors
                if (color.A == 0)
                {
                    return;
                }

                if (NeedsLightening(color))
                {
                    // Use cached brush if available
                    if (!_brushCache.TryGetValue(color, out SolidColorBrush? adjustedBrush))
                    {
                        // Example: blue (0,0,255) has brightness 0.114, so it is lightened to
                        // about (102,102,255).
                        Color adjustedColor = LightenForDarkBackground(color);
                        adjustedBrush = new SolidColorBrush(adjustedColor);
                        adjustedBrush.Freeze();
                        // The cache is keyed by the original color, so each distinct color is
                        // converted and frozen only once until InvalidateCache.
                        _brushCache[color] = adjustedBrush;
                    }

                    element.TextRunProperties.SetForegroundBrush(adjustedBrush);
                }
            }
        });
    }

    /// <summary>
    /// Returns the color lightened for dark backgrounds when its perceived brightness is too low;
    /// otherwise returns it unchanged.
    /// </summary>
    internal static Color AdjustForDarkBackground(Color color)
    {
        if (!NeedsLightening(color))
        {
            return color;
        }

        return LightenForDarkBackground(color);
    }

    private static bool NeedsLightening(Color color)
    {
        return GetPerceivedBrightness(color) < MIN_BRIGHTNESS;
    }

    /// <summary>
    /// Calculates perceived brightness using human eye sensitivity weighting.
    /// Green contributes most, blue least (standard luminance formula).
    /// </summary>
    private static double GetPerceivedBrightness(Color c) =>
        (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;

    /// <summary>
    /// Adjusts a color to be more visible on dark backgrounds while preserving its hue.
    /// Increases lightness and slightly boosts saturation.
    /// </summary>
    private static Color LightenForDarkBackground(Color c)
    {
        // Convert to HSL
        RgbToHsl(c.R / 255.0, c.G / 255.0, c.B / 255.0, out double h, out double s, out double l);

        // Increase lightness to at least target
        double newL = Math.Max(l, TARGET_LIGHTNESS);

        // Slightly boost saturation for vibrant colors (like Notepad++)
        double newS = Math.Min(s * 1.2, 1.0);

        // Convert back to RGB
        HslToRgb(h, newS, newL, out double r, out double g, out double b);

        // Alpha is carried over unchanged.
        return Color.FromArgb(
            c.A,
            (byte)Math.Clamp(r * 255, 0, 255),
            (byte)Math.Clamp(g * 255, 0, 255),
            (byte)Math.Clamp(b * 255, 0, 255)
        );
    }

    private static void RgbToHsl(double r, double g, double b, out double h, out double s, out double l)
    {
        double max = Math.Max(r, Math.Max(g, b));
        double min = Math.Min(r, Math.Min(g, b));

        l = (max + min) / 2;

        // For a grey, hue and saturation are undefined, so both are set to 0.
        if (Math.Abs(max - min) < 0.001)
        {
            h = s = 0;
            return;
        }

        double d = max - min;
        s = l > 0.5 ? d / (2 - max - min) : d / (max + min);

        if (max == r)
        {
            // Adding 6 when g < b keeps hue non-negative. The range before dividing by 6 is 0..6,
            // so the result is 0..1.
            h = (g - b) / d + (g < b ? 6 : 0);
        }
        else if (max == g)
        {
            h = (b - r) / d + 2;
        }
        else
        {
            h = (r - g) / d + 4;
        }

        h /= 6;
    }

    private static void HslToRgb(double h, double s, double l, out double r, out double g, out double b)
    {
        // Zero saturation gives equal channels equal to the lightness.
        if (Math.Abs(s) < 0.001)
        {
            r = g = b = l;
            return;
        }

        double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        double p = 2 * l - q;

        r = HueToRgb(p, q, h + 1.0 / 3);
        g = HueToRgb(p, q, h);
        b = HueToRgb(p, q, h - 1.0 / 3);
    }

    private static double HueToRgb(double p, double q, double t)
    {
        // Wraps t into 0..1 after the ±1/3 channel offsets.
        if (t < 0)
        {
            t += 1;
        }

        if (t > 1)
        {
            t -= 1;
        }

        if (t < 1.0 / 6)
        {
            return p + (q - p) * 6 * t;
        }

        if (t < 1.0 / 2)
        {
            return q;
        }

        if (t < 2.0 / 3)
        {
            return p + (q - p) * (2.0 / 3 - t) * 6;
        }

        return p;
    }
}
