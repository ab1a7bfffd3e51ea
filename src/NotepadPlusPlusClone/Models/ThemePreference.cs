namespace NotepadPlusPlusClone.Models;

/// <summary>
/// The three theme-preference names a user can choose between
/// (<c>"Light"</c>/<c>"Dark"</c>/<c>"System"</c>), with case-insensitive canonicalization
/// and the toolbar cycle's glyph and tooltip wording.
/// </summary>
internal static class ThemePreference
{
    /// <summary>Light theme.</summary>
    public const string Light = "Light";

    /// <summary>Dark theme.</summary>
    public const string Dark = "Dark";

    /// <summary>
    /// Follow the Windows apps light/dark setting.
    /// </summary>
    public const string System = "System";

    /// <summary>
    /// The catalog driving every surface that enumerates theme choices, in display order:
    /// Light, Dark, System.
    /// </summary>
    public static readonly ThemeOption[] Catalog =
    [
        new(Light, Light),
        new(Dark, Dark),
        new(System, "Use system setting")
    ];

    /// <summary>
    /// <see langword="true"/> when <paramref name="stored"/> names one of the three choices,
    /// case-insensitively.
    /// </summary>
    public static bool IsRecognized(string? stored) => TryMatch(stored, out _);

    /// <summary>
    /// Canonicalizes <paramref name="stored"/> to exactly <see cref="Light"/>/<see cref="Dark"/>/
    /// <see cref="System"/>, case-insensitively. Defaults to <see cref="System"/> for anything
    /// unrecognized (empty, whitespace, or any other value).
    /// </summary>
    public static string Canonicalize(string? stored) => TryMatch(stored, out var choice) ? choice : System;

    private static bool TryMatch(string? stored, out string choice)
    {
        // Set before the early return so the out value is always defined and matches
        // Canonicalize's System fallback.
        choice = System;
        if (string.IsNullOrWhiteSpace(stored)) return false;

        // Input is trimmed and compared case-insensitively, so " dark " matches. The candidate's
        // own spelling is returned, giving callers the canonical casing "Dark".
        var normalized = stored.Trim();
        // Choices must stay declared after Catalog. Static field initializers run in textual
        // order, so moving Choices above Catalog would read a null Catalog while the type
        // initializes.
        foreach (var candidate in Choices)
        {
            if (string.Equals(normalized, candidate, StringComparison.OrdinalIgnoreCase))
            {
                choice = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The values of <see cref="Catalog"/>, in the same order.
    /// </summary>
    public static readonly string[] Choices = Catalog.Select(option => option.Value).ToArray();

    /// <summary>
    /// Whether <paramref name="preference"/> (after <see cref="Canonicalize"/>) resolves to dark,
    /// given whether Windows itself currently prefers the dark apps theme.
    /// </summary>
    public static bool ResolveIsDark(string? preference, bool windowsAppsDark)
    {
        var canonical = Canonicalize(preference);
        // An unrecognized or null preference canonicalizes to System and so follows
        // windowsAppsDark.
        return canonical == Dark || (canonical == System && windowsAppsDark);
    }

    /// <summary>
    /// Whether the effective selection is <see cref="System"/>. Checks the preview preference
    /// first, falling back to the stored one when the preview is <c>null</c>.
    /// </summary>
    public static bool FollowsWindows(string? storedPreference, string? previewPreference) =>
        Canonicalize(previewPreference ?? storedPreference) == System;

    /// <summary>
    /// The next choice a Light → Dark → System → Light cycle offers after
    /// <paramref name="preference"/> (after <see cref="Canonicalize"/>).
    /// </summary>
    public static string NextInCycle(string? preference) => Canonicalize(preference) switch
    {
        Light => Dark,
        Dark => System,
        _ => Light
    };

    /// <summary>
    /// The toolbar cycle button's glyph for <paramref name="preference"/> (after
    /// <see cref="Canonicalize"/>); <see cref="System"/> returns <see cref="string.Empty"/>.
    /// </summary>
    public static string ToolbarGlyph(string? preference) => Canonicalize(preference) switch
    {
        Dark => "\uE706",
        System => string.Empty,
        _ => "\uE708"
    };

    /// <summary>
    /// The toolbar cycle button's tooltip text for <paramref name="canonicalPreference"/>
    /// (canonicalized here, so a raw value is also accepted).
    /// </summary>
    public static string FormatToolbarTooltip(string? canonicalPreference, bool isDark)
    {
        // For example, "light" canonicalizes to "Light" and its next choice is "Dark", giving
        // "Theme is Light. Click to use Dark."
        var canonical = Canonicalize(canonicalPreference);
        var nextChoice = NextInCycle(canonical);

        if (canonical == System)
        {
            var resolved = isDark ? "dark" : "light";
            // For System the next choice is always Light, for example "Theme is following Windows
            // (dark). Click to use Light."
            return $"Theme is following Windows ({resolved}). Click to use {nextChoice}.";
        }

        // Only Dark is followed by System, giving "Theme is Dark. Click to use System."
        return nextChoice == System
            ? $"Theme is {canonical}. Click to use System."
            : $"Theme is {canonical}. Click to use {nextChoice}.";
    }
}
