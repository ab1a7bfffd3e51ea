/*
 * Holds one AppSettings object and stores it as indented JSON in settings.json, by default under
 * the ApplicationData folder. CurrentSettings starts as defaults. Load replaces it from the file
 * when present, falls back to defaults on any failure, and then always canonicalizes the theme.
 * Save writes whatever CurrentSettings holds, and errors from either are logged, not thrown.
 */
using System.IO;
using System.Text.Json;
using NotepadPlusPlusClone.Helpers;
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Settings persistence: a JSON settings file in the application data folder.
/// </summary>
public class SettingsService : ISettingsService
{
    private readonly string _settingsPath;
    private readonly IAppLogger _logger;

    public AppSettings CurrentSettings { get; private set; } = new();

    public SettingsService() : this(new AppLogger())
    {
    }

    public SettingsService(IAppLogger logger) : this(logger, GetDefaultStorageDirectory())
    {
    }

    public SettingsService(IAppLogger logger, string storageDirectory)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentException.ThrowIfNullOrWhiteSpace(storageDirectory);
        Directory.CreateDirectory(storageDirectory);
        _settingsPath = Path.Combine(storageDirectory, "settings.json");
    }

    private static string GetDefaultStorageDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NotepadPlusPlusClone");

    public void Load()
    {
        try
        {
            // With no file, CurrentSettings keeps its current value instead of being reset.
            if (File.Exists(_settingsPath))
            {
                var json = File.ReadAllText(_settingsPath);
                // A file containing JSON null yields fresh defaults.
                CurrentSettings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            CurrentSettings = new AppSettings();
            _logger.LogError(ex, $"Failed to load settings from '{_settingsPath}'. Defaults were applied.");
        }

        // Canonicalize whatever the file held; unrecognized values are reported
        // as a warning because the user's stored preference is being discarded.
        CanonicalizeLoadedTheme();
    }

    private void CanonicalizeLoadedTheme()
    {
        string stored = CurrentSettings.Theme;
        if (!string.IsNullOrWhiteSpace(stored) && !ThemePreference.IsRecognized(stored))
        {
            // Cuts the logged value to 80 characters so a long stored string can't bloat the log
            // line.
            string example = stored.Length > 80 ? stored[..80] : stored;
            _logger.LogWarning($"Unrecognized theme '{example}' was reset to {ThemePreference.System}.");
        }

        // Runs for every value, blank and recognized ones included, so the theme always passes
        // through ThemePreference.Canonicalize after Load.
        CurrentSettings.Theme = ThemePreference.Canonicalize(stored);
    }

    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(CurrentSettings, new JsonSerializerOptions { WriteIndented = true });
            AtomicFileHelper.WriteAllTextAtomic(_settingsPath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to save settings to '{_settingsPath}'.");
        }
    }
}
