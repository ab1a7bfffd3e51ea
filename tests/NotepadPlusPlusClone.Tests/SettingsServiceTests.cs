/*
 * Round-trips settings through the JSON file that the service keeps in a given folder. Each test
 * instance gets its own temporary folder, which Dispose removes, so runs share no file. One test
 * saves a mix of scalar, per-view-mode and per-file values and reads them back with a fresh
 * service; a theory writes settings.json by hand to show how Load repairs or rejects bad content.
 */
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("npp-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The folder argument points the service at the temporary folder instead of its usual
    /// location.
    /// </summary>
    private SettingsService NewService() => new(new AppLogger(), _dir);

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var service = NewService();
        service.CurrentSettings.FontSize = 18;
        service.CurrentSettings.Theme = "Dark";
        service.CurrentSettings.WordWrapMode = WordWrapMode.On;
        service.CurrentSettings.LastViewModes[PreviewKind.Markdown] = DocumentViewMode.Split;
        service.CurrentSettings.SetWordWrapForFile("/a.txt", true);
        service.CurrentSettings.RememberBookmarksForFile("/a.txt", [9, 0, 3, 9]);
        service.Save();

        // A second service proves the values came from disk rather than from the first instance's
        // memory.
        var loaded = NewService();
        loaded.Load();
        var settings = loaded.CurrentSettings;
        Assert.Equal(18, settings.FontSize);
        Assert.Equal("Dark", settings.Theme);
        Assert.Equal(WordWrapMode.On, settings.WordWrapMode);
        Assert.Equal(DocumentViewMode.Split, settings.LastViewModes[PreviewKind.Markdown]);
        // The path is looked up with different case than it was stored with, so per-file lookups
        // ignore case.
        Assert.True(settings.TryGetWordWrapForFile("/A.TXT", out var wrap) && wrap);
        Assert.True(settings.TryGetBookmarksForFile("/a.txt", out var lines));
        Assert.Equal([3, 9], lines);
    }

    /// <summary>
    /// Lowercase "dark" is canonicalized to "Dark"; an unknown theme falls back to "System" while
    /// the valid font size 11 survives; unparseable JSON yields all defaults, including font size
    /// 14.
    /// </summary>
    [Theory]
    [InlineData("""{ "Theme": "dark" }""", "Dark", 14)]
    [InlineData("""{ "Theme": "Purple", "FontSize": 11 }""", "System", 11)]
    [InlineData("{ not json", "System", 14)]
    public void Load_CanonicalizesThemeAndFallsBackToDefaults(string json, string theme, double fontSize)
    {
        File.WriteAllText(Path.Combine(_dir, "settings.json"), json);
        var service = NewService();
        service.Load();
        Assert.Equal(theme, service.CurrentSettings.Theme);
        Assert.Equal(fontSize, service.CurrentSettings.FontSize);
    }
}
