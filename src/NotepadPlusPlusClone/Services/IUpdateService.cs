using System;
using System.Threading.Tasks;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Service contract for checking application updates.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Checks the configured stable update manifest.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task CheckForUpdateAsync();

    /// <summary>
    /// Gets a value indicating whether the latest check found an update that should be offered.
    /// </summary>
    bool IsUpdateAvailable { get; }

    bool IsDownloading { get; }
    string? PendingUpdatePath { get; }
    void ApplyUpdate(bool restartAfterUpdate = true);
    bool IsUpdateApplied { get; }
    /// <summary>
    /// The event carries no arguments; subscribers re-read the status properties above when it
    /// fires.
    /// </summary>
    event Action? StatusChanged;
}
