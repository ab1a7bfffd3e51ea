/*
 * Holds the Preferences dialog's state. LoadFromSettings copies options out of AppSettings into
 * generated observable properties, and SaveToSettings copies them back. LoadFileAssociations
 * builds one group per FileTypeDefinitions entry plus a trailing custom group, and
 * GetSelectedExtensions and GetCustomExtensions read the user's choices back out. FileTypeFilter
 * hides entries that don't match, and the generated commands add or remove custom extensions. Save
 * sets Saved and then asks the view to close through RequestClose, while each Theme change goes
 * straight to ThemePreview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.ViewModels;

/// <summary>
/// The Preferences dialog: the options it edits in <see cref="AppSettings"/> and the file types
/// to associate with the app, grouped as in <see cref="FileTypeDefinitions"/> plus the user's own.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// One instance is kept for the view model's lifetime. Each LoadFileAssociations call empties
    /// and re-adds it, and the commands edit it in place.
    /// </summary>
    private readonly FileTypeGroupViewModel _customGroup = new() { GroupName = "Custom" };

    public IReadOnlyList<ThemeOption> ThemeOptions => ThemePreference.Catalog;

    public IReadOnlyList<WordWrapModeOption> WordWrapModes { get; } =
    [
        new(WordWrapMode.Remembered, "Remember last setting"),
        new(WordWrapMode.On, "On"),
        new(WordWrapMode.Off, "Off")
    ];

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property, such as Theme, that raises
    /// change notification only when the value actually differs.
    /// </summary>
    [ObservableProperty] private string _theme = ThemePreference.System;
    [ObservableProperty] private WordWrapMode _wordWrapMode;
    [ObservableProperty] private string _fontFamily = "";
    [ObservableProperty] private double _fontSize;
    [ObservableProperty] private int _tabSize;
    [ObservableProperty] private bool _convertTabsToSpaces;
    [ObservableProperty] private bool _showWhitespace;
    [ObservableProperty] private bool _showLineNumbers;
    [ObservableProperty] private bool _autoReloadOnExternalChange;
    [ObservableProperty] private bool _autoRestorePreviousSession;
    [ObservableProperty] private bool _singleInstanceMode;
    [ObservableProperty] private bool _enableFileLogging;
    [ObservableProperty] private bool _autoUpdateOnClose;
    [ObservableProperty] private bool _isContextMenuRegistered;
    [ObservableProperty] private string _logFolderPath = "";
    [ObservableProperty] private string _fileTypeFilter = "";
    [ObservableProperty] private string _newCustomExtension = "";

    public ObservableCollection<FileTypeGroupViewModel> FileTypeGroups { get; } = new();

    /// <summary>Called with each theme picked in the dialog, for the live preview.</summary>
    public Action<string>? ThemePreview { get; set; }

    public Action? RequestClose { get; set; }

    public bool Saved { get; private set; }

    /// <summary>
    /// The generated setter calls this only on a real change, so LoadFromSettings previews the
    /// stored theme whenever it differs from the current one.
    /// </summary>
    partial void OnThemeChanged(string value) => ThemePreview?.Invoke(value);

    public void LoadFromSettings(AppSettings settings)
    {
        Theme = ThemePreference.Canonicalize(settings.Theme);
        WordWrapMode = settings.WordWrapMode;
        FontFamily = settings.FontFamily;
        FontSize = settings.FontSize;
        TabSize = settings.TabSize;
        ConvertTabsToSpaces = settings.ConvertTabsToSpaces;
        ShowWhitespace = settings.ShowWhitespace;
        ShowLineNumbers = settings.ShowLineNumbers;
        AutoReloadOnExternalChange = settings.AutoReloadOnExternalChange;
        AutoRestorePreviousSession = settings.AutoRestorePreviousSession;
        SingleInstanceMode = settings.SingleInstanceMode;
        EnableFileLogging = settings.EnableFileLogging;
        AutoUpdateOnClose = settings.AutoUpdateOnClose;
    }

    /// <summary>
    /// Copies back the same thirteen options that LoadFromSettings reads, with no validation.
    /// </summary>
    public void SaveToSettings(AppSettings settings)
    {
        settings.Theme = Theme;
        settings.WordWrapMode = WordWrapMode;
        settings.FontFamily = FontFamily;
        settings.FontSize = FontSize;
        settings.TabSize = TabSize;
        settings.ConvertTabsToSpaces = ConvertTabsToSpaces;
        settings.ShowWhitespace = ShowWhitespace;
        settings.ShowLineNumbers = ShowLineNumbers;
        settings.AutoReloadOnExternalChange = AutoReloadOnExternalChange;
        settings.AutoRestorePreviousSession = AutoRestorePreviousSession;
        settings.SingleInstanceMode = SingleInstanceMode;
        settings.EnableFileLogging = EnableFileLogging;
        settings.AutoUpdateOnClose = AutoUpdateOnClose;
    }

    /// <summary>Builds the file-type list, checking the extensions in <paramref name="associated"/>.</summary>
    public void LoadFileAssociations(HashSet<string> associated, List<string> customExtensions)
    {
        // Rebuilds from scratch on every call, so loading twice gives no duplicate groups.
        FileTypeGroups.Clear();
        foreach (var (label, extensions) in FileTypeDefinitions.Groups)
        {
            var group = new FileTypeGroupViewModel { GroupName = label };
            foreach (var (extension, typeName) in extensions)
                group.Entries.Add(new FileTypeEntryViewModel { Extension = extension, Description = typeName, IsChecked = associated.Contains(extension) });
            group.Initialize();
            FileTypeGroups.Add(group);
        }

        // The custom group is cleared, refilled, and appended last, after every predefined group.
        _customGroup.Entries.Clear();
        foreach (var extension in customExtensions)
            AddCustomEntry(extension, associated.Contains(extension));
        FileTypeGroups.Add(_customGroup);
    }

    /// <summary>
    /// This is a deferred query over the live entries, so enumerating it later sees any later
    /// additions and removals.
    /// </summary>
    public IEnumerable<string> GetCustomExtensions() => _customGroup.Entries.Select(entry => entry.Extension);

    /// <summary>
    /// Hidden entries count too. IsVisible is not consulted, so a filter never drops a checked
    /// extension from the result.
    /// </summary>
    public IReadOnlyList<string> GetSelectedExtensions() =>
        FileTypeGroups.SelectMany(group => group.Entries).Where(entry => entry.IsChecked).Select(entry => entry.Extension).ToList();

    partial void OnFileTypeFilterChanged(string value)
    {
        // An empty or blank filter shows every entry. Otherwise an entry shows when its extension
        // or description contains the text, ignoring case, so "XM" keeps .xml.
        var filter = value.Trim();
        foreach (var group in FileTypeGroups)
        {
            foreach (var entry in group.Entries)
                entry.IsVisible = filter.Length == 0
                    || entry.Extension.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || entry.Description.Contains(filter, StringComparison.OrdinalIgnoreCase);
            // With no filter, a group that has no entries still shows.
            group.IsVisible = group.Entries.Any(entry => entry.IsVisible) || filter.Length == 0;
        }
    }

    /// <summary>Adds the typed extension (a leading dot is supplied) as a checked custom entry.</summary>
    [RelayCommand]
    private void AddCustomExtension()
    {
        // For example, "  TXT " becomes ".txt". Input left empty, or a lone ".", fails the length
        // check below.
        var extension = NewCustomExtension.Trim().ToLowerInvariant();
        if (extension.Length > 0 && extension[0] != '.')
            extension = "." + extension;
        // Duplicates are searched across every group, ignoring case, so an extension already in a
        // predefined group is not added again as custom.
        if (extension.Length < 2 || FileTypeGroups.SelectMany(group => group.Entries).Any(entry => string.Equals(entry.Extension, extension, StringComparison.OrdinalIgnoreCase)))
            return;

        AddCustomEntry(extension, isChecked: true);
        // The box is cleared only after a successful add, so rejected input stays in it.
        NewCustomExtension = "";
    }

    [RelayCommand]
    private void RemoveCustomExtension(FileTypeEntryViewModel? entry)
    {
        // Null and predefined entries are ignored; only custom entries can be removed.
        if (entry is { IsCustom: true })
        {
            _customGroup.Entries.Remove(entry);
            _customGroup.RefreshGroupState();
        }
    }

    [RelayCommand]
    private void Save()
    {
        // Saved is set before RequestClose, so a handler that reads Saved while the dialog closes
        // sees true.
        Saved = true;
        RequestClose?.Invoke();
    }

    private void AddCustomEntry(string extension, bool isChecked)
    {
        _customGroup.Entries.Add(new FileTypeEntryViewModel { Extension = extension, Description = "Custom", IsCustom = true, IsChecked = isChecked });
        _customGroup.Initialize();
    }
}
