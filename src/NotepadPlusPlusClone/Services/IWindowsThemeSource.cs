using System;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Reports the user's Windows light/dark UI theme preference and raises a notification
/// whenever that preference changes.
/// </summary>
internal interface IWindowsThemeSource : IDisposable
{
    /// <summary>True when Windows is set to dark app mode.</summary>
    bool IsAppsDark { get; }

    /// <summary>Raised whenever the Windows app theme preference changes.</summary>
    event EventHandler? Changed;
}
