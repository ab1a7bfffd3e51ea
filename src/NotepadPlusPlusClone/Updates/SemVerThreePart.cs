using System;
using System.Globalization;

namespace NotepadPlusPlusClone.Updates;

/// <summary>
/// MAJOR.MINOR.PATCH versions as the update manifest and the installed build carry them.
/// </summary>
public static class SemVerThreePart
{
    /// <summary>Drops "+metadata" and a fourth (assembly revision) component.</summary>
    public static string NormalizeInstalledVersion(string version)
    {
        var core = version.Split('+')[0].Trim();
        var parts = core.Split('.');
        return parts.Length == 4 ? string.Join('.', parts[..3]) : core;
    }

    /// <summary>True only when both are three-part versions and the candidate orders after the installed one.</summary>
    public static bool IsStrictlyNewer(string candidate, string installed) =>
        TryParse(candidate, out var c) && TryParse(installed, out var i) && c.CompareTo(i) > 0;

    internal static bool TryParse(string? version, out (int Major, int Minor, int Patch) parsed)
    {
        parsed = default;
        var parts = version?.Split('.');
        if (parts is not { Length: 3 }
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
        {
            return false;
        }

        parsed = (major, minor, patch);
        return true;
    }
}
