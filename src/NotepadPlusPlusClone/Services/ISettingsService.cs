using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Loads and persists application user settings.
/// </summary>
public interface ISettingsService
{
    /// <summary>Gets the current in-memory settings.</summary>
    AppSettings CurrentSettings { get; }

    /// <summary>Loads settings from disk.</summary>
    void Load();

    /// <summary>Saves the current settings to disk.</summary>
    void Save();
}
